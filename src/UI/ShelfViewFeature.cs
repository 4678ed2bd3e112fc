using HarmonyLib;

namespace Hoard.UI;

// The Rune Cache shelf skin, as a feature of its own.
internal sealed class ShelfViewFeature : IFeature
{
    public string Name => "ShelfView";
    public bool Core => false;

    public void Init() { }

    public void RegisterPrefabs() { }

    /// <summary>
    /// Patches are applied only where a graphics device exists.
    /// </summary>
    public string Patch(Harmony harmony)
    {
        if (UiFeature.IsHeadless)
        {
            Log.Info("ui", "shelf view: headless (no graphics device): no Rune Cache shelf window and no patches for it on this machine");
            // Returning null means no patches were applied.
            return null;
        }
        return ShelfSkin.Install(harmony);
    }
}
