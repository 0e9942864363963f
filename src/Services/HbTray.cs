/*
 * Builds a tray icon whose menu and left-click show or hide the main window, toggle the VPN
 * connection through the view model, and exit the app. Menu labels are refreshed after each
 * show/hide toggle and whenever the VPN state changes, with the update posted to the UI thread.
 * The icon is added to the application's TrayIcons collection, which is created if absent. Dispose
 * unhooks the state handler, removes the icon from that collection and disposes it.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using TelriRel.ViewModels;

namespace TelriRel.Services;

/// <summary>
/// System-tray icon with a context menu (Show / Hide, Connect / Disconnect, Exit).
/// Left-click toggles visibility.
/// </summary>
internal class HbTray : IDisposable
{
    private readonly MainWindow owner;
    private readonly MainViewModel vm;
    private readonly TrayIcon icon;
    private readonly NativeMenuItem showItem, connItem;
    private bool disposed;

    public HbTray(MainWindow owner, MainViewModel vm)
    {
        this.owner = owner;
        this.vm = vm;

        // The starting labels are placeholders; the Refresh call at the end of the constructor
        // sets them from the actual window visibility and connection state.
        showItem = new NativeMenuItem(T.S("hb_tray_hide"));
        showItem.Click += (_, _) => ToggleShow();
        connItem = new NativeMenuItem(T.S("hb_tray_connect"));
        connItem.Click += (_, _) => vm.ToggleAsync();
        var exitItem = new NativeMenuItem(T.S("hb_tray_exit"));
        exitItem.Click += (_, _) => owner.RealExit();

        icon = new TrayIcon { Icon = owner.Icon, ToolTipText = "TelriRel" };
        icon.Menu = new NativeMenu
        {
            showItem,
            connItem,
            new NativeMenuItemSeparator(),
            exitItem
        };
        icon.Clicked += (_, _) => ToggleShow();

        // Removed again in Dispose, so a disposed tray stops rewriting menu headers.
        vm.Vpn.StateChanged += Refresh;

        try
        {
            var app = Avalonia.Application.Current!;
            var icons = app.GetValue(TrayIcon.IconsProperty);
            if (icons == null)
            {
                icons = new TrayIcons();
                app.SetValue(TrayIcon.IconsProperty, icons);
            }
            icons.Add(icon);
        }
        catch { }

        Refresh();
    }

    private void ToggleShow()
    {
        try
        {
            // A minimized window counts as hidden, so a click restores it to Normal and activates
            // it rather than hiding it.
            if (!owner.IsVisible || owner.WindowState == WindowState.Minimized)
            {
                owner.Show();
                if (owner.WindowState == WindowState.Minimized)
                    owner.WindowState = WindowState.Normal;
                owner.Activate();
            }
            else
                owner.Hide();
        }
        catch { }
        Refresh();
    }

    /// <summary>Marshal the menu update onto the UI thread.</summary>
    private void Refresh()
    {
        try
        {
            // If posting to the dispatcher throws, the labels are updated directly on the calling
            // thread instead.
            Avalonia.Threading.Dispatcher.UIThread.Post(RefreshNow);
        }
        catch
        {
            try { RefreshNow(); } catch { }
        }
    }

    private void RefreshNow()
    {
        try
        {
            showItem.Header = T.S(owner.IsVisible ? "hb_tray_hide" : "hb_tray_show");
            connItem.Header = T.S(vm.IsRunning ? "hb_tray_disconnect" : "hb_tray_connect");
        }
        catch { }
    }

    public void Dispose()
    {
        // The flag makes any second Dispose call a no-op.
        if (disposed) return;
        disposed = true;
        try { vm.Vpn.StateChanged -= Refresh; } catch { }
        try
        {
            var icons = Avalonia.Application.Current?.GetValue(TrayIcon.IconsProperty);
            icons?.Remove(icon);
        }
        catch { }
        try { icon.Dispose(); } catch { }
    }
}
