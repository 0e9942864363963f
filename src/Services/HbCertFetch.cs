/*
 * Connects to a server over TLS 1.2 or 1.3 and returns the SHA-256 of the certificate it presents
 * as lowercase hex, or null on an empty host, a timeout or any failure.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using TelriRel.Models;

namespace TelriRel.Services;

/// <summary>Получение SHA256-отпечатка TLS-сертификата сервера.
/// Берём SHA256 сертификата, присланного сервером в TLS-рукопожатии к host:port.</summary>
internal static class HbCertFetch
{
    private const int TimeoutMs = 5000;

    /// <summary>SNI для проверки: null, если он пуст или является IP-адресом.</summary>
    public static string? ServerNameOf(Profile p)
    {
        var sni = (p.Sni ?? "").Trim();
        if (sni.Length == 0) return null;
        // An IP address is not sent as a server name, so FetchTlsSha256Async falls back to the
        // host.
        return IPAddress.TryParse(sni, out _) ? null : sni;
    }

    /// <summary>SHA256 сертификата сервера из TLS-рукопожатия.</summary>
    public static async Task<string?> FetchTlsSha256Async(string host, int port, string? serverName)
    {
        host = host.Trim();
        if (host.Length == 0) return null;
        // Zero or negative ports default to 443.
        if (port <= 0) port = 443;
        try
        {
            // One 5 second token covers both the TCP connect and the handshake.
            using var cts = new CancellationTokenSource(TimeoutMs);
            using var tcp = new TcpClient();
            await tcp.ConnectAsync(host, port, cts.Token);
            using var ssl = new SslStream(tcp.GetStream(), leaveInnerStreamOpen: false,
                userCertificateValidationCallback: (_, _, _, _) => true);
            await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = serverName ?? host,
                EnabledSslProtocols = System.Security.Authentication.SslProtocols.Tls12
                                    | System.Security.Authentication.SslProtocols.Tls13
            }, cts.Token);
            var cert = ssl.RemoteCertificate;
            if (cert == null) return null;
            // The hash covers the whole DER-encoded certificate, not only its public key.
            var hash = SHA256.HashData(cert.GetRawCertData());
            // hex строчными буквами
            var sb = new System.Text.StringBuilder(hash.Length * 2);
            // The 32 hash bytes give 64 hex characters.
            foreach (var b in hash) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }
        catch { return null; }
    }
}
