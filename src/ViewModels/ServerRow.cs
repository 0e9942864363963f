namespace TelriRel.ViewModels;

public class ProfileRow
{
}

public class ServerRow : ProfileRow
{
}
