/*
 * Records one model call for auditing: which provider and model served it, its purpose and user,
 * the exact prompt and completion, token counts, elapsed milliseconds, and success or an error
 * summary. The ABP base class adds creation, modification and soft-deletion audit fields.
 */
using System;
using Volo.Abp.Domain.Entities.Auditing;

namespace RenraTia.Platform.Ai;

/// <summary>
/// One LLM call's audit row.
/// </summary>
public class AiInvocation : FullAuditedAggregateRoot<Guid>
{
    public string? Provider { get; set; }
    public string? Model { get; set; }

    /// <summary>Free-form business tag (e.g. "polish-review", "list-discovery").</summary>
    public string? Purpose { get; set; }

    public Guid? UserId { get; set; }
    public string? UserName { get; set; }

    /// <summary>
    /// Full prompt as sent to the model.
    /// </summary>
    public string? Prompt { get; set; }
    public string? Completion { get; set; }

    public long PromptTokens { get; set; }
    public long CompletionTokens { get; set; }
    public long TotalTokens { get; set; }
    public long DurationMs { get; set; }

    public bool Success { get; set; }
    /// <summary>Error summary when !<see cref="Success"/>.</summary>
    public string? Error { get; set; }

    /// <summary>
    /// The parameterless constructor leaves the key unset; new rows use the Guid overload, which
    /// passes the id to the base.
    /// </summary>
    protected AiInvocation() { }

    public AiInvocation(Guid id) : base(id) { }
}
