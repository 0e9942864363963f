using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using TelriRel.Services;
using TelriRel.ViewModels;
using TelriRel.Views;

namespace TelriRel;

public partial class MainWindow : HbChromeWindow
{
}
