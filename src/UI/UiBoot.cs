using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Hoard.Net;
using UnityEngine;

namespace Hoard.UI;

/// <summary>
/// The whole window, wired on top of the well's index. Off by default: the key opens it, the shortcuts
/// work only while it's up, and with it shut the game is exactly what it was.
/// </summary>
internal sealed class UiFeature : IFeature
{
    public string Name => "UI";
    public bool Core => false;
    public void Init() { }       // nothing fails here (the graphics device is checked at Patch time)
    public void RegisterPrefabs() { }

    /// <summary>Headless: no graphics device means no UI, and creating one would be a fault. With a device
    /// (a normal client and a dedicated server's GUI) there is a UI.</summary>
    internal static bool IsHeadless => SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null;

    public string Patch(Harmony harmony)
    {
        // Checked before any patch, so a machine without a graphics device gets no hooks at all.
        if (IsHeadless)
        {
            Log.Info("ui", "headless (no graphics device): no Hoard window and no inventory UI patches on this machine");
            return null;
        }
        return UiBoot.Install(harmony);
    }
}

internal static class UiBoot
{
    internal static string Install(Harmony harmony)
    {
        // The notices and the index's life ride on the client core's events; wire them here (and only
        // here, so a server that never loads this class wires nothing).
        ClientSession.Notice += HoardWindow.OnNotice;
        Plugin.Tick += HoardWindow.Tick;

        // Null means bound; anything else is the reason, and the window stays off.
        var bound = GuiBinds.Bind();
        if (bound != null)
            return "binding InventoryGui failed: " + bound + ". The Hoard window is off (messages still show)";

        var patched = new List<string>();
        // The Hide postfix is required: without it the window would outlive the inventory. Its
        // failure turns the whole window off, unlike the two optional hooks below.
        try
        {
            harmony.Patch(GuiBinds.HideMi, postfix: new HarmonyMethod(AccessTools.Method(typeof(UiPatches), nameof(UiPatches.HidePostfix))));
            patched.Add("InventoryGui.Hide (postfix)");
        }
        catch (Exception e)
        {
            return "patching InventoryGui.Hide threw " + Log.Innermost(e) + ". The Hoard window is off";
        }

        // Two gated inventory hooks, each one patch: the Ctrl-click deposit (only the matching click
        // while the window is open), and the controller shortcuts (only while it's open).
        if (GuiBinds.OnSelectedItemMi != null)
            TryPatch(harmony, GuiBinds.OnSelectedItemMi, nameof(UiPatches.OnSelectedItemPrefix), "InventoryGui.OnSelectedItem (prefix, Ctrl-click deposit)", patched);
        // A null target was not found by the bind; that hook is skipped and the rest still
        // install.
        if (GuiBinds.UpdateMi != null)
            TryPatch(harmony, GuiBinds.UpdateMi, nameof(UiPatches.UpdatePrefix), "InventoryGui.Update (prefix, gamepad)", patched);

        // These handlers are wired only after the required patch succeeded, so an early return
        // above leaves none of them attached.
        ClientSession.IndexChanged += HoardWindow.OnIndexChanged;
        ClientSession.TierChanged += HoardWindow.OnIndexChanged;         // the sort list follows the world's tier
        Cfg.UiSettingsChanged += HoardWindow.OnSettingsChanged;        // a layout-affecting change: re-layout NOW
        ClientSession.ViewChanged += HoardWindow.OnViewChanged;
        ClientSession.HistoryChanged += HoardWindow.OnHistoryChanged;
        Cfg.WardSettingChanged += HoardWindow.OnWardSettingChanged;

        // Set last, only on the path where every required step succeeded.
        HoardWindow.Enabled = true;
        Log.Info("patch", "ui: " + string.Join(", ", patched) + "; each is inert unless the Hoard window is open");
        return null;
    }

    /// <summary>
    /// An optional hook: a failure is logged and leaves it out of the "patched" list, and
    /// installation carries on.
    /// </summary>
    static void TryPatch(Harmony harmony, MethodInfo target, string prefix, string label, List<string> patched)
    {
        try
        {
            harmony.Patch(target, prefix: new HarmonyMethod(AccessTools.Method(typeof(UiPatches), prefix)));
            patched.Add(label);
        }
        catch (Exception e) { Log.Warn("patch", label + " failed: " + Log.Innermost(e) + "; only that is off"); }
    }
}
