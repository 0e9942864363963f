/*
 * Sends the account area's API calls and turns each reply into an HbApiResult, or returns canned
 * replies without the network when demo mode is on. Request builds an authorized JSON request on
 * one shared HttpClient, unwraps the server's ok/data/error envelope, and turns any
 * non-cancellation exception into a status-0 "network_error" result. LoadImageBytes fetches raw
 * image bytes and returns null on any problem instead of throwing. JObj, JArr and JStr let callers
 * read Data without null checks.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace TelriRel.Services
{
    /// <summary>
    /// Минимальный HTTP-клиент личного кабинета TelriRel.
    /// Итоги как в Android: статус, тело JSON, сеть (status = 0).
    /// В режиме демо (HB_CAB_DEMO=1): синтетические ответы без сети.
    /// </summary>
    internal record HbApiResult(bool Success, int Status, JsonNode Data, string ErrorCode, string ErrorMessage);

    internal static class HbApiClient
    {
        /// <summary>
        /// Paths are appended after TrimStart('/'), so the trailing slash here is the only
        /// separator: "/dashboard" and "dashboard" build the same address.
        /// </summary>
        private const string Base = "https://vpn-cabinet.example/api/mobile/v1/";
        /// <summary>
        /// One static instance serves every call. When the 30-second timeout fires, HttpClient
        /// throws TaskCanceledException, which is an OperationCanceledException, so Request
        /// rethrows it rather than returning "network_error".
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        /// <summary>
        /// The variable is read on every access, so demo mode can change while the app runs. Only
        /// the exact value "1" enables it.
        /// </summary>
        public static bool Demo => Environment.GetEnvironmentVariable("HB_CAB_DEMO") == "1";

        public static async Task<HbApiResult> Request(
            string method, string path,
            Dictionary<string, object> body = null, string token = null,
            CancellationToken ct = default)
        {
            // Demo matching uses the trimmed path, so a leading slash does not stop a canned reply
            // from being found.
            if (Demo) return DemoResponse(method, path.TrimStart('/'));
            try
            {
                using var req = new HttpRequestMessage(new HttpMethod(method), Base + path.TrimStart('/'));
                req.Headers.Add("Accept", "application/json");
                req.Headers.Add("User-Agent", "TelriRel-Windows/1.0");
                // A null or blank token sends the request with no Authorization header.
                if (!string.IsNullOrWhiteSpace(token))
                    req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                // Without a body, no content or Content-Type is sent. Otherwise the dictionary is
                // serialized as one JSON object.
                if (body != null)
                    req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");

                // A non-success HTTP status does not throw here. Success is decided only by the
                // envelope's "ok" flag, and the HTTP code is just reported in Status.
                using var res = await Http.SendAsync(req, ct);
                string text = await res.Content.ReadAsStringAsync(ct);
                JsonNode n;
                // An empty body is parsed as "{}", and unparseable text becomes an empty object.
                // Both then lack "ok" and produce a failure that keeps the real HTTP status.
                try { n = JsonNode.Parse(string.IsNullOrEmpty(text) ? "{}" : text); }
                catch { n = new JsonObject(); }

                // Сервер шлёт { ok, data, error{code,message} }; data вынимаем в Data.
                if (n is JsonObject env)
                {
                    // GetValue<bool> throws if "ok" is present but not a JSON boolean, for example
                    // the string "true". The outer catch then turns the reply into a status-0
                    // "network_error" result.
                    bool ok = env["ok"]?.GetValue<bool>() == true;
                    if (ok)
                        return new HbApiResult(true, (int)res.StatusCode, env["data"], null, null);
                    // If "error" is missing or is not an object, code stays null and msg takes the
                    // fallback text.
                    var err = env["error"] as JsonObject;
                    // ToString also accepts a numeric code, so 42 becomes "42".
                    string code = err?["code"]?.ToString();
                    if (string.IsNullOrWhiteSpace(code)) code = null;
                    string msg = err?["message"]?.ToString();
                    if (string.IsNullOrWhiteSpace(msg)) msg = T.S("hb_cab_request_failed");
                    return new HbApiResult(false, (int)res.StatusCode, null, code, msg);
                }
                // A top-level array or scalar reply counts as a failure.
                return new HbApiResult(false, (int)res.StatusCode, null, null, T.S("hb_cab_request_failed"));
            }
            catch (OperationCanceledException) { throw; }
            catch
            {
                // Status 0 marks a transport-level failure. The text is Russian when T.Lang is
                // "ru" and English otherwise.
                return new HbApiResult(false, 0, null, "network_error",
                    T.Lang == "ru"
                        ? "Нет соединения с сервером. Проверьте интернет и попробуйте снова."
                        : "No connection to the server. Check the internet and try again.");
            }
        }

        /// Картинка по пути из кабинета (логотип бренда): GET пути относительно базового адреса API.
        /// Байты или null; демо — null.
        public static async Task<byte[]> LoadImageBytes(string path, string token,
            CancellationToken ct = default)
        {
            // Demo mode has no images, so callers must handle null.
            if (Demo) return null;
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, Base + path.TrimStart('/'));
                req.Headers.Add("Accept", "image/*");
                if (!string.IsNullOrWhiteSpace(token))
                    req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                // ResponseHeadersRead lets the status be checked before the body is downloaded.
                using var res = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
                if (!res.IsSuccessStatusCode) return null;
                byte[] b = await res.Content.ReadAsByteArrayAsync(ct);
                // The size is checked only after the whole body is read. An empty body or one over
                // 16 * 1024 * 1024 = 16,777,216 bytes gives null.
                return b.Length >= 1 && b.Length <= 16 * 1024 * 1024 ? b : null;
            }
            catch { return null; }
        }

        // ── Хелперы ответа ──────────────────────────────────────────────────

        public static JsonObject JObj(JsonNode n) => n as JsonObject ?? new JsonObject();
        public static JsonArray JArr(JsonNode n) => n as JsonArray ?? new JsonArray();

        /// <summary>
        /// Returns the text of the first listed key whose value is present and not blank, or "" if
        /// none qualifies. For example, with custom_label "" and name "A", JStr(o, "custom_label",
        /// "name") returns "A".
        /// </summary>
        public static string JStr(JsonObject o, params string[] names)
        {
            foreach (var k in names)
            {
                var v = o[k];
                if (v == null) continue;
                // A string value gives its raw text. An object or array gives its JSON text.
                string s = v.ToString();
                if (!string.IsNullOrWhiteSpace(s)) return s;
            }
            return "";
        }

        /// <summary>
        /// Checks run in order and the first match wins. The exact "services" check must stay
        /// before the "services/" prefix check.
        /// </summary>
        private static HbApiResult DemoResponse(string method, string path)
        {
            // Upper-casing makes the method comparison case-insensitive.
            string m = method.ToUpperInvariant();
            if (m == "POST" && path == "auth/login")
                return new HbApiResult(true, 200, N("{\"token\":\"demo-token\"}"), null, null);
            if (m == "GET" && path == "dashboard")
                return new HbApiResult(true, 200, N(@"{""user"":{""email"":""demo@vpn-cabinet.example""},
 ""balance"":{""balance"":""350"",""forecast"":""120""},
 ""notification_count"":2,
 ""nodes"":[{""ok"":true,""title"":""Франция 🇫🇷"",""tier"":""PRO"",""speed"":""10 Гбит/с"",""latency_ms"":""48""},
          {""ok"":true,""title"":""Германия 🇩🇪"",""tier"":""PRO"",""speed"":""10 Гбит/с"",""latency_ms"":""61""},
          {""ok"":false,""title"":""Нидерланды 🇳🇱"",""tier"":""PRO"",""speed"":""10 Гбит/с""}],
 ""news"":[{""id"":""1"",""title"":""Техработы завершены"",""content"":""Скорость на всех тарифах увеличена."",""created_at"":""2026-10-16T10:00:00Z""},
         {""id"":""2"",""title"":""Новый сервер в Швеции"",""content"":""Встречайте ноду SE-01."",""created_at"":""2026-10-14T12:30:00Z""},
         {""id"":""3"",""title"":""Скидка 20% на год"",""content"":""Промокод в разделе тарифов."",""created_at"":""2026-10-10T09:00:00Z""},
         {""id"":""4"",""title"":""Обновление приложения"",""content"":""Что нового в версии 2.0.9."",""created_at"":""2026-10-08T18:00:00Z""}]}"), null, null);
            if (m == "GET" && path == "services")
                return new HbApiResult(true, 200, N(@"[{""usi"":""101"",""name"":""Мой ключ"",""custom_label"":"""",""icon"":""🟢"",""status_label"":""Активен"",""expire"":""2026-11-17""},
 {""usi"":""102"",""name"":""Второй ключ"",""custom_label"":""Для телефона"",""icon"":""🟢"",""status_label"":""Активен"",""expire"":""2026-12-01""}]"), null, null);
            // Any id after "services/" returns this same record.
            if (m == "GET" && path.StartsWith("services/"))
                return new HbApiResult(true, 200, N(@"{""usi"":""101"",""name"":""Мой ключ"",""custom_label"":"""",""icon"":""🟢"",""status_label"":""Активен"",
 ""expire"":""2026-11-17"",""subscription_url"":""https://vpn-cabinet.example/s/demo-subscription-token""}"), null, null);
            if (m == "GET" && path == "news")
                return new HbApiResult(true, 200, N(@"[{""id"":""1"",""title"":""Техработы завершены"",""content"":""Скорость на всех тарифах увеличена."",""created_at"":""2026-10-16T10:00:00Z""},
 {""id"":""2"",""title"":""Новый сервер в Швеции"",""content"":""Встречайте ноду SE-01."",""created_at"":""2026-10-14T12:30:00Z""}]"), null, null);
            if (m == "GET" && path == "plans")
                return new HbApiResult(true, 200, N(@"[{""service_id"":""1"",""name"":""1 месяц"",""cost"":""149 ₽"",""period"":""30 дней""},
 {""service_id"":""2"",""name"":""6 месяцев"",""cost"":""749 ₽"",""period"":""180 дней""},
 {""service_id"":""3"",""name"":""12 месяцев"",""cost"":""1190 ₽"",""period"":""365 дней""}]"), null, null);
            if (m == "GET" && path == "billing/summary")
                return new HbApiResult(true, 200, N(@"{""balance"":""350"",""forecast"":""120""}"), null, null);
            if (m == "GET" && path == "payments")
                return new HbApiResult(true, 200, N(@"[{""date"":""2026-10-01"",""money"":""149 ₽"",""pay_system_id"":""YooMoney""},
 {""date"":""2026-09-01"",""money"":""149 ₽"",""pay_system_id"":""YooMoney""}]"), null, null);
            if (m == "GET" && path == "notifications")
                return new HbApiResult(true, 200, N(@"[{""id"":11,""subject"":""Оплата прошла"",""body"":""Баланс пополнен на 149 ₽."",""sent_at"":""2026-10-16 10:05""},
 {""id"":10,""subject"":""Скоро списание"",""body"":""Через 3 дня спишется 120 ₽."",""sent_at"":""2026-10-14 09:00""}]"), null, null);
            if (m == "GET" && path == "referrals")
                return new HbApiResult(true, 200, N(@"{""income_percent"":""20%"",""friends_count"":""5"",""bonus"":""300 ₽"",
 ""ref_link"":""https://vpn-cabinet.example/r/DEMO123""}"), null, null);
            if (m == "GET" && path == "help")
                return new HbApiResult(true, 200, N(@"{""support_email"":""support@vpn-cabinet.example"",
 ""support_chat_url"":""https://t.me/example_support"",
 ""support_bot_url"":""https://t.me/example_support_bot""}"), null, null);
            // Any unmatched call, including every POST except login, succeeds with an empty
            // object.
            return new HbApiResult(true, 200, new JsonObject(), null, null);
        }

        /// <summary>
        /// JsonNode.Parse throws on invalid text, so this helper is meant for well-formed literals.
        /// </summary>
        internal static JsonNode N(string json) => JsonNode.Parse(json);
    }
}
