using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace TelriRel.Services;

// Замер доступности сервера. Адрес резолвится в IPv4 (System.Net.Dns) и
// временно закрепляется в обход TUN, затем меряется TCP-connect. Если пина
// нет или замер подозрительно короткий при поднятом TUN — дополнительно
// меряется HTTP-запрос через локальный прокси.
internal static class TcpPing
{
    public static async Task<long> MeasureAsync(string host, int port, int timeoutMs = 5000)
    {
        var target = host;
        var pinned = false;
        try
        {
            // Host names and IPv6 literals are resolved, and the first IPv4 address is used; if
            // there is none, target stays the original host. An IPv4 literal is used as is.
            if (!IPAddress.TryParse(host, out var addr)
                || addr.AddressFamily != AddressFamily.InterNetwork)
            {
                var v4 = (await Dns.GetHostAddressesAsync(host)).FirstOrDefault(
                    x => x.AddressFamily == AddressFamily.InterNetwork);
                if (v4 != null) target = v4.ToString();
            }
            else target = addr.ToString();
            // A resolution or pin exception leaves pinned false, which later forces the proxy
            // probe.
            pinned = TunSetup.PinTempDirect(target);
        }
        catch { }   // резолва нет — замерим как было, без пина обхода.
        var directMs = -1L;
        var sw = Stopwatch.StartNew();
        try
        {
            using var tcp = new TcpClient();
            // WaitAsync bounds the connect by timeoutMs. A timeout or refused connection throws,
            // is caught, and leaves directMs at -1.
            await tcp.ConnectAsync(target, port).WaitAsync(TimeSpan.FromMilliseconds(timeoutMs));
            directMs = sw.ElapsedMilliseconds;
        }
        catch { }
        finally { if (pinned) TunSetup.UnpinTempDirect(target); }
        // Под TUN connect короче 4 мс считается подозрительным.
        var suspectShortCircuit = TunSetup.IsUp && directMs >= 0 && directMs < 4;
        var usedProxy = false;
        var proxyMs = -1L;
        // The probe runs when no pin was made, or when a pinned connect looked too fast under TUN.
        // Example: with TUN up, a pin made and a 2 ms connect, the connect is suspect, so the
        // proxy GET is timed; a 30 ms connect skips the probe.
        if (!pinned || suspectShortCircuit) try
        {
            var handler = new SocketsHttpHandler
            {
                Proxy = new WebProxy("http://127.0.0.1:" + 10809),
                UseProxy = true
            };
            using var http = new HttpClient(handler) { Timeout = TimeSpan.FromMilliseconds(timeoutMs) };
            using var req = new HttpRequestMessage(HttpMethod.Get, "http://" + target + ":" + port + "/");
            var sw2 = Stopwatch.StartNew();
            // Only the headers are awaited, so a reply with any HTTP status counts. A proxy error
            // or HttpClient timeout throws and leaves proxyMs at -1.
            using var resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead);
            proxyMs = sw2.ElapsedMilliseconds;
            usedProxy = true;
        }
        catch { }
        long ms; string mode;
        // A successful proxy time wins over the direct time. Otherwise the direct result, possibly
        // -1, is returned with a label naming how it was taken.
        if (usedProxy && proxyMs >= 0) { ms = proxyMs; mode = "via-proxy"; }
        else if (usedProxy && directMs >= 0) { ms = directMs; mode = suspectShortCircuit ? "via-proxy-fail-direct" : "direct-nopin"; }
        else { ms = directMs; mode = pinned ? "pinned" : "direct"; }
        if (TunSetup.IsUp) HbLog.Add("tun", "ping " + host + " -> " + target + " pin=" + (pinned ? "yes" : "no") + " mode=" + mode + " ms=" + ms);
        return ms;
    }
}
