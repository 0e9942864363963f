using System;

using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Platform.Storage;

#nullable enable

namespace TelriRel.Views;

/// <summary>
/// Base for in-window screens: a page hosted by MainWindow's navigation frame instead of a separate dialog window.
/// </summary>
[System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
internal class HbPage : UserControl
{
    /// <summary>The window this page is attached to.</summary>
    protected Window Host =>
        TopLevel.GetTopLevel(this) as Window ?? throw new InvalidOperationException("page is not attached to a window");

    /// <summary>The attaching window as the navigation shell.</summary>
    protected MainWindow Nav => (MainWindow)Host;

    /// <summary>Pop one page back; see MainWindow.GoBack.</summary>
    protected void GoBack() => Nav.GoBack();

    /// <summary>The clipboard of the attaching window.</summary>
    protected IClipboard? Clipboard => Host.Clipboard;

    /// <summary>The storage provider of the attaching window, for file dialogs.</summary>
    protected IStorageProvider StorageProvider => Host.StorageProvider;
}
