/*
 * Stand-in for Volo.Abp.Ddd.Domain's entity bases: Entity<TKey>, AggregateRoot<TKey> with its
 * concurrency stamp, the not-found and concurrency exceptions, and the concurrency-stamp extension.
 */
using System;
using Volo.Abp.Domain.Entities;

namespace Volo.Abp.Domain.Entities
{
    public interface IEntity
    {
        object?[] GetKeys();
    }

    public interface IEntity<TKey> : IEntity
    {
        TKey Id { get; }
    }

    public interface IAggregateRoot : IEntity
    {
    }

    public interface IAggregateRoot<TKey> : IAggregateRoot, IEntity<TKey>
    {
    }

    public interface IHasConcurrencyStamp
    {
        string ConcurrencyStamp { get; set; }
    }

    [Serializable]
    public abstract class Entity : IEntity
    {
        public abstract object?[] GetKeys();

        public override string ToString() => $"[ENTITY: {GetType().Name}] Keys = {string.Join(", ", GetKeys())}";
    }

    [Serializable]
    public abstract class Entity<TKey> : Entity, IEntity<TKey>
    {
        public virtual TKey Id { get; protected set; } = default!;

        protected Entity()
        {
        }

        protected Entity(TKey id)
        {
            Id = id;
        }

        public override object?[] GetKeys() => new object?[] { Id };

        public override string ToString() => $"[ENTITY: {GetType().Name}] Id = {Id}";
    }

    [Serializable]
    public abstract class AggregateRoot<TKey> : Entity<TKey>, IAggregateRoot<TKey>, IHasConcurrencyStamp
    {
        public virtual string ConcurrencyStamp { get; set; } = Guid.NewGuid().ToString("N");

        protected AggregateRoot()
        {
        }

        protected AggregateRoot(TKey id) : base(id)
        {
        }
    }

    public class EntityNotFoundException : AbpException
    {
        public Type? EntityType { get; }
        public object? Id { get; }

        public EntityNotFoundException(Type entityType, object? id = null)
            : base(id == null
                ? $"There is no such an entity given condition. Entity type: {entityType.FullName}"
                : $"There is no such an entity. Entity type: {entityType.FullName}, id: {id}")
        {
            EntityType = entityType;
            Id = id;
        }
    }
}

namespace Volo.Abp.Data
{
    public class AbpDbConcurrencyException : AbpException
    {
        public AbpDbConcurrencyException(string message) : base(message)
        {
        }
    }

    public static class ConcurrencyStampExtensions
    {
        public static void SetConcurrencyStampIfNotNull(this IHasConcurrencyStamp entity, string? concurrencyStamp)
        {
            if (!string.IsNullOrEmpty(concurrencyStamp))
            {
                entity.ConcurrencyStamp = concurrencyStamp;
            }
        }
    }
}
