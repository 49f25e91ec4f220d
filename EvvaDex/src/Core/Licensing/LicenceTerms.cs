/*
 * Holds the fixed prices, trial length and transfer limit, plus checks that apply them. A licence
 * may record transfers while its count is 0 to 3: RecordTransfer turns 3 into 4 and throws at 4.
 * PurchasePrice charges the additional-computer price only to buyers who already own a base
 * licence.
 */
namespace EvvaDex.Core.Licensing;

public static class LicenceTerms
{
    public const decimal BasePriceGbp = 19.99m;
    public const decimal AdditionalComputerPriceGbp = 9.99m;
    public const decimal AnnualSupportPriceGbp = 9.99m;
    public static readonly TimeSpan TrialDuration = TimeSpan.FromDays(5);
    public const int MaximumTransfers = 4;

    /// <summary>
    /// Negative counts are refused as well as counts at or above the limit.
    /// </summary>
    public static bool CanTransfer(int completedTransfers) =>
        completedTransfers is >= 0 and < MaximumTransfers;

    public static int RecordTransfer(int completedTransfers)
    {
        if (!CanTransfer(completedTransfers))
            throw new InvalidOperationException("This computer licence has no transfers remaining.");
        return checked(completedTransfers + 1);
    }

    public static decimal PurchasePrice(bool additionalComputer, bool ownsBaseLicence)
    {
        // An additional computer without a base licence is refused rather than priced.
        if (additionalComputer && !ownsBaseLicence)
            throw new InvalidOperationException(
                "An additional computer requires an existing paid base licence.");
        return additionalComputer ? AdditionalComputerPriceGbp : BasePriceGbp;
    }
}
