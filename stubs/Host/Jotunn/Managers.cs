// Stand-in for Jotunn's managers: PrefabManager (prefab lookup and the "vanilla prefabs available"
// moment), PieceManager (custom pieces put into ZNetScene and their piece table), CommandManager
// (console commands into the game's Terminal), LocalizationManager and GUIManager's input block.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();

        /// <summary>Raised once the game's prefabs exist (by RaiseVanillaPrefabsAvailable).</summary>
        public static event Action OnVanillaPrefabsAvailable;

        private static GameObject _holder;

        /// <summary>Inactive parent of cloned prefabs, so clones never wake.</summary>
        internal static GameObject Holder
        {
            get
            {
                if (_holder == null)
                {
                    _holder = new GameObject("JotunnPrefabs");
                    _holder.SetActive(false);
                }
                return _holder;
            }
        }

        /// <summary>A prefab from ZNetScene, else an item prefab from ObjectDB; null if neither has it.</summary>
        public GameObject GetPrefab(string name)
        {
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (go == null && ObjectDB.instance != null) go = ObjectDB.instance.GetItemPrefab(name);
            return go;
        }

        /// <summary>Stand-in only: raises OnVanillaPrefabsAvailable, registers the added pieces,
        /// then raises PieceManager.OnPiecesRegistered. The start calls it once the prefabs exist.</summary>
        public static void RaiseVanillaPrefabsAvailable()
        {
            SafeInvoke(OnVanillaPrefabsAvailable, nameof(OnVanillaPrefabsAvailable));
            PieceManager.Instance.RegisterPieces();
        }

        // Each handler runs on its own: one that throws is logged and the rest still run.
        internal static void SafeInvoke(Action action, string name)
        {
            if (action == null) return;
            foreach (Action a in action.GetInvocationList().Cast<Action>())
            {
                try { a(); }
                catch (Exception ex) { Main.Log.LogError($"Exception in {name} handler {a.Method.DeclaringType?.Name}.{a.Method.Name}: {ex}"); }
            }
        }
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();

        /// <summary>Raised after the custom pieces went into ZNetScene and their piece tables.</summary>
        public static event Action OnPiecesRegistered;

        private readonly List<CustomPiece> _pieces = new List<CustomPiece>();

        /// <summary>Queues a piece for registration; false for an invalid piece or a taken name.</summary>
        public bool AddPiece(CustomPiece customPiece)
        {
            if (customPiece == null || customPiece.PiecePrefab == null || customPiece.Piece == null)
            {
                Main.Log.LogError("AddPiece: the piece has no prefab or no Piece component");
                return false;
            }
            string name = customPiece.PiecePrefab.name;
            if (_pieces.Any(p => p.PiecePrefab != null && p.PiecePrefab.name == name))
            {
                Main.Log.LogWarning($"AddPiece: a piece named {name} was already added");
                return false;
            }
            _pieces.Add(customPiece);
            return true;
        }

        // Puts every added piece into ZNetScene and its piece table (the item named by PieceTable),
        // then raises OnPiecesRegistered.
        internal void RegisterPieces()
        {
            foreach (CustomPiece p in _pieces)
            {
                if (p.PiecePrefab == null) continue;
                if (ZNetScene.instance != null && ZNetScene.instance.GetPrefab(p.PiecePrefab.name) == null)
                    ZNetScene.instance.AddPrefab(p.PiecePrefab);
                GameObject tool = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(p.PieceTable) : null;
                ItemDrop drop = tool != null ? tool.GetComponent<ItemDrop>() : null;
                PieceTable table = drop?.m_itemData?.m_shared?.m_buildPieces;
                if (table == null) { Main.Log.LogError($"Piece {p.PiecePrefab.name}: piece table {p.PieceTable} not found"); continue; }
                if (!table.m_pieces.Contains(p.PiecePrefab)) table.m_pieces.Add(p.PiecePrefab);
            }
            PrefabManager.SafeInvoke(OnPiecesRegistered, nameof(OnPiecesRegistered));
        }
    }

    public class CommandManager
    {
        public static CommandManager Instance { get; } = new CommandManager();

        private readonly List<ConsoleCommand> _commands = new List<ConsoleCommand>();

        /// <summary>Registers a command with the game's Terminal; a second one of the same name is refused.</summary>
        public void AddConsoleCommand(ConsoleCommand cmd)
        {
            if (cmd == null) return;
            if (_commands.Any(c => c.Name == cmd.Name))
            {
                Main.Log.LogWarning($"AddConsoleCommand: a command named {cmd.Name} was already added");
                return;
            }
            _commands.Add(cmd);
            Terminal.AddCommand(cmd.Name, cmd.Help, cmd.Run, cmd.CommandOptionList);
        }
    }

    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();

        private readonly CustomLocalization _localization = new CustomLocalization();

        public CustomLocalization GetLocalization() => _localization;
    }

    public class GUIManager
    {
        /// <summary>Blocks the game's controls while a plug-in's window is open (the stand-in's game has no controls to block).</summary>
        public static void BlockInput(bool state) { }
    }
}
