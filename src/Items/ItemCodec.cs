using System;
using System.Collections.Generic;
using HarmonyLib;

namespace Hoard.Items
{
    /// <summary>
    /// Turns an ItemData into the game's own on-disk bytes and back, using the
    /// game's own <c>Inventory.Save</c>/<c>Load</c>: the same round trip a
    /// character save does with the same item.  The server is handed these
    /// bytes and never asks what they mean.
    /// </summary>
    internal static class ItemCodec
    {
        private static HarmonyLib.AccessTools.FieldRef<Inventory, List<ItemDrop.ItemData>> _list;
        private static string _bindError;

        /// <summary>Once, off the hot path.</summary>
        public static void BindOnce()
        {
            // One attempt per process: once a bind has failed, it is not retried.
            if (_list != null || _bindError != null) return;
            try
            {
                _list = Bind.FieldRef<Inventory, List<ItemDrop.ItemData>>("m_inventory");
                Log.Info("bind", "ok Inventory.m_inventory (item bytes)");
            }
            catch (Exception e)
            {
                _bindError = Log.Innermost(e);
                Log.Error("bind", $"failed Inventory.m_inventory: {_bindError}. Nothing can be deposited in the Hoard.");
            }
        }

        public static bool Ready => _list != null;

        /// <summary>
        /// The game's own bytes for the item: <c>Inventory.Save</c> over a
        /// one-slot scratch inventory holding an unequipped clone, so the live
        /// item's state is left untouched.
        /// </summary>
        public static byte[] ToBlob(ItemDrop.ItemData item)
        {
            if (item == null) throw new ArgumentNullException(nameof(item));
            if (item.m_dropPrefab == null)
                throw new InvalidOperationException($"item {item.m_shared?.m_name} has no prefab and can't be saved");
            BindOnce();
            // Without the bound list the clone can't be put in the scratch inventory.
            if (_list == null)
                throw new InvalidOperationException("Inventory.m_inventory is not bound: " + _bindError);

            // The clone is saved, so the live item stays equipped if it was.
            var clone = item.Clone();
            clone.m_equipped = false;
            // One slot, so the saved inventory holds exactly the one item.
            var scratch = new Inventory("hoard_blob", null, 1, 1);
            _list(scratch).Add(clone);
            var pkg = new ZPackage();
            scratch.Save(pkg);
            return pkg.GetArray();
        }

        /// <summary>
        /// The same bytes, read into a throwaway Inventory through the game's
        /// own Load and handed back as its one item.  Null for an empty blob,
        /// and for a blob that did not read as exactly one item.
        /// </summary>
        public static ItemDrop.ItemData FromBlob(byte[] blob)
        {
            if (blob == null || blob.Length == 0) return null;
            // A blob that reads as zero items or several returns null.
            var scratch = new Inventory("hoard_scratch", null, 256, 1);
            scratch.Load(new ZPackage(blob));
            var all = scratch.GetAllItems();
            if (all.Count != 1) return null;
            var item = all[0];
            // Worn state never comes back from the bytes, matching ToBlob's unequipped save.
            item.m_equipped = false;   // a decoded item is never worn
            return item;
        }
    }
}
