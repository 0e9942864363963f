/*
 * Models each account-area destination as a nested record deriving from one abstract base, so
 * navigation code can pattern-match on the case and read its payload: an email, a service
 * identifier, or a news item.
 */

namespace TelriRel.Views.Cabinet
{
    internal abstract record CabRoute
    {
        public record Login() : CabRoute;
        public record Register() : CabRoute;
        public record RegisterVerify(string Email) : CabRoute;
        public record ResetStart() : CabRoute;
        public record ResetFinish(string Email) : CabRoute;
        public record Telegram() : CabRoute;
        public record Legacy() : CabRoute;

        public record BindEmailFresh() : CabRoute;
        public record BindVerify(string Email) : CabRoute;

        public record Dashboard() : CabRoute;
        public record Services() : CabRoute;
        public record ServiceDetail(string Usi) : CabRoute;
        public record Plans() : CabRoute;
        public record Balance() : CabRoute;
        public record Payments() : CabRoute;

        public record Notifications() : CabRoute;
        public record Referrals() : CabRoute;
        public record Help() : CabRoute;
        public record News() : CabRoute;
        /// <summary>
        /// Record equality compares Bytes by array reference, so two routes holding identical news
        /// content in separate arrays are not equal.
        /// </summary>
        public record NewsViewer(string NewsId,string Title,byte[] Bytes) : CabRoute;

        public record TopUpRu() : CabRoute;
        public record Promo() : CabRoute;
        public record ActiveServices() : CabRoute;
        public record AutoPay() : CabRoute;
        public record ActivePortBalances() : CabRoute;
        public record Configure() : CabRoute;
        public record ReadyConfiguration() : CabRoute;
        public record TransferKeys() : CabRoute;
        public record VpnDevices() : CabRoute;
        public record PersonalPage() : CabRoute;
        public record PasswordManager() : CabRoute;
        public record ManagementApp() : CabRoute;
        public record Stats() : CabRoute;
        public record Referral() : CabRoute;
    }
}
