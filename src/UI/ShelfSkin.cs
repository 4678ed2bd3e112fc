using System;
using System.Collections.Generic;
using System.Reflection;
using Hoard.EpicLoot;
using Hoard.Pieces;
using HarmonyLib;
using UnityEngine;

namespace Hoard.UI
{
    /// The Rune Cache shelf view (opt-in, RuneCacheShelfView): an open Rune Cache is framed
    /// as a rune shelf in the game's own inventory panel.
    //// How it works: a postfix on the container grid's UpdateInventory hands an open Rune
    //// Cache to the shelf view and puts the plain grid back for any other container; a
    //// prefix on InventoryGui.Show puts the plain grid back before the inventory opens
    //// again; a per-frame tick puts it back once the chest panel closes or the inventory
    //// stays hidden, and measures where the player panel rests.
    internal static class ShelfSkin
    {
        //// Where the player panel rests until a rest place has been measured (TrackRest).
        internal const float PlayerRestYFallback = -40f;
        /// <summary>
        /// Seconds the inventory may stay hidden with a shelf up before the plain grid is restored.
        /// </summary>
        private const float HideGrace = 1f;
        /// <summary>
        /// Seconds the inventory must be visible before a rest place is trusted.
        /// </summary>
        private const float ShowSettle = 0.6f;

        private static AccessTools.FieldRef<InventoryGrid, List<InventoryElement>> _elements;

        private static bool _installed;
        private static bool _broken;
        private static ShelfSkinView _view;

        //// measurement + hide timing
        private static InventoryGui _restGui;
        private static Animator _anim;
        private static bool _restSeen;
        private static float _restY = PlayerRestYFallback;
        private static bool _atRest;
        private static float _lastPlayerY;
        private static bool _haveLastPlayerY;
        private static float _visibleSince = -1f;
        private static float _hiddenSince = -1f;

        internal static bool Installed => _installed;
        internal static bool Skinned => _view != null && _view.Skinned;
        internal static float PlayerRestY => _restY;
        internal static bool PlayerRestSeen => _restSeen;
        internal static bool AtRest => _atRest; //// the player panel sits at its rest place, animation done

        internal static string Install(Harmony harmony)
        {
            MethodInfo updateMi, showMi;
            try
            {
                _elements = Bind.FieldRef<InventoryGrid, List<InventoryElement>>("m_elements");
                updateMi = Bind.Method(typeof(InventoryGrid), "UpdateInventory", new[] {typeof(Inventory), typeof(Player), typeof(ItemDrop.ItemData)}, typeof(void));
                showMi = Bind.Method(typeof(InventoryGui), "Show", new[] {typeof(Container), typeof(int)}, typeof(void));
            }
            catch (Exception ex)
            {
                // Null means installed; any string is the reason it is not, and nothing has been
                // patched at this point.
                return "binding failed: " + Log.Innermost(ex) + ". Rune Caches show the plain grid (same cells and rules)";
            }

            //// A half-installed view is worse than none, so every patch already applied is
            //// peeled back on failure.
            var done = new List<(MethodBase original, MethodInfo replacement)>();
            try
            {
                var updatePostfix = AccessTools.Method(typeof(ShelfSkin), nameof(UpdateInventoryPostfix)) ?? throw new MissingMethodException("ShelfSkin.UpdateInventoryPostfix");
                // Runs last among postfixes so the shelf frames cells that other patches have
                // already finished changing.
                harmony.Patch(updateMi, postfix: new HarmonyMethod(updatePostfix, Priority.Last));
                done.Add((updateMi, updatePostfix));

                var showPrefix = AccessTools.Method(typeof(ShelfSkin), nameof(ShowPrefix)) ?? throw new MissingMethodException("ShelfSkin.ShowPrefix");
                harmony.Patch(showMi, prefix: new HarmonyMethod(showPrefix));
                done.Add((showMi, showPrefix));
            }
            catch (Exception ex)
            {
                foreach (var p in done)
                {
                    // Errors are swallowed so every patch in the list still gets its turn to be
                    // removed.
                    try { harmony.Unpatch(p.original, p.replacement); } catch { }
                }

                return "patching failed: " + Log.Innermost(ex) + ". Rune Caches show the plain grid (same cells and rules)";
            }

            // Hooked only after both patches are in, so a failed install leaves no tick or setting
            // handler behind.
            Plugin.Tick += Tick;
            Cfg.ShelfView.SettingChanged += OnSettingChanged;
            _installed = true;
            Log.Info("patch", "shelf view: InventoryGrid.UpdateInventory (postfix, last), InventoryGui.Show (prefix) and a per-frame check; all inert unless a Rune Cache is open; " + (Cfg.ShelfView.Value ? "on" : "off (RuneCacheShelfView)"));
            return null;
        }

        //// The shelf look belongs to an open Rune Cache and nothing else: rules unbound, the
        //// epic-loot API off (or forced off for tests), or a chest without the cache mark or
        //// its 8 wide by at least 6 deep listing keeps the plain grid.
        private static bool Wanted(Inventory inv) => inv != null && RuneCacheFeature.RulesReady && ElBridge.ApiBound && !RuneCacheRules.ForceApiOffForTest
                                                     && RuneCaches.IsRuneCache(inv) && inv.GetWidth() == 8 && inv.GetHeight() >= 6;

