/*
 * NextAsync issues a business number for a bizCode with a prefix, a sequence length (4 by default)
 * and an optional period. NextIdAsync returns a plain long id.
 */
using System.Threading.Tasks;

namespace RenraTia.Platform.Numbering
{
    public interface INumberingService
    {
        Task<long> NextIdAsync();

        Task<string> NextAsync(string bizCode, string prefix, int sequenceLength = 4, NumberingPeriod period = NumberingPeriod.None);
    }

    public static class NumberSequenceConsts
    {
        public const int BizCodeMaxLength = 32;
        public const int PeriodMaxLength = 8;
    }
}
