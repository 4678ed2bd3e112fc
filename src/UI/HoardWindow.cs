using System;
using Hoard.Net;
using Hoard.Pure;
using UnityEngine;

namespace Hoard.UI
{
    // The entry point to the Hoard window. Any inability to build or open it leaves the
    // player a line of chat and a working game, and closes the link to the server.
    internal static class HoardWindow
    {
        private static WindowView _view;
        /// <summary>
        /// Once set, it is never cleared: every later open gets the unavailable message and closes
        /// the link.
        /// </summary>
        private static bool _buildFailed;
        private static bool _reportedTick;
        private static bool _reportedPatch;

        /// <summary>
        /// While false, Open refuses and closes the link.
        /// </summary>
        internal static bool Enabled;

        internal static bool Shown { get { return _view != null && _view.IsShown; } }

        /// <summary>
        /// Keeps the window matched to the link: it opens while connected and closes silently once
        /// disconnected.
        /// </summary>
        internal static void Tick()
        {
            try
            {
                bool connected = ClientSession.IsOpen;
                bool shown = Shown;
                if (connected && !shown) Open();
                else if (!connected && shown) _view.Close(hideInventory: false);
            }
            // This runs once a frame, so a failure is reported only once. A window that could
            // not be updated is closed, and the link to the server with it.
            catch (Exception ex)
            {
                if (!_reportedTick)
                    Log.Error("ui", "the Hoard window's frame update threw " + Log.Innermost(ex) + " (reported once); closing it");
                _reportedTick = true;
                // The cleanup is in its own try because it may throw as well; a second failure is
                // dropped.
                try
                {
                    if (_view != null) _view.Close(hideInventory: false);
                    if (ClientSession.IsOpen) ClientSession.Close();
                }
                catch { }
            }
        }

        private static void Open()
        {
            InventoryGui inv = InventoryGui.instance;
            Player player = Player.m_localPlayer;
            // Closing the link matters here. Tick opens the window whenever it is connected and
            // not shown, so it would otherwise retry on every frame.
            if (!Enabled || _buildFailed || inv == null || player == null)
            {
                WindowView.Message("$hoard_ui_unavailable");
                Hoard.Net.ClientSession.Close();
                return;
            }
            // Built once, on first open, and reused after that.
            if (_view == null)
            {
                try
                {
                    ElUi.EnsureBound();
                    DepositAll.EnsureBound();
                    _view = WindowView.Build(inv);
                }
                // A window that can't be built stays unbuilt: say so, close the link, and leave
                // the game playable.
                catch (Exception ex)
                {
                    _buildFailed = true;
                    Log.Error("ui", "building the Hoard window failed: " + Log.Innermost(ex)
                        + ". The Hoard can't be opened on this computer; stored items are safe on the server.");
                    WindowView.Message("$hoard_ui_unavailable");
                    Hoard.Net.ClientSession.Close();
                    return;
                }
            }
            _view.Open(player);
        }

        // A line of chat the server asked us to say.
        internal static void OnNotice(string text)
        {
            // Null or empty notices are ignored.
            if (string.IsNullOrEmpty(text)) return;
            try { WindowView.Message(text); }
            catch (Exception ex) { Log.Warn("ui", "showing a notice threw " + Log.Innermost(ex)); }
        }

        // The cache changed: mark the window for a repaint.
        internal static void OnIndexChanged()
        {
            if (_view != null) _view.MarkDirty();
        }

        internal static void OnSettingsChanged()
        {
            if (_view != null) _view.OnSettingsChanged();
        }

        internal static void OnViewChanged()
        {
            if (_view != null) _view.OnViewChanged();
        }

        internal static void OnHistoryChanged()
        {
            if (_view != null) _view.OnHistoryChanged();
        }

        // A ward setting changed on the server.
        internal static void OnWardSettingChanged(string key)
        {
            if (_view != null) _view.OnWardSettingChanged();
        }

        // ---------------------------------------------------------------------------------
        // Vanilla wiring. These are called from the inventory patches and swallow any
        // failure, so a problem in this window can cost the window but not the game.
        // ---------------------------------------------------------------------------------

        internal static void OnInventoryHidden()
        {
            // Whenever the inventory closes, the window closes with it.
            try { if (_view != null) _view.Close(hideInventory: false); }
            catch (Exception ex) { ReportPatch("InventoryGui.Hide", ex); }
        }

        // The prefix on the player grid's item selection. Returning true runs the original.
        // On failure, a move-click on the player grid is swallowed; anything else runs the original.
        internal static bool OnPlayerGridSelected(InventoryGrid grid, ItemDrop.ItemData item, InventoryGrid.Modifier mod)
        {
            // With no window built, vanilla always runs; otherwise the window decides.
            try { return _view == null || _view.PlayerGridSelected(grid, item, mod); }
            catch (Exception ex)
            {
                ReportPatch("InventoryGui.OnSelectedItem", ex);
                InventoryGui inv = InventoryGui.instance;
                bool shiftBounce = mod == InventoryGrid.Modifier.Move && inv != null && grid == inv.m_playerGrid;
                return !shiftBounce;
            }
        }

        internal static void GamepadStep()
        {
            try { if (_view != null) _view.GamepadStep(); }
            catch (Exception ex) { ReportPatch("InventoryGui.Update", ex); }
        }

        private static void ReportPatch(string where, Exception ex)
        {
            // One flag covers every hook, so only the first patch failure of any kind is logged.
            if (_reportedPatch) return;
            _reportedPatch = true;
            Log.Warn("ui", "the Hoard window's " + where + " patch threw " + Log.Innermost(ex) + " (reported once; vanilla ran)");
        }
    }

    // One entry in an open popup list.
    internal sealed class PopupItem
    {
        /// <summary>
        /// These defaults let a bare item be bound and clicked without null checks. Header items
        /// also run OnClick when picked.
        /// </summary>
        public string Label = "";
        public System.Action OnClick = () => { };
        public bool Selected;
        public bool Header; // a section heading, not a choice
        public Color Color = Color.white;
    }
}
