/*
 * Enforces plan quotas by building one snapshot of a tenant and comparing it with a cap.
 * GetSnapshotAsync finds the tenant's newest subscription and copies the caps from its plan. It
 * then counts users and organization units and sums file sizes in the database. Each Ensure method
 * rebuilds that snapshot and returns early when the relevant cap is unlimited. Otherwise it throws
 * a business exception carrying the limit, the usage and the plan name when the next addition
 * would go over. A tenant with no subscription, or whose plan cannot be found, keeps every cap at
 * 0 and is never blocked.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using RenraTia.AppFileDescriptors;
using Volo.Abp;
using Volo.Abp.Data;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Identity;
using Volo.Abp.Linq;
using Volo.Abp.MultiTenancy;

namespace RenraTia.Platform.Saas;

/// <summary>
/// 配额服务实现。所有 Count/Sum 均 DisableTenant。
/// 配额来自最新订阅对应套餐；0 = 不限（无订阅也不限）。
/// </summary>
public class TenantQuotaService : ITenantQuotaService, ITransientDependency
{
    private readonly IRepository<TenantEdition, Guid> _editionRepository;
    private readonly IRepository<TenantSubscription, Guid> _subscriptionRepository;
    private readonly IRepository<IdentityUser, Guid> _userRepository;
    private readonly IRepository<AppFileDescriptor, Guid> _fileRepository;
    private readonly IRepository<OrganizationUnit, Guid> _ouRepository;
    private readonly IDataFilter _dataFilter;
    private readonly IAsyncQueryableExecuter _asyncExecuter;
    private readonly ICurrentTenant _currentTenant;

    public TenantQuotaService(
        IRepository<TenantEdition, Guid> editionRepository,
        IRepository<TenantSubscription, Guid> subscriptionRepository,
        IRepository<IdentityUser, Guid> userRepository,
        IRepository<AppFileDescriptor, Guid> fileRepository,
        IRepository<OrganizationUnit, Guid> ouRepository,
        IDataFilter dataFilter,
        IAsyncQueryableExecuter asyncExecuter,
        ICurrentTenant currentTenant)
    {
        _editionRepository = editionRepository;
        _subscriptionRepository = subscriptionRepository;
        _userRepository = userRepository;
        _fileRepository = fileRepository;
        _ouRepository = ouRepository;
        _dataFilter = dataFilter;
        _asyncExecuter = asyncExecuter;
        _currentTenant = currentTenant;
    }

    public async Task<TenantQuotaSnapshot> GetSnapshotAsync(Guid? tenantId, bool useCurrentTenant = true)
    {
        // When useCurrentTenant is true, the tenantId argument is ignored and the ambient tenant
        // is used. A null id matches rows whose TenantId is also null.
        var targetTenantId = useCurrentTenant ? _currentTenant.Id : tenantId;
        var snapshot = new TenantQuotaSnapshot
        {
            TenantId = targetTenantId
        };

        TenantSubscription? subscription;
        // The tenant filter is off, so the explicit TenantId predicate alone decides which rows
        // are read, whatever tenant the caller is running as.
        using (_dataFilter.Disable<IMultiTenant>())
        {
            var subs = await _subscriptionRepository.GetListAsync(x => x.TenantId == targetTenantId);
            subscription = subs.OrderByDescending(x => x.StartTime).FirstOrDefault();
        }

        if (subscription != null)
        {
            var edition = await _editionRepository.FindAsync(subscription.EditionId);
            if (edition != null)
            {
                snapshot.EditionId = edition.Id;
                snapshot.EditionCode = edition.Code;
                snapshot.EditionName = edition.Name;
                snapshot.MaxUsers = edition.MaxUsers;
                snapshot.MaxStorageMb = edition.MaxStorageMb;
                snapshot.MaxTextbooks = edition.MaxTextbooks;
                snapshot.MaxOrganizationUnits = edition.MaxOrganizationUnits;
            }

            snapshot.StartTime = subscription.StartTime;
            snapshot.EndTime = subscription.EndTime;
            snapshot.IsTrial = subscription.IsTrial;
            // Expiry is judged against UTC now. A cancelled subscription also counts as expired,
            // and one with no EndTime never expires.
            snapshot.IsExpired = !subscription.IsEffective(DateTime.UtcNow);
        }

        using (_dataFilter.Disable<IMultiTenant>())
        {
            var usersQueryable = await _userRepository.GetQueryableAsync();
            snapshot.CurrentUsers = await _asyncExecuter.CountAsync(usersQueryable.Where(x => x.TenantId == targetTenantId));

            // 教材：未接入教材域，恒为 0
            snapshot.CurrentTextbooks = 0;

            var ouQueryable = await _ouRepository.GetQueryableAsync();
            snapshot.CurrentOrganizationUnits = await _asyncExecuter.CountAsync(ouQueryable.Where(x => x.TenantId == targetTenantId));

            var fileQueryable = await _fileRepository.GetQueryableAsync();
            // Storage is the total Size of the tenant's file descriptors in bytes; it is compared
            // with megabytes only in EnsureStorageAvailableAsync.
            snapshot.CurrentStorageBytes = await _asyncExecuter.SumAsync(fileQueryable.Where(x => x.TenantId == targetTenantId), x => x.Size);
        }

        return snapshot;
    }

    public async Task EnsureCanAddUserAsync(Guid? tenantId = null)
    {
        // Passing true means the tenantId argument has no effect here; the check always applies to
        // the ambient tenant.
        var snapshot = await GetSnapshotAsync(tenantId, true);
        if (TenantEdition.IsUnlimited(snapshot.MaxUsers)) return;

        // The check blocks once usage equals the cap, so a cap of 5 allows the fifth user but
        // rejects the sixth.
        if (snapshot.CurrentUsers >= snapshot.MaxUsers)
        {
            throw new BusinessException("RenraTia:Saas:UserQuotaExceeded")
                .WithData("limit", snapshot.MaxUsers)
                .WithData("current", snapshot.CurrentUsers)
                .WithData("edition", snapshot.EditionName ?? "-");
        }
    }

    public async Task EnsureCanAddTextbookAsync(Guid? tenantId = null)
    {
        var snapshot = await GetSnapshotAsync(tenantId, true);
        if (TenantEdition.IsUnlimited(snapshot.MaxTextbooks)) return;

        if (snapshot.CurrentTextbooks >= snapshot.MaxTextbooks)
        {
            throw new BusinessException("RenraTia:Saas:TextbookQuotaExceeded")
                .WithData("limit", snapshot.MaxTextbooks)
                .WithData("current", snapshot.CurrentTextbooks)
                .WithData("edition", snapshot.EditionName ?? "-");
        }
    }

    public async Task EnsureStorageAvailableAsync(long additionalBytes, Guid? tenantId = null)
    {
        var snapshot = await GetSnapshotAsync(tenantId, true);
        if (TenantEdition.IsUnlimited(snapshot.MaxStorageMb)) return;

        // Megabytes are widened to long before multiplying so large caps cannot overflow int, e.g.
        // 2048 MB becomes 2,147,483,648 bytes, one more than int.MaxValue.
        var limitBytes = (long)snapshot.MaxStorageMb * 1024 * 1024;
        // The comparison is strictly greater than, so an upload that lands exactly on the cap is
        // allowed.
        if (snapshot.CurrentStorageBytes + additionalBytes > limitBytes)
        {
            throw new BusinessException("RenraTia:Saas:StorageQuotaExceeded")
                .WithData("limitMb", snapshot.MaxStorageMb)
                .WithData("usedMb", Math.Round(snapshot.CurrentStorageBytes / 1024.0 / 1024.0, 2))
                .WithData("edition", snapshot.EditionName ?? "-");
        }
    }
}
