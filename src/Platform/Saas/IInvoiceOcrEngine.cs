/*
 * An engine states through CanHandle, based on file name and content type, whether it can read a
 * file. ReadAsync turns the raw bytes into invoice text.
 */
using System.Threading;
using System.Threading.Tasks;

namespace RenraTia.Platform.Saas
{
    /// <summary>
    /// 发票文本提取引擎。
    /// </summary>
    public interface IInvoiceOcrEngine
    {
        InvoiceOcrEngineKind Kind { get; }

        string DisplayName { get; }

        bool CanHandle(string fileName, string contentType);

        Task<InvoiceOcrText> ReadAsync(byte[] content, string fileName, string contentType, CancellationToken cancellationToken = default);
    }
}
