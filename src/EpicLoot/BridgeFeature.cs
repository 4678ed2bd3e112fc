using HarmonyLib;

namespace Hoard.EpicLoot
{
    /// <summary>
    /// The optional EpicLoot bridge, as a feature in its own right: not core,
    /// it binds the bridge's API and internals when patched.
    /// </summary>
    internal sealed class BridgeFeature : Hoard.IFeature
    {
        public string Name => "EpicLoot";
        public bool Core => false;
        public void Init() { }
        public void RegisterPrefabs() { }
        /// <summary>
        /// All EpicLoot binding happens at patch time; the Harmony instance itself goes unused.
        /// </summary>
        public string Patch(Harmony harmony)
        {
            ElBridge.BindApi();
            ElBridge.BindInternals(null);
            return null;
        }
    }
}
