using Volo.Abp.BlobStoring;

namespace RenraTia.Platform.Exporting;

/// <summary>
/// Blob 存储容器定义 — 导出文件的存储容器。
/// 容器名 "export-files"。
/// </summary>
[BlobContainerName("export-files")]
public class ExportFileContainer
{
}
