/*
 * Counters filled in by one outbox scan. Each processed log adds one to Scanned and one to exactly
 * one of Delivered, RetryScheduled or Failed; Failed also counts skipped logs.
 */
namespace RenraTia.Platform.Messaging;

/// <summary>
/// 一次发件箱扫描的统计结果；<see cref="Scanned"/> 为 -1 表示未抢到扫描锁。
/// </summary>
public class MessageOutboxScanResult
{
    public int Scanned { get; set; }

    public int Delivered { get; set; }

    public int RetryScheduled { get; set; }

    public int Failed { get; set; }

    public override string ToString()
    {
        return $"待投递扫描：处理 {Scanned} 条，成功 {Delivered}，安排重试 {RetryScheduled}，终态失败 {Failed}";
    }
}
