/*
 * Single entry point that sends a message request and returns its result.
 */
using System.Threading.Tasks;

namespace RenraTia.Platform.Messaging
{
    public interface IMessageDispatcher
    {
        Task<MessageSendResult> SendAsync(MessageSendRequest request);
    }
}
