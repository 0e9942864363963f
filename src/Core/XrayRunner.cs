namespace TelriRel.Services;

public class XrayRunner
{
}
