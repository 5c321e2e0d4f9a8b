/*
 * Concrete, instantiable subject manager. It passes the repository to the base class and adds
 * nothing else.
 */
using RenraTia.Localization;
using Microsoft.Extensions.Localization;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Services;

namespace RenraTia.TextbookInfo;

/// <summary>
/// 教材科目
/// </summary>
public class SubjectManager : SubjectManagerBase
{
    public SubjectManager(ISubjectRepository subjectRepository)
        : base(subjectRepository)
    {

    }
}
