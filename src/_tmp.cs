namespace TelriRel.Core { internal static class _P {} }
namespace TelriRel.Views.Pages { internal static class _P {} }
namespace TelriRel.ViewModels.Cabinet { internal static class _P {} }
