/*
 * The types the export contracts (IExportProvider, IExportJobManager) name, in plainest form:
 * nothing in this code implements or calls those contracts.
 */
namespace RenraTia.Platform.Exporting
{
    public class ExportJob
    {
    }

    public class ExportJobEnqueueInput
    {
    }

    public class ExportRequest
    {
    }

    public class ExportProviderDescriptor
    {
    }
}
