/*
 * Wraps the Wpf.Ui message box in two awaitable helpers: one confirms a destructive action, and
 * one just shows information.
 */
using Wpf.Ui.Controls;

namespace Torvono.Views;

/// <summary>Modern Fluent message dialogs (Wpf.Ui MessageBox).</summary>
public static class Dialogs {
    /// <summary>
    /// Returns true only when the primary button labelled with action is chosen. Cancel, or any
    /// other result, gives false.
    /// </summary>
    public static async Task<bool> ConfirmDestructive(string title, string message, string action) {
        var m = new MessageBox { Title = title, Content = message, PrimaryButtonText = action, CloseButtonText = "Cancel" };
        return await m.ShowDialogAsync() == MessageBoxResult.Primary;
    }
    public static Task Info(string title, string message) =>
        new MessageBox { Title = title, Content = message, CloseButtonText = "OK" }.ShowDialogAsync();
}
