/*
 * Registers the single setting key that LeaveApprovalChainStore reads and writes as JSON. It has
 * no default value, so an unset key leads to the single-step fallback, and clients cannot read it.
 */
using Volo.Abp.Settings;

namespace RenraTia.Education;

public class LeaveApprovalSettingDefinitionProvider : SettingDefinitionProvider
{
    public override void Define(ISettingDefinitionContext context)
    {
        context.Add(
            new SettingDefinition(
                "RenraTia.LeaveApproval.ChainJson",
                defaultValue: null,
                isVisibleToClients: false)
        );
    }
}
