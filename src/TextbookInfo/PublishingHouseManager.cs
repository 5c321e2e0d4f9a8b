/*
 * Concrete, instantiable publisher manager. It only hands the repository to the base class and
 * adds no rules of its own.
 */
using RenraTia.Localization;
using Microsoft.Extensions.Localization;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Services;

namespace RenraTia.TextbookInfo;

/// <summary>
/// 教材出版社
/// </summary>
public class PublishingHouseManager : PublishingHouseManagerBase
{
    public PublishingHouseManager(IPublishingHouseRepository publishingHouseRepository)
        : base(publishingHouseRepository)
    {

    }
}
