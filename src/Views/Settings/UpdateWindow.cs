/*
 * Builds a page that starts an update check as soon as it is created and again on demand, asks
 * before downloading, shows download progress and then exits the app. Progress reaches the page
 * two ways: the download callback posts status text directly, and HbUpdate.ReportProgress feeds
 * the static DownloadProgress event, which OnSharedProgress draws into the linear bar, while
 * DownloadFinished hides that bar. HbUpdate.TryBeginDownload and EndDownload bracket each
 * download, so a second attempt while one runs only shows the downloading state. OfferUpdate runs
 * the same offer-and-download flow for callers outside this page and reports only through toasts.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using TelriRel.Services;
using TelriRel.Views.Cabinet;

namespace TelriRel.Views.Settings;

/// <summary>Проверка обновлений — порт Kotlin UpdateActivity. Экран: переключатель
/// предрелизов, строка проверки обновлений и текущая версия. При найденной версии спрашивает через
/// <see cref="SetKit.ConfirmInfoDlg"/> и запускает загрузку и применение. Для вызова вне этого
/// экрана (из <see cref="CabinetWindow"/>) — <see cref="OfferUpdate"/>.</summary>
[SuppressMessage("Roslyn", "CA1001", Justification = "detach подписки HbUpdate.DownloadProgress/Finished.")]
[System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
internal class UpdateWindow : HbPage
{
    /// <summary>
    /// Rebuilt as a whole by RenderRows and hosted in the ScrollViewer that fills the space left
    /// below the docked bars.
    /// </summary>
    private readonly StackPanel rows = new();
    /// <summary>
    /// Indeterminate bar shown by SetBusy while a check or a download is in progress.
    /// </summary>
    private readonly ProgressBar busy;
    /// <summary>
    /// Hidden until the first text arrives from SetStatus, OnSharedProgress or one of the
    /// downloading branches.
    /// </summary>
    private readonly TextBlock status;
    // Индикатор процесса загрузки пакета обновления — линейный
    // ProgressBar (значение приходит из обработчика HbUpdate.DownloadProgress), рядом со
    // спиннером и статусом.
    private readonly ProgressBar dl;

    public UpdateWindow()
    {
        Background = new SolidColorBrush(Color.FromUInt32(0xFF0A0C11));
        // RenderRows touches only rows, which exists from its field initializer, so it can run
        // before the bars below are built.
        RenderRows();
        busy = new ProgressBar { IsIndeterminate = true, IsVisible = false, Foreground = new SolidColorBrush(Color.FromUInt32(0xFFFF5040)), Height = 4, MinHeight = 4 };
        status = new TextBlock { FontSize = 12, Foreground = new SolidColorBrush(Color.FromUInt32(0xFFB9C2D0)), Margin = new Thickness(16, 4), IsVisible = false, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        dl = new ProgressBar { Minimum = 0, Maximum = 100, Height = 6, MinHeight = 6, Foreground = new SolidColorBrush(Color.FromUInt32(0xFFFF5040)), Margin = new Thickness(16, 4), IsVisible = false };
        var root = new DockPanel { LastChildFill = true };
        Control top = SetKit.TopBar(L("update_check_for_update"), GoBack);
        // Insertion order matters: the four Dock.Top children stack as top bar, busy bar, status,
        // download bar, and the ScrollViewer added last takes the remaining space because
        // LastChildFill is set.
        root.Children.Add(top); root.Children.Add(busy); root.Children.Add(status); root.Children.Add(dl);
        root.Children.Add(new ScrollViewer { Content = rows });
        DockPanel.SetDock(top, Dock.Top); DockPanel.SetDock(busy, Dock.Top); DockPanel.SetDock(status, Dock.Top); DockPanel.SetDock(dl, Dock.Top);
        // Единоразовая подписка DownloadProgress/Finished, отписка при
        // отсоединении от визуального дерева.
        HbUpdate.DownloadProgress += OnSharedProgress;
        HbUpdate.DownloadFinished += OnDownloadFinished;
        // The handlers live on static HbUpdate events, so without removing them there the events
        // would keep this page alive and keep posting to its controls.
        DetachedFromVisualTree += (_, _) => { HbUpdate.DownloadProgress -= OnSharedProgress; HbUpdate.DownloadFinished -= OnDownloadFinished; };
        Content = root;
        // Posting defers the first check until after the constructor returns and Content is set.
        Avalonia.Threading.Dispatcher.UIThread.Post(() => _ = DoCheckAsync());
    }

    private static string L(string k) => T.S(k);

    private void RenderRows()
    {
        rows.Children.Clear();
        // Flipping the switch writes pref_check_update_pre_release (default off) and rebuilds the
        // rows from the stored value.
        rows.Children.Add(SetKit.SwitchRow(L("update_check_pre_release"), null, HbSettings.GetBool("pref_check_update_pre_release", false), v => { HbSettings.SetBool("pref_check_update_pre_release", v); RenderRows(); }, true, "source_code"));
        rows.Children.Add(SetKit.MenuRow(L("update_check_for_update"), null, () => _ = DoCheckAsync(), "check_update"));
        rows.Children.Add(new TextBlock { Text = "v" + HbUpdate.CurrentVersion(), FontSize = 12, Foreground = new SolidColorBrush(Color.FromUInt32(0xFFB9C2D0)), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(16) });
    }

    /// <summary>
    /// Posting lets SetBusy be called from any thread, including the finally blocks that run after
    /// awaits.
    /// </summary>
    private void SetBusy(bool v) => Avalonia.Threading.Dispatcher.UIThread.Post(() => busy.IsVisible = v);

    /// <summary>⚙️ downloadAndApply: загрузка пакета через HbUpdate с показом прогресса, затем
    /// применение и выход из приложения.</summary>
    private async Task DoDownloadApplyAsync(string? url)
    {
        // A null or empty URL does nothing at all. The non-Windows branch comes before
        // TryBeginDownload, so opening the page in a browser never claims the download slot.
        if (string.IsNullOrEmpty(url)) return;
        // На Linux/macOS апдейтера нет — открываем страницу выдачи в
        // браузере, прогресс и применение не запускаются.
        if (!OperatingSystem.IsWindows()) { CabKit.OpenHttps(url); return; }
        // Загрузка может идти после закрытия окна — общий источник
        // состояния возобновляет отображение при повторном открытии экрана.
        if (!HbUpdate.TryBeginDownload())
        {
            // Another download already holds the slot, so only the indeterminate downloading state
            // is shown and real values arrive through OnSharedProgress. Returning before the try
            // means EndDownload is not called and the running download keeps its slot.
            Dispatcher.UIThread.Post(() => { status.Text = L("update_downloading"); status.IsVisible = true; dl.IsVisible = true; dl.IsIndeterminate = true; });
            return;
        }
        // From here on the slot is held, and the finally block releases it after success, failure
        // or an exception.
        SetBusy(true);
        SetStatus(L("update_downloading"));
        try
        {
                bool ok = await HbUpdate.DownloadAndApplyAsync(url!, (done, total) =>
                {
                    // Reporting to the shared event lets any open UpdateWindow, including one
                    // opened again later, draw the bar. The direct post sets plain status text,
                    // which OnSharedProgress may replace with the percentage form.
                    HbUpdate.ReportProgress(done, total);
                    Dispatcher.UIThread.Post(() => SetStatus(FormatProgress(done, total)));
                });
                // A false result only shows the failure toast, and finally still clears the busy
                // bar and ends the download.
                if (!ok) { Dispatcher.UIThread.Post(() => CabKit.Toast(Host, L("toast_failure"), false)); return; }
                // ⚙️ обновление применяется — после паузы приложение закрывается.
                Dispatcher.UIThread.Post(() => SetStatus(L("update_applying")));
                // The pause gives the posted applying status a moment on screen before
                // Nav.RealExit is posted.
                await Task.Delay(800);
                Dispatcher.UIThread.Post(() => Nav.RealExit());
        }
        catch (Exception e)
        {
            // Only the first line of the exception message is logged.
            HbLog.Add("update", "download failed: " + e.Message.Split('\n')[0]);
            Dispatcher.UIThread.Post(() => CabKit.Toast(Host, L("toast_failure"), false));
        }
        finally { SetBusy(false); HbUpdate.EndDownload(); }
    }

    /// <summary>
    /// Example: done 5,242,880 and total 10,485,760 give the downloading text followed by "5.0 /
    /// 10.0 MB". With a null total it gives "5.0 MB". The unit is "МБ" when T.Lang is "ru", and the
    /// decimal separator follows the current culture.
    /// </summary>
    private string FormatProgress(long done, long? total)
    {
        string mb(long b) => (b / (1024.0 * 1024.0)).ToString("0.0");
        string mu = T.Lang == "ru" ? "МБ" : "MB";
        return L("update_downloading") + " " + mb(done) + (total.HasValue ? " / " + mb(total.Value) : "") + " " + mu;
    }

    private void SetStatus(string s) => Avalonia.Threading.Dispatcher.UIThread.Post(() => { status.Text = s; status.IsVisible = true; });

    /// <summary>⚙️ Общий оффер обновления (диалог + загрузка + применение) для вызова вне этого
    /// экрана — из <see cref="CabinetWindow"/>. Во время идущей загрузки показывается только Toast;
    /// по подтверждению — загрузка и применение, при успехе — <paramref name="realExit"/>.</summary>
    public static void OfferUpdate(Control host, HbUpdate.Result r, Action realExit)
    {
        // Оффер во время идущей загрузки показывается ТОЛЬКО через Toast.
        if (HbUpdate.Downloading) { CabKit.Toast(host as TopLevel ?? TopLevel.GetTopLevel(host)!, L("update_downloading"), false); return; }
        // The dialog title carries LatestVersion, or an empty string when it is null, and the body
        // carries the release notes. The confirm action starts the download without awaiting it.
        SetKit.ConfirmInfoDlg(host, T.S("update_new_version_found", r.LatestVersion ?? ""), r.ReleaseNotes ?? "", L("update_now"),
            () => _ = DownloadApplyHeadlessAsync(host, r.DownloadUrl, realExit));
    }

    /// <summary>⚙️ downloadAndApply вне этого окна: уведомления — Toast на верхнем уровне
    /// <paramref name="host"/>.</summary>
    private static async Task DownloadApplyHeadlessAsync(Control host, string? url, Action realExit)
    {
        if (string.IsNullOrEmpty(url)) return;
        // The host may be the TopLevel itself or a control inside one, and the lookup result is
        // assumed to be non-null.
        TopLevel top = host as TopLevel ?? TopLevel.GetTopLevel(host)!;
        // Загрузка может идти после закрытия окна.
        if (!HbUpdate.TryBeginDownload()) { Dispatcher.UIThread.Post(() => CabKit.Toast(top, L("update_downloading"), false)); return; }
        // Unlike DoDownloadApplyAsync, the slot is claimed before the platform check, so this
        // branch must call EndDownload itself or the slot would stay claimed.
        if (!OperatingSystem.IsWindows()) { HbUpdate.EndDownload(); CabKit.OpenHttps(url!); return; }
        try
        {
            Dispatcher.UIThread.Post(() => CabKit.Toast(top, L("update_downloading"), false));
            // Progress goes only to the shared event, so it is visible only if an UpdateWindow is
            // open.
            bool ok = await HbUpdate.DownloadAndApplyAsync(url!, (done, total) => HbUpdate.ReportProgress(done, total));
            if (!ok) { Dispatcher.UIThread.Post(() => CabKit.Toast(top, L("toast_failure"), false)); return; }
            await Task.Delay(800);
            Dispatcher.UIThread.Post(realExit);
        }
        catch (Exception e)
        {
            HbLog.Add("update", "download failed: " + e.Message.Split('\n')[0]);
            Dispatcher.UIThread.Post(() => CabKit.Toast(top, L("toast_failure"), false));
        }
        finally { HbUpdate.EndDownload(); }
    }

    private void OnSharedProgress(long done, long? total) => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
    {
        dl.IsVisible = true;
        // Example: done 3,000,000 of total 12,000,000 gives 25%, and a done value above total is
        // clamped to 100. A null or non-positive total switches the bar to indeterminate and drops
        // the percentage.
        if (total is > 0) { dl.IsIndeterminate = false; int pct = (int)Math.Min(100d, done * 100d / total.Value); dl.Value = pct; status.Text = FormatProgress(done, total) + " (" + pct + "%)"; }
        else { dl.IsIndeterminate = true; status.Text = FormatProgress(done, total); }
        status.IsVisible = true;
    });

    /// <summary>
    /// Hides only the linear bar, and the last status text stays visible.
    /// </summary>
    private void OnDownloadFinished() => Avalonia.Threading.Dispatcher.UIThread.Post(() => dl.IsVisible = false);

    private async Task DoCheckAsync()
    {
        // No check runs while a download is active, and the page only shows the downloading state.
        if (HbUpdate.Downloading) { Dispatcher.UIThread.Post(() => { status.Text = L("update_downloading"); status.IsVisible = true; dl.IsVisible = true; dl.IsIndeterminate = true; }); return; }
        SetBusy(true);
        try
        {
            var r = await HbUpdate.CheckAsync();
            // The dialog and toast touch controls, so handling of the result is posted to the UI
            // thread.
            Dispatcher.UIThread.Post(() =>
            {
                // The confirm action passes DownloadUrl, which may be null, and
                // DoDownloadApplyAsync then does nothing.
                if (r.HasUpdate)
                    SetKit.ConfirmInfoDlg(this, T.S("update_new_version_found", r.LatestVersion ?? ""), r.ReleaseNotes ?? "",
                        L("update_now"), () => _ = DoDownloadApplyAsync(r.DownloadUrl));
                else
                    CabKit.Toast(Host, L("update_already_latest_version"), true);
            });
        }
        catch (Exception e)
        {
            HbLog.Add("update", "check failed: " + e.Message.Split('\n')[0]);
            Dispatcher.UIThread.Post(() => CabKit.Toast(Host, L("toast_failure"), false));
        }
        finally { SetBusy(false); }
    }
}
