/*
 * Setting key holding the numbering rules as one JSON value.
 */
namespace RenraTia.Platform.Numbering
{
    public static class NumberingSettingNames
    {
        public const string RulesJson = "RenraTia.Numbering.RulesJson";
    }
}
