namespace TelriRel.ViewModels;

public class MainViewModel
{
}
