/*
 * Concrete, instantiable unit manager. It passes the repository to the base class and adds nothing
 * else.
 */
using RenraTia.Localization;
using Microsoft.Extensions.Localization;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Services;

namespace RenraTia.TextbookInfo;

/// <summary>
/// 单元
/// </summary>
public class UnitManager : UnitManagerBase
{
    public UnitManager(IUnitRepository unitRepository)
        : base(unitRepository)
    {

    }
}
