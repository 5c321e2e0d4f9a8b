using System;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;

namespace RenraTia.Platform.Messaging;

/// <summary>“收到一条消息”的实时负载（只携带前端刷新界面所需要的最小信息，详情仍回库读）。</summary>
public class RealtimeMessageNotification
{
    /// <summary>消息日志记录 Id（前端可据此定位/拉取详情）。</summary>
    public Guid LogId { get; set; }

    /// <summary>模板编码（例如 <c>NOTICE</c>）。</summary>
    public string? TemplateCode { get; set; }

    /// <summary>标题（已渲染的主题文本）。</summary>
    public string? Subject { get; set; }

    /// <summary>正文。</summary>
    public string? Content { get; set; }

    /// <summary>发送时间。</summary>
    public DateTime SentTime { get; set; }
}

/// <summary>“导出完成”的实时负载（成功 / 失败都推，前端据此做分支呈现）。</summary>
public class RealtimeExportNotification
{
    /// <summary>导出任务 Id。</summary>
    public Guid JobId { get; set; }

    /// <summary>导出提供者名称。</summary>
    public string? ProviderName { get; set; }

    /// <summary>产物文件名。</summary>
    public string? FileName { get; set; }

    /// <summary>导出行数。</summary>
    public int RowCount { get; set; }

    /// <summary>是否成功。</summary>
    public bool IsSuccess { get; set; }

    /// <summary>失败原因。</summary>
    public string? ErrorMessage { get; set; }

    /// <summary>完成时间。</summary>
    public DateTime CompletedTime { get; set; }
}

/// <summary>
/// <see cref="IRealtimeNotifier"/> 的空实现，所有调用直接吞掉。
///
/// <para>用 <see cref="DependencyAttribute.TryRegister"/> 注册：已有其他实现注册时不会覆盖它。</para>
/// </summary>
[ExposeServices(typeof(IRealtimeNotifier))]
[Dependency(TryRegister = true)]
public class NullRealtimeNotifier : IRealtimeNotifier, ISingletonDependency
{
    /// <inheritdoc />
    public Task NotifyMessageReceivedAsync(Guid? tenantId, Guid userId, RealtimeMessageNotification notification)
        => Task.CompletedTask;

    /// <inheritdoc />
    public Task NotifyExportCompletedAsync(Guid? tenantId, Guid userId, RealtimeExportNotification notification)
        => Task.CompletedTask;
}
