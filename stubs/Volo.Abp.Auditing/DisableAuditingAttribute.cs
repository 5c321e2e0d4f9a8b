/*
 * Stand-in for Volo.Abp.Auditing: the attribute that leaves a class, method or property out of
 * audit logging. This domain layer writes no audit logs, so nothing reads it.
 */
using System;

namespace Volo.Abp.Auditing;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Property)]
public class DisableAuditingAttribute : Attribute
{
}
