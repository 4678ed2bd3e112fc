namespace Hoard.UI;

/// <summary>
/// The harmony surface of the window: every method here is an INERT NO-OP unless the Hoard window is
/// open, so the closed game pays a single false branch per call.
/// </summary>
internal static class UiPatches
{
    // ---- the inventory GUI's lifecycle: the window opens and closes with the vanilla screens ----

    /// <summary>The inventory closed: hang up the window. Cheap while the window is closed.</summary>
    internal static void HidePostfix()
    {
        if (!HoardWindow.Shown) return;
        HoardWindow.OnInventoryHidden();
    }

    // ---- patch-only Ctrl-click deposit and gamepad shortcuts ----

    /// <summary>The deposit rides the game's own click on the player's grid. When the window is SHUT
    /// the click is the game's own.</summary>
    internal static bool OnSelectedItemPrefix(InventoryGrid grid, ItemDrop.ItemData item, InventoryGrid.Modifier mod, bool __runOriginal)
    {
        // False means an earlier prefix already chose to skip the original; returning false keeps
        // that choice.
        if (!__runOriginal) return false;               // another mod has the click: not ours to say
        // Returning true lets the original click handler run unchanged.
        if (!HoardWindow.Shown) return true;            // closed: the game, exactly
        // The returned value decides whether the game's own click handling still runs after ours.
        return HoardWindow.OnPlayerGridSelected(grid, item, mod);
    }

    /// <summary>The gamepad shortcuts: one step per inventory update while the window is open.</summary>
    internal static void UpdatePrefix()
    {
        // A prefix with no return value, so the game's update always runs, open or not.
        if (!HoardWindow.Shown) return;                 // closed: leave the game's own to do its job
        HoardWindow.GamepadStep();
    }
}
