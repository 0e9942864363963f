namespace TelriRel.Services;

public static class XrayConfigBuilder
{
}
