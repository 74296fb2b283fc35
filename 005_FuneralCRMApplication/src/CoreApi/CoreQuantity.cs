/*
 * Validates a quantity against its range and precision, throwing
 * CoreApiException("invalid_quantity") on any rejection.
 */
namespace FuneralCRM.Application.CoreApi;

public static class CoreQuantity
{
    // Quantities must be within range and have at most 3 decimal places.
    public static decimal Normalize(decimal value, bool allowZero = false, decimal maximum = 1_000_000m)
    {
        if (value < decimal.Zero || value > maximum)
            throw new CoreApiException("invalid_quantity");

        var scaled = value * 1000m;
        var rounded = decimal.Round(scaled, 0, MidpointRounding.AwayFromZero);
        // For example, 1.2345 scales to 1234.5, which differs from its rounding of 1235, so it is
        // rejected. Zero fails unless allowZero is set.
        if (Math.Abs(scaled - rounded) > 0.00001m || (!allowZero && rounded < 1m))
            throw new CoreApiException("invalid_quantity");

        return rounded / 1000m;
    }
}