        //// The game's pass is done and the cells are final for this open: an open Rune Cache
        //// is framed as a shelf, any other container gets the plain grid back.
        private static void UpdateInventoryPostfix(InventoryGrid __instance, Inventory inventory)
        {
            if (!_installed)
                return;

            var gui = InventoryGui.instance;
            // Only the chest's grid is framed; the player's own grid passes through the same
            // method and is ignored.
            if (gui == null || __instance != gui.ContainerGrid)
                return;

            try
            {
                // A view built for an earlier InventoryGui is dropped and rebuilt, never reused.
                if (_view != null && !_view.Alive(gui))
                    _view = null;

                if (_broken || !Cfg.ShelfView.Value || !Wanted(inventory))
                {
                    if (_view != null && _view.Skinned)
                        _view.Unskin("another container");
                    return;
                }

                if (_view == null)
                    _view = new ShelfSkinView(gui, _elements);

                _view.Frame(__instance, inventory);
            }
            catch (Exception ex)
            {
                Fail(ex);
            }
        }

        //// The inventory is about to be shown anew: put the plain grid back first.
        private static void ShowPrefix()
        {
            if (!_installed || _view == null || !_view.Skinned)
                return;
            try { _view.Unskin("inventory shown"); }
            catch (Exception ex) { Fail(ex); }
        }

        //// Per-frame: learn the player panel's rest place, then, for a live shelf view only,
        //// restore the plain grid once the chest panel closes or the inventory stays hidden
        //// for HideGrace seconds.
        private static void Tick()
        {
            if (!_installed)
                return;

            try
            {
                var gui = InventoryGui.instance;
                if (gui == null)
                {
                    // With no inventory GUI there is nothing to restore, so the view is only
                    // forgotten.
                    _view = null;
                    return;
                }

                TrackRest(gui);

                if (_view == null || !_view.Skinned)
                {
                    _hiddenSince = -1f;
                    return;
                }

                if (!_view.Alive(gui))
                {
                    _view = null;
                    return;
                }

                // Checked before visibility, so a closed chest restores at once without waiting
                // out HideGrace.
                if (!_view.PanelActive)
                {
                    _view.Unskin("chest panel closed");
                    return;
                }

                if (InventoryGui.IsVisible())
                {
                    _hiddenSince = -1f;
                    return;
                }

                // The first hidden frame starts the clock. For example, hidden at t = 10.0 means
                // restored on the first frame at or after t = 11.0.
                if (_hiddenSince < 0f)
                    _hiddenSince = Time.unscaledTime;
                else if (Time.unscaledTime - _hiddenSince >= HideGrace)
                    _view.Unskin("inventory hidden");
            }
            catch (Exception ex)
            {
                Fail(ex);
            }
        }

        //// The player panel's rest place, read only off a settled inventory: visible for a
        //// moment, its place unchanged since the last check, and -- where an active animator
        //// exists -- the animation done.
        private static void TrackRest(InventoryGui gui)
        {
            if (gui != _restGui)
            {
                _restGui = gui;
                _anim = gui.GetComponent<Animator>();
                _haveLastPlayerY = false;
                _visibleSince = -1f;
            }

            // Cleared every frame; it only holds while every check below passes on this frame.
            _atRest = false;
            if (!InventoryGui.IsVisible() || gui.m_player == null)
            {
                _haveLastPlayerY = false;
                _visibleSince = -1f;
                return;
            }

            if (_visibleSince < 0f)
                _visibleSince = Time.unscaledTime;

            var y = gui.m_player.anchoredPosition.y;
            // Exact equality with the previous frame's y, so the panel must hold still across two
            // checks in a row.
            var same = _haveLastPlayerY && y == _lastPlayerY;
            _lastPlayerY = y;
            _haveLastPlayerY = true;
            // For example, shown at t = 5.0 means the earliest rest reading is at t = 5.6.
            if (!same || Time.unscaledTime - _visibleSince < ShowSettle)
                return;

            if (_anim != null && _anim.isActiveAndEnabled)
            {
                if (_anim.IsInTransition(0) || _anim.GetCurrentAnimatorStateInfo(0).normalizedTime < 1f)
                    return;
            }

            _atRest = true;
            // Differences of 0.01 or less count as the same place, so small jitter is not logged
            // or stored.
            if (_restSeen && Mathf.Abs(y - _restY) <= 0.01f)
                return;

            Log.Debug("ui", $"shelf view: the Player panel rests at y {y:0.##} ({(_restSeen ? "was" : "assumed")} {_restY:0.##})");
            _restY = y;
            _restSeen = true;
        }

        //// Switching the view back on clears an earlier error switch-off; switching it off
        //// always restores the plain grid at once.
        private static void OnSettingChanged(object sender, EventArgs e)
        {
            try
            {
                if (Cfg.ShelfView.Value)
                {
                    // Switching on without an earlier error does nothing here; the shelf comes
                    // back on the next grid update.
                    if (!_broken)
                        return;

                    _broken = false;
                    Log.Info("ui", "shelf view: switched on again; retrying after the earlier error");
                }
                else
                {
                    _view?.Unskin("RuneCacheShelfView off");
                }
            }
            catch (Exception ex)
            {
                Fail(ex);
            }
        }

        private static void Fail(Exception ex)
        {
            // Only the first error is logged and switches the view off; later ones only retry the
            // restore.
            if (!_broken)
            {
                _broken = true;
                Log.Warn("ui", "the Rune Cache shelf view threw " + Log.Innermost(ex) + "; Rune Caches show the plain grid (same cells and rules). Switch '9 Client' RuneCacheShelfView off and on to retry");
            }

            try { _view?.Unskin("error"); }
            catch (Exception ex2) { Log.Warn("ui", "putting the plain Rune Cache grid back threw " + Log.Innermost(ex2) + "; everything else was restored"); }
        }
    }
}
