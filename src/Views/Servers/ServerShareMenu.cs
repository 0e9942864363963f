/*
 * Offers four ways to share a server profile from a list dialog and carries out the one picked.
 * Show opens the choice, and the picked value goes to OnPick. OnPick finds the stored profile by
 * the row's Guid and then does one of four things: it shows the profile link as a QR code in a
 * small modal window, copies the link, copies the subscription URL found through the profile's
 * SubId, or copies the full core configuration built from the profile. Every copy goes through
 * CopyAsync, which reports success or failure in an info dialog.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using TelriRel.Models;
using TelriRel.Services;
using TelriRel.ViewModels;
using TelriRel.Views.Settings;

namespace TelriRel.Views.Servers;

/// <summary>
/// Наш диалог «Поделиться» в стиле приложения: Copy v2rayNG (config + qr)
/// + v2rayN (sub) + привычный v2rayTun (link).
/// - QR-код     → ShareServer config+qr: QR профиля + копирует его ссылку
/// - Ссылка     → ShareServer: копирует ссылку профиля
/// - Конфиг     → что нажал → сразу копирует в буфер (никакого выбора)
/// - Подписка   → ShareServer: ссылка подписки профиля (ShareSub)
/// Окно с QR — простое, в нашем стиле (без менюшек System.Drawing).
/// </summary>
[Obfuscation(ApplyToMembers = true, Exclude = true)]
static class ServerShareMenu
{
    /// <summary>
    /// The label and value arrays are parallel. The value of the picked label ("qr", "link",
    /// "config" or "sub") is what the callback passes to OnPick.
    /// </summary>
    public static void Show(Window owner, MainViewModel vm, ServerRow row)
    {
        // Any language other than "ru" gets the English texts.
        bool ru = T.Lang == "ru";
        SetKit.ListDlg(owner, ru ? "Поделиться" : "Share", new[] {
                ru ? "QR-код" : "QR code",
                ru ? "Копировать ссылку профиля" : "Copy profile link",
                ru ? "Копировать полную конфигурацию" : "Copy full configuration",
                ru ? "Поделиться ссылкой подписки" : "Share subscription link"
            }, new[] { "qr", "link", "config", "sub" }, "",
            (Action<string>)(v => OnPick(owner, vm, row, v)), false);
    }

    // сообщение «нет ссылки» — то же, что SetKit.InfoDlg, но без отдельной заглушки
    static void NoLinkMsg(Window owner, bool ru)
    {
        SetKit.InfoDlg(owner, "TelriRel",
            ru ? "У этого профиля нет ссылки для отправки."
            : "This profile has no link to share.", 440);
    }

    static void OnPick(Window owner, MainViewModel vm, ServerRow row, string which)
    {
        bool ru = T.Lang == "ru";
        // ваши профили в Store.Profiles — там есть Link (ссылка для QR/копирования).
        var p = vm.Store.Profiles.FirstOrDefault(x => x.Guid == row.Guid);
        // A row whose Guid matches no stored profile is ignored, and no message is shown.
        if (p == null) return;
        string link = p.Link; // сырая ссылка профиля
        // Any value other than qr, link and sub falls to the default branch, so "config" is
        // handled there.
        switch (which)
        {
            case "qr":
                // The QR and link branches both need a non-empty link and show the same no-link
                // message otherwise. The sub and config branches do not use the link.
                if (string.IsNullOrEmpty(link)) { NoLinkMsg(owner, ru); return; }
                ShowQr(owner, row.Remarks, link);
                break;
            case "link":
                if (string.IsNullOrEmpty(link)) { NoLinkMsg(owner, ru); return; }
                CopyAsync(owner, link, ru ? "Ссылка скопирована в буфер обмена." : "Link copied to clipboard.");
                break;
            case "sub":
                // подписка профиля из HbSubs (как v2rayN ShareSub)
                string scope = string.IsNullOrEmpty(p.SubId) ? "__default_subscription__" : p.SubId;
                var subLink = HbSubs.Load().FirstOrDefault(s => s.Guid == scope)?.Url;
                if (string.IsNullOrEmpty(subLink))
                { SetKit.InfoDlg(owner, "TelriRel", ru ? "Этот профиль не из подписки." : "This profile has no subscription.", 440); return; }
                CopyAsync(owner, subLink, ru ? "Ссылка подписки скопирована в буфер обмена." : "Subscription link copied to clipboard.");
                break;
            default: // config → полный конфиг (тот, что идёт в ядро) сразу в буфер
                // An exception from building the configuration becomes a failure message.
                // CopyAsync is started without awaiting, so its own errors end in its own catch.
                try
                {
                    var cfg = XrayConfigBuilder.BuildConfig(p);
                    CopyAsync(owner, cfg, ru ? "Конфигурация скопирована в буфер обмена." : "Configuration copied to clipboard.");
                }
                catch { SetKit.InfoDlg(owner, "TelriRel", ru ? "Не удалось построить конфигурацию." : "Failed to build the configuration.", 440); }
                break;
        }
    }

    /// <summary>
    /// Any exception, including a missing clipboard or a failing success dialog, ends in the single
    /// failure message.
    /// </summary>
    static async Task CopyAsync(Window owner, string text, string okMsg)
    {
        bool ru = T.Lang == "ru";
        try
        {
            var clip = ((TopLevel)owner).Clipboard;
            // A missing clipboard is turned into an exception so that it reaches the same failure
            // message as a failed write.
            if (clip == null) throw new InvalidOperationException("no clipboard");
            var data = new DataTransfer();
            data.Add(DataTransferItem.CreateText(text));
            await clip.SetDataAsync(data);
            // The success message appears only after the clipboard write has finished.
            await SetKit.InfoDlg(owner, "TelriRel", okMsg, 440);
        }
        catch
        {
            await SetKit.InfoDlg(owner, "TelriRel", ru ? "Не удалось скопировать." : "Failed to copy.", 440);
        }
    }

    /// <summary>
    /// QR-код ссылки — внутренний: генератор QRCoder
    /// отдаёт матрицу модулей, рисуем её в Avalonia RenderTargetBitmap.
    /// Приватность не страдает: текст и матрица не покидают компьютер.
    /// </summary>
    static void ShowQr(Window owner, string title, string text)
    {
        bool ru = T.Lang == "ru";
        RenderTargetBitmap? bmp = null;
        // A failure while encoding or drawing leaves bmp null, and the check below turns that into
        // a message instead of an empty window.
        try { bmp = RenderQr(text); } catch { }
        if (bmp == null)
        {
            SetKit.InfoDlg(owner, "TelriRel",
                ru ? "Не удалось построить QR-код." : "Failed to build the QR code.", 440);
            return;
        }
        var ok = new Button { Content = "OK", MinWidth = 100, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 16, 0, 0) };
        // The 280-pixel image plus 24-pixel margins on both sides (328) fits inside the 360-wide
        // window, and the height follows the content.
        var w = new HbChromeWindow
        {
            Title = "TelriRel", Width = 360, SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = SetKit.Surface,
            Content = new StackPanel { Margin = new Thickness(24), Children =
            {
                new TextBlock { Text = title, Foreground = SetKit.OnSurface, FontSize = 15, TextWrapping = TextWrapping.Wrap, MaxLines = 2, TextTrimming = TextTrimming.CharacterEllipsis, HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center },
                new Image { Source = bmp, Width = 280, Height = 280, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 12, 0, 0) },
                ok,
            } },
        };
        ok.Click += (_, _) => w.Close();
        w.Closed += (_, _) => bmp.Dispose();
        // The dialog is modal to owner but is not awaited, so ShowQr returns while it is still
        // open.
        w.ShowDialog(owner);
    }

    // QR → растеризованный RenderTargetBitmap. Генератор QRCoder без System.Drawing —
    // матрицу модулей рисуем сами.
    static RenderTargetBitmap RenderQr(string text)
    {
        using var gen = new QRCoder.QRCodeGenerator();
        // Error correction level M is used for every code.
        var qr = gen.CreateQrCode(text, QRCoder.QRCodeGenerator.ECCLevel.M);
        var m = qr.ModuleMatrix;
        // n is the side of the module matrix. quiet adds a white border four modules wide on every
        // side.
        int n = m.Count, quiet = 4;
        // Each module gets the largest whole pixel size that keeps the bitmap within 280 pixels.
        // For n = 21, 280 / 29 = 9, so size = 261. Max(1, …) keeps one pixel per module when n + 8
        // exceeds 280; the bitmap then grows past 280 and the Image scales it down.
        int mod = Math.Max(1, 280 / (n + quiet * 2));
        int size = (n + quiet * 2) * mod;
        var rtb = new RenderTargetBitmap(new PixelSize(size, size));
        using (var ctx = rtb.CreateDrawingContext())
        {
            // The white fill provides both the quiet border and every light module, so only dark
            // modules are drawn afterwards.
            ctx.FillRectangle(Brushes.White, new Rect(0, 0, size, size));
            // The matrix is indexed row first (y), then column (x), and each cell is shifted by
            // the quiet border.
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                    if (m[y][x])
                        ctx.FillRectangle(Brushes.Black, new Rect((x + quiet) * mod, (y + quiet) * mod, mod, mod));
        }
        return rtb;
    }
}
