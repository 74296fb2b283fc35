using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Controls;
using Windows.UI.Core;

namespace FuneralCRM.WinUI;

/// <summary>
/// Кнопка с рукой (hand cursor) при наведении мыши
/// </summary>
public sealed class HandCursorButton : Button
{
    /// <summary>
    /// ProtectedCursor is protected on UIElement, so this public method is how outside code
    /// switches the pointer.
    /// </summary>
    public void ShowAsClickable(bool clickable)
    {
        if (clickable)
        {
            ProtectedCursor = InputSystemCursor.Create(InputSystemCursorShape.Hand);
        }
        else
        {
            // Null restores the system default pointer over the button.
            ProtectedCursor = null;
        }
    }
}
