/*
 * Controls export jobs: queues a new job from input, and cancels or retries an existing one by id,
 * returning the updated job.
 */
using System;
using System.Threading.Tasks;

namespace RenraTia.Platform.Exporting
{
    public interface IExportJobManager
    {
        Task<ExportJob> EnqueueAsync(ExportJobEnqueueInput input);

        Task<ExportJob> CancelAsync(Guid id);

        Task<ExportJob> RetryAsync(Guid id);
    }
}
