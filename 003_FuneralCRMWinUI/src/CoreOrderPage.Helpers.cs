/*
 * Money text is parsed and checked for at most two decimal places, an amendment's human-readable
 * number is built, and the clear button is wired to Clear.
 */
using FuneralCRM.Application.CoreApi;
using FuneralCRM.Application.Presentation;
using System.Collections.Frozen;
using System.Collections.Generic;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

namespace FuneralCRM.WinUI;

public sealed partial class CoreOrderPage : Page
{
    private static decimal ParseMoney(string text)
    {
        var value = ParseQuantity(text);
        // Rounding to two places changes 1.234 to 1.23, so such input throws, while 1.20 equals
        // its rounding and passes.
        if (value != decimal.Round(value, 2))
        {
            throw new CoreApiException("invalid_money");
        }
        return value;
    }

    /// <summary>
    /// A missing deceased-name field yields null text rather than throwing.
    /// </summary>
    internal static string AmendmentNumber(FuneralCRM.Application.CoreApi.CoreAmendmentView v) => FuneralCRM.Application.CoreApi.CoreOrderNumber.Human(v.Original.OriginalCreatedAt, v.Form.Fields.GetValueOrDefault(FuneralCRM.Application.CoreApi.CoreCheckoutKey.DeceasedName)?.Text);

    /// <summary>
    /// Sender and event arguments are ignored.
    /// </summary>
    private void ClearClicked(object sender, RoutedEventArgs e) => Clear();
}
