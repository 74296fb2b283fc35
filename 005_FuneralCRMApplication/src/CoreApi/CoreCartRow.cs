/*
 * Holds one display-ready cart line: cent amounts next to formatted text, plus photo, note and
 * flags for allowed quantity changes.
 */
namespace FuneralCRM.Application.CoreApi;

public sealed record CoreCartRow(string LineId, string Name, string SizeLabel,
    decimal Quantity, string QuantityText, long BasePriceCents, long SurchargeCents, long LineSumCents,
    string BasePriceText, string SurchargeText, string LineSumText,
    string PhotoPath, string Note, bool CanDecrement, bool CanIncrement);
