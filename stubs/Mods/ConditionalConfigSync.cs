// Stand-in for ConditionalConfigSync: Hoard hard-depends on it (1.0.9 or newer) but calls nothing in it.
using BepInEx;

namespace ConditionalConfigSync
{
    [BepInPlugin("_shudnal.ConditionalConfigSync", "ConditionalConfigSync", "1.0.9")]
    public class ConditionalConfigSync : BaseUnityPlugin { }
}
