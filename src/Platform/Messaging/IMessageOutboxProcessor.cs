/*
 * Messaging services: rendering and checking templates against a model, one sender per channel
 * with a configuration check, realtime notices to a user when messages arrive or exports finish,
 * and an outbox processor that delivers pending message logs in scans or one log at a time.
 */
using RenraTia.Platform.Messaging;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace RenraTia.Platform.Messaging
{
    public interface IMessageTemplateRenderer
    {
        string Render(string templateText, IDictionary<string, object> model);

        bool TryValidate(string templateText, out string error);
    }

    public interface IMessageSender
    {
        MessageChannel Channel { get; }

        Task<bool> IsConfiguredAsync();

        Task SendAsync(MessageSendingContext context);
    }

    public interface IRealtimeNotifier
    {
        Task NotifyMessageReceivedAsync(Guid? tenantId, Guid userId, RealtimeMessageNotification notification);

        Task NotifyExportCompletedAsync(Guid? tenantId, Guid userId, RealtimeExportNotification notification);
    }

    public interface IMessageOutboxProcessor
    {
        Task<MessageOutboxScanResult> ProcessPendingAsync(CancellationToken cancellationToken = default);

        Task DeliverAsync(MessageLog log);
    }
}
