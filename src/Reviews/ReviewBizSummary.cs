namespace RenraTia.Reviews;

/// <summary>送审业务摘要。</summary>
public record ReviewBizSummary(string Title, string? Summary = null);
