/*
 * Holds an outbound's type, tag, main profile and the profiles it resolves to.
 */
using TelriRel.Models;

namespace TelriRel.Services;

internal class HbResolvedOutbound
{
    public HbResolvedType Type;
    public string Tag = "";
    public Profile Profile = new();
    public List<Profile> ResolvedProfiles = new();
}
