/*
 * Marks the RenraTia localization resource that the setting definitions' display names and
 * descriptions come from.
 */
using Volo.Abp.Localization;

namespace RenraTia.Localization;

[LocalizationResourceName("RenraTia")]
public class RenraTiaResource
{
}
