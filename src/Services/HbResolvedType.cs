/*
 * Classifies a resolved proxy entry as plain, policy group or proxy chain, each pinned to a fixed
 * integer value.
 */
namespace TelriRel.Services;

internal enum HbResolvedType
{
    Normal = 0,
    PolicyGroup = 1,
    ProxyChain = 2,
}
