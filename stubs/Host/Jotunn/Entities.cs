// Stand-in for Jotunn's entities: CustomPiece (a configured clone of a game piece), ConsoleCommand
// (a terminal command) and CustomLocalization (translations fed to the game's Localization).
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn.Entities
{
    /// <summary>A new piece cloned from a registered one; PiecePrefab is null when the base is missing.</summary>
    public class CustomPiece
    {
        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public string PieceTable { get; }
        public string Category { get; }

        public CustomPiece(string name, string baseName, PieceConfig pieceConfig)
        {
            PieceTable = pieceConfig.PieceTable;
            Category = pieceConfig.Category;
            GameObject source = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(baseName) : null;
            if (source == null)
            {
                Main.Log.LogError($"Could not create piece {name}: base prefab {baseName} not found");
                return;
            }
            // Cloned under the inactive holder, so the clone stays inert.
            PiecePrefab = Object.Instantiate(source, PrefabManager.Holder.transform, false);
            PiecePrefab.name = name;
            Piece = PiecePrefab.GetComponent<Piece>();
            if (Piece == null) Main.Log.LogError($"Piece {name}: base prefab {baseName} has no Piece component");
            else Apply(pieceConfig);
        }

        // Sets the piece's texts, category, station, cost and enabled state from the config.
        private void Apply(PieceConfig cfg)
        {
            if (cfg.Name != null) Piece.m_name = cfg.Name;
            if (cfg.Description != null) Piece.m_description = cfg.Description;
            if (cfg.Category != null)
            {
                if (Enum.TryParse(cfg.Category, true, out Piece.PieceCategory category)) Piece.m_category = category;
                else Main.Log.LogWarning($"Piece {PiecePrefab.name}: unknown category {cfg.Category}");
            }
            if (cfg.CraftingStation != null)
            {
                GameObject station = cfg.CraftingStation.Length == 0 || ZNetScene.instance == null ? null : ZNetScene.instance.GetPrefab(cfg.CraftingStation);
                Piece.m_craftingStation = station != null ? station.GetComponent<CraftingStation>() : null;
                if (cfg.CraftingStation.Length > 0 && Piece.m_craftingStation == null)
                    Main.Log.LogWarning($"Piece {PiecePrefab.name}: crafting station {cfg.CraftingStation} not found");
            }
            var resources = new List<Piece.Requirement>();
            foreach (RequirementConfig r in cfg.Requirements ?? Array.Empty<RequirementConfig>())
            {
                GameObject item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(r.Item) : null;
                ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
                if (drop == null) { Main.Log.LogWarning($"Piece {PiecePrefab.name}: requirement item {r.Item} not found"); continue; }
                resources.Add(new Piece.Requirement { m_resItem = drop, m_amount = r.Amount, m_amountPerLevel = r.AmountPerLevel, m_recover = r.Recover });
            }
            Piece.m_resources = resources.ToArray();
            Piece.m_enabled = cfg.Enabled;
        }
    }

    /// <summary>A console command; Run gets the words after the command name.</summary>
    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }

        /// <summary>
        /// The stub's Run has an empty body, so a command that does not override it does nothing.
        /// In Jotunn, this overload passes the words on to the abstract Run(string[] args), which
        /// every command must implement.
        /// </summary>
        public virtual void Run(string[] args, Terminal context)
        {
        }

        public virtual List<string> CommandOptionList() => new List<string>();
    }

    /// <summary>Translations by language; English ones go into the game's Localization.</summary>
    public class CustomLocalization
    {
        private readonly Dictionary<string, Dictionary<string, string>> _tables = new Dictionary<string, Dictionary<string, string>>();

        public void AddTranslation(ref string language, Dictionary<string, string> tokenValue)
        {
            if (!_tables.TryGetValue(language, out Dictionary<string, string> table))
                _tables[language] = table = new Dictionary<string, string>();
            foreach (KeyValuePair<string, string> kv in tokenValue)
            {
                table[kv.Key] = kv.Value;
                if (language == "English" && Localization.instance != null) Localization.instance.AddWord(kv.Key, kv.Value);
            }
        }
    }
}
