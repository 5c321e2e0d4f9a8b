/*
 * SMS services: a provider gateway that checks whether the given options are enough and sends with
 * them, and a resolver that loads the current options and picks a gateway.
 */
using System.Threading;
using System.Threading.Tasks;

namespace RenraTia.Platform.Messaging.Sms
{
    public interface ISmsGateway
    {
        string ProviderName { get; }

        bool IsConfigured(SmsOptions options);

        Task SendAsync(SmsOptions options, SmsSendRequest request, CancellationToken cancellationToken = default);
    }

    public interface ISmsGatewayResolver
    {
        Task<SmsOptions> GetOptionsAsync();

        Task<ISmsGateway> ResolveAsync();
    }
}
