/*
 * Content publishing values: the scope of a publish run and the status of its record.
 */
namespace RenraTia.MultiTenancy;

public enum ContentPublishScopeType
{
    /// <summary>Every textbook.</summary>
    All = 0,

    /// <summary>The same scope as All, under the name the publish record uses.</summary>
    AllTextbooks = All,

    Subject = 1,

    Textbook = 2
}

public enum ContentPublishStatus
{
    Running = 0,
    Completed = 1,
    PartialFailed = 2
}
