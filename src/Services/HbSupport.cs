/*
 * Text helpers for the support and billing texts that the account server sends.
 */
using System.Net;
using System.Text.RegularExpressions;

namespace TelriRel.Services;

internal static class HbSupport
{
    /// <summary>Removes HTML tags and decodes entities, so "&lt;b&gt;1 May&lt;/b&gt;" gives "1 May".</summary>
    public static string StripHtml(string html) => WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]*>", "")).Trim();
}
