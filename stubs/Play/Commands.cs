// The start: plays the game's part. Commands turns one typed line into what the player or the game
// does (give, build, use, click, type, console, save, logout...) and lets frames run so the plug-in
// can answer; every result comes from the plug-in and the stand-ins, this only prints it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using EpicLoot;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Hoard.Play
{
    /// <summary>The command interpreter over a running <see cref="Boot"/>.</summary>
    public sealed class Commands
    {
        /// <summary>How far the player reaches to look at or use a piece (metres).</summary>
        public const float Reach = 5f;
        /// <summary>How far from the player the hammer places or removes a piece (metres).</summary>
        public const float BuildReach = 10f;

        public const string Help =
@"Commands (one a line; '#' starts a comment, also after a space):
  give <item> [count] [quality] [magic=<0-4>] [effects=Type:val,...] [set=<id>] [unidentified]
  inv                              the inventory with grid positions
  build <piece> <x> <z>            place a Hammer piece (workbench needed in range; costs resources)
  remove <x> <z> | remove <id>     deconstruct the piece there (or by ZDO id user:id)
  ward <x> <z> [owner=<name>] [permit=a,b] [radius=<m>] [on|off]   put up or change a ward
  move <x> <z>                     walk there
  hover [<x> <z>] / use [<x> <z>]  look at (hover text, visible parts) / press E on the piece nearest the player (or that point)
  hit <x> <z> <damage>             a blunt hit on the piece there (the game's damage path); health before and after
  ui [<name>]                      the visible windows: names, texts, buttons, fields
  click <name or text>             click a button or clickable    press <name or text>  pointer down (drop)
  point <name or text>             move the pointer onto it (tooltips)
  type <field> <text>              type into an input field and leave it
  drag <x> <y> / ctrl <x> <y>      click / Ctrl-click a cell of the player's inventory grid
  equip <x> <y>                    wear the item in that cell of the player's inventory, or take it off
  dragrow <row name or text> <x> <y>   drag a list row and drop it on a cell of the player's inventory grid
  cdrag <x> <y> / cctrl <x> <y>    the same on the open container's grid     chest  its items with grid positions
  fav <x> <y>                      favourite a slot of the player's inventory (QuickStackStore)
  sort | reclaim                   press QuickStackStore's Sort / Recycle_N_Reclaim's Reclaim all on the open container
  input <button|key>               press a button (Inventory, Use...) or key (Escape)
  pad <button>                     press a gamepad button (JoyButtonA, JoyTabLeft...)
  console <line> | hoard ...       run a console line as typed in the F5 console
  complete <line>                  the console's tab completions for a typed line (e.g. complete hoard re; a trailing space lists every option)
  key <globalkey>                  set a world key (e.g. defeated_eikthyr)
  craft <item> [<x> <y>]           press Craft on the item's recipe (or upgrade the item in that cell)
  sacrifice <item> [count] [<x> <z>]   EpicLoot's sacrifice at the enchanting table: a stack carried, or in the container there
  drawer <x> <z> [<item> <count>]  put up (or fill) an item drawer holding count of one item; without item: what it holds
  save | logout | login            save character and world / leave the world / come back
  frames <n> | wait <seconds>      let the game run
  quit | kill                      shut down with save and exit / exit at once (a crash)";

        readonly Boot _b;

        public Commands(Boot boot) { _b = boot; }

        static Player P => Player.m_localPlayer;

        /// <summary>Runs one line; false when the program should end.</summary>
        public bool Run(string line)
        {
            line = (line ?? "").TrimStart();
            int hash = line.IndexOf(" #", StringComparison.Ordinal);
            if (hash >= 0) line = line.Substring(0, hash);   // a trailing comment
            string typed = line;   // as typed, with the space a player leaves before Tab
            line = line.TrimEnd();
            if (line.Length == 0 || line.StartsWith("#")) return true;
            string[] w = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            string verb = w[0].ToLowerInvariant();
            string rest = line.Substring(w[0].Length).Trim();
            try
            {
                switch (verb)
                {
                    case "help": System.Console.WriteLine(Help); break;
                    case "give": Give(w); break;
                    case "inv": Inv(); break;
                    case "build": Build(w); break;
                    case "remove": Remove(w); break;
                    case "ward": Ward(w); break;
                    case "move": NeedPlayer(); P.transform.position = new Vector3(F(w, 1), 0f, F(w, 2)); Say("at (" + w[1] + ", " + w[2] + ")"); Settle(2); break;
                    case "hover": Hover(w); break;
                    case "use": Use(w); break;
                    case "hit": Hit(w); break;
                    case "ui": UiTree.Print(_b.Canvas, rest); break;
                    case "click": Click(rest, down: false); break;
                    case "press": Click(rest, down: true); break;
                    case "point": Point(rest); break;
                    case "type": TypeInto(w, rest); break;
                    case "drag": Cell(w, InventoryGrid.Modifier.Select); break;
                    case "ctrl": Cell(w, InventoryGrid.Modifier.Move); break;
                    case "equip": Equip(w); break;
                    case "dragrow": DragRow(w); break;
                    case "cdrag": Cell(w, InventoryGrid.Modifier.Select, chest: true); break;
                    case "cctrl": Cell(w, InventoryGrid.Modifier.Move, chest: true); break;
                    case "chest": Chest(); break;
                    case "fav": Fav(w); break;
                    case "sort": OnChest("sorted", c => QuickStackStore.SortModule.Sort(c.GetInventory())); break;
                    case "reclaim": OnChest("reclaim all on", c => Recycle_N_Reclaim.GamePatches.Recycling.Reclaimer.RecycleInventoryForAllRecipes(c.GetInventory(), L(c.m_name), P)); break;
                    case "input": Input(rest, pad: false); break;
                    case "pad": Input(rest, pad: true); break;
                    case "console": RunConsole(rest); break;
                    case "hoard": RunConsole(line); break;
                    case "complete": Say("completions: " + string.Join(" ", (Console.instance ?? throw new PlayError("no console")).TabOptions(typed.Substring(w[0].Length).TrimStart()))); break;
                    case "craft": Craft(w); break;
                    case "sacrifice": Sacrifice(w); break;
                    case "drawer": Drawer(w); break;
                    case "key": World().SetGlobalKey(rest); Say("world key " + rest + " set"); Settle(3); break;
                    case "save": Save(); break;
                    case "logout": _b.LeaveWorld(true); Say("left the world"); break;
                    case "login": _b.EnterWorld(); Say("back in world '" + ZNet.instance.GetWorldName() + "'"); break;
                    case "frames": _b.Frames(Math.Max(1, (int)F(w, 1))); break;
                    case "wait": _b.Seconds(F(w, 1)); break;
                    case "quit": _b.LeaveWorld(true); Say("bye"); return false;
                    case "kill": Say("killed (no shutdown)"); System.Console.Out.Flush(); Environment.Exit(0); break;
                    default: Say("unknown command '" + verb + "' (help lists them)"); break;
                }
            }
            catch (PlayError e) { Say(e.Message); }
            catch (Exception e) { Say("command failed: " + e); }
            return true;
        }

        // ---- items ----

        void Give(string[] w)
        {
            NeedPlayer();
            if (w.Length < 2) throw new PlayError("give <item> [count] [quality] [magic=<0-4>] [effects=Type:val,...] [set=<id>] [unidentified]");
            GameObject prefab = ObjectDB.instance.GetItemPrefab(w[1])
                ?? ObjectDB.instance.m_items.FirstOrDefault(i => string.Equals(i.name, w[1], StringComparison.OrdinalIgnoreCase))
                ?? throw new PlayError("no item '" + w[1] + "'");
            var pos = w.Skip(2).Where(a => !a.Contains('=') && a != "unidentified").ToList();
            int count = pos.Count > 0 ? int.Parse(pos[0]) : 1, quality = pos.Count > 1 ? int.Parse(pos[1]) : 1;
            int rarity = int.Parse(Opt(w, "magic") ?? "-1");
            string[] effects = (Opt(w, "effects") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries);
            bool unidentified = w.Contains("unidentified");
            Inventory inv = P.GetInventory();
            int given = 0;
            while (given < count)
            {
                // A new stack of the prefab, as one dropped and picked up: at most a full stack at a time.
                ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
                item.m_dropPrefab = prefab;
                item.m_stack = Math.Min(count - given, item.m_shared.m_maxStackSize);
                item.m_quality = quality;
                item.m_durability = item.GetMaxDurability(quality);
                item.m_crafterID = P.GetPlayerID();
                item.m_crafterName = P.GetPlayerName();
                if (rarity >= 0) LootRoller.MakeMagic(item, rarity, !unidentified, effects);
                if (rarity >= 0 && Opt(w, "set") is string set) LootRoller.SetSetId(item, set);
                int n = item.m_stack;
                if (!inv.AddItem(item)) { Say("the inventory is full"); break; }
                given += n;
            }
            Say("gave " + given + " " + prefab.name);
            Settle(2);
        }

        void Craft(string[] w)
        {
            NeedPlayer();
            if (w.Length < 2) throw new PlayError("craft <item> [<x> <y>]");
            InventoryGui gui = InventoryGui.instance ?? throw new PlayError("no inventory screen here (headless)");
            Recipe recipe = ObjectDB.instance.m_recipes.FirstOrDefault(r => r.m_item != null && string.Equals(r.m_item.gameObject.name, w[1], StringComparison.OrdinalIgnoreCase))
                ?? throw new PlayError("no recipe makes '" + w[1] + "'");
            ItemDrop.ItemData upgrade = null;
            if (w.Length >= 4) upgrade = P.GetInventory().GetItemAt((int)F(w, 2), (int)F(w, 3)) ?? throw new PlayError("no item in that cell");
            int before = P.GetInventory().NrOfItems();
            gui.Craft(P, recipe, upgrade);
            Say((upgrade != null ? "upgrade " : "craft ") + recipe.m_item.gameObject.name + " pressed; " + P.GetInventory().NrOfItems() + " stacks (was " + before + ")");
            Settle(3);
        }

        /// <summary>EpicLoot's sacrifice of the first stack of the item carried, or lying in the container at (x, z).</summary>
        void Sacrifice(string[] w)
        {
            NeedPlayer();
            if (w.Length < 2 || w.Length == 4) throw new PlayError("sacrifice <item> [count] [<x> <z>]");
            Inventory inv = w.Length < 5 ? P.GetInventory()
                : (PieceAt(new Vector3(F(w, 3), 0f, F(w, 4)), 1.5f)?.GetComponent<Container>() ?? throw new PlayError("no container there")).GetInventory();
            ItemDrop.ItemData item = inv.GetAllItems().FirstOrDefault(i => string.Equals(i.m_dropPrefab?.name, w[1], StringComparison.OrdinalIgnoreCase))
                ?? throw new PlayError("no " + w[1] + " there");
            int n = EnchantingTable.Sacrifice(P, item, w.Length >= 3 ? (int)F(w, 2) : 1);
            Say(n > 0 ? "sacrificed " + n + " " + item.m_dropPrefab.name : "nothing sacrificed");
            Settle(3);
        }

        /// <summary>An item drawer (the item-drawer mod's piece) at (x, z): put up or filled when an item is given.</summary>
        void Drawer(string[] w)
        {
            if (w.Length != 3 && w.Length != 5) throw new PlayError("drawer <x> <z> [<item> <count>]");
            var at = new Vector3(F(w, 1), 0f, F(w, 2));
            ZNetView v = AzuCraftyBoxes.APIs.ItemDrawers_API.AllDrawers.Select(d => d.m_nview).FirstOrDefault(d => Utils.DistanceXZ(d.transform.position, at) < 1f);
            if (w.Length == 5)
            {
                GameObject item = ObjectDB.instance.GetItemPrefab(w[3]) ?? throw new PlayError("no item '" + w[3] + "'");
                v ??= ZNetScene.instance.Create(ZNetScene.instance.GetPrefab(AzuCraftyBoxes.APIs.ItemDrawers_API.Piece), at, Quaternion.identity).GetComponent<ZNetView>();
                v.GetZDO().Set("Prefab", item.name);
                v.GetZDO().Set("Amount", (int)F(w, 4));
            }
            if (v == null) throw new PlayError("no item drawer there");
            Say("item drawer at (" + w[1] + ", " + w[2] + ") id " + Id(v.gameObject) + ": " + v.GetZDO().GetInt("Amount") + " " + v.GetZDO().GetString("Prefab"));
            Settle(3);
        }

        void Inv()
        {
            NeedPlayer();
            Inventory inv = P.GetInventory();
            Say("inventory " + inv.GetWidth() + "x" + inv.GetHeight() + ", " + inv.NrOfItems() + " stacks");
            foreach (ItemDrop.ItemData i in inv.GetAllItemsInGridOrder()) System.Console.WriteLine("  " + Describe(i));
        }

        /// <summary>"(x,y) Name x3 q2 dur 100/200 [equipped] [Rare: AddFireDamage 12] {custom data keys}".</summary>
        public static string Describe(ItemDrop.ItemData i)
        {
            string s = "(" + i.m_gridPos.x + "," + i.m_gridPos.y + ") " + L(i.m_shared.m_name) + " [" + (i.m_dropPrefab != null ? i.m_dropPrefab.name : "?") + "]";
            if (i.m_stack != 1 || i.m_shared.m_maxStackSize > 1) s += " x" + i.m_stack;
            if (i.m_shared.m_maxQuality > 1 || i.m_quality > 1) s += " q" + i.m_quality;
            if (i.m_shared.m_useDurability) s += " dur " + Mathf.RoundToInt(i.m_durability) + "/" + Mathf.RoundToInt(i.GetMaxDurability(i.m_quality));
            if (i.m_equipped) s += " equipped";
            MagicItem m = i.GetMagicItem();
            if (m != null)
                s += " [" + m.Rarity + (m.IsUnidentified ? " unidentified" : "") + (m.Effects.Count > 0 ? ": " : "")
                     + string.Join(", ", m.Effects.Select(e => e.EffectType + " " + e.EffectValue.ToString(CultureInfo.InvariantCulture))) + "]";
            var keys = i.m_customData.Keys.Where(k => k != MagicItemComponent.Key).ToList();
            if (keys.Count > 0) s += " {" + string.Join(", ", keys) + "}";
            return s;
        }

        // ---- pieces ----

        void Build(string[] w)
        {
            NeedPlayer();
            if (w.Length < 4) throw new PlayError("build <piece> <x> <z>");
            // The Hammer's piece table: the player must carry a Hammer to build.
            ItemDrop.ItemData hammer = P.GetInventory().GetAllItems().FirstOrDefault(i => i.m_shared.m_buildPieces != null);
            if (hammer == null) throw new PlayError("no build tool in the inventory (give Hammer)");
            Piece piece = hammer.m_shared.m_buildPieces.m_pieces.Select(g => g.GetComponent<Piece>())
                .FirstOrDefault(p => p != null && (string.Equals(p.name, w[1], StringComparison.OrdinalIgnoreCase)
                                                   || string.Equals(L(p.m_name), w[1], StringComparison.OrdinalIgnoreCase)))
                ?? throw new PlayError("the Hammer has no piece '" + w[1] + "' (it has: "
                    + string.Join(", ", hammer.m_shared.m_buildPieces.m_pieces.Select(g => g.name)) + ")");
            var at = new Vector3(F(w, 2), 0f, F(w, 3));
            InReach(at, BuildReach);
            GameObject go = P.PlacePiece(piece, at, Quaternion.identity);
            if (go != null) Say("built " + piece.name + " at (" + w[2] + ", " + w[3] + ") id " + Id(go));
            Settle(3);
        }

        void Remove(string[] w)
        {
            NeedPlayer();
            Piece piece = w.Length == 2 ? PieceById(w[1]) : PieceAt(new Vector3(F(w, 1), 0f, F(w, 2)), 1.5f);
            if (piece == null) throw new PlayError("no piece there");
            InReach(piece.transform.position, BuildReach);
            string name = Utils.GetPrefabName(piece.gameObject);
            if (P.RemovePiece(piece)) Say("removing " + name);
            Settle(3);
        }

        void Ward(string[] w)
        {
            NeedPlayer();
            if (w.Length < 3) throw new PlayError("ward <x> <z> [owner=<name>] [permit=a,b] [on|off]");
            var pos = new Vector3(F(w, 1), 0f, F(w, 2));
            PrivateArea ward = PrivateArea.m_allAreas.Where(a => a != null && Utils.DistanceXZ(a.transform.position, pos) < 1f).FirstOrDefault();
            string owner = Opt(w, "owner");
            if (ward == null)
            {
                // Put up by its owner (another player when owner= names one), switched on, as building one does.
                GameObject go = ZNetScene.instance.Create(ZNetScene.instance.GetPrefab("guard_stone"), pos, Quaternion.identity);
                ward = go.GetComponent<PrivateArea>();
                owner ??= P.GetPlayerName();
                ward.SetEnabled(true);
                Say("ward put up at (" + w[1] + ", " + w[2] + ") id " + Id(go));
            }
            if (owner != null)
            {
                long id = PlayerId(owner);
                ward.GetComponent<Piece>()?.SetCreator(id);
                ward.Setup(id, owner);
            }
            foreach (string name in (Opt(w, "permit") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
                ward.AddPermitted(PlayerId(name), name);
            if (Opt(w, "radius") is string r) ward.SetRadius(float.Parse(r, CultureInfo.InvariantCulture));
            if (w.Contains("on")) ward.SetEnabled(true);
            if (w.Contains("off")) ward.SetEnabled(false);
            Say("ward owner " + ward.GetCreatorName() + ", " + (ward.IsEnabled() ? "on" : "off") + ", permitted: "
                + string.Join(", ", ward.GetPermittedPlayers().Select(p => p.Value)));
            Settle(3);
        }

        void Hover(string[] w)
        {
            Piece piece = Target(w);
            Hoverable h = piece.GetComponentsInChildren<Hoverable>().FirstOrDefault();
            if (h == null) throw new PlayError(piece.name + " shows no hover text");
            foreach (string l in UiTree.Plain(L(h.GetHoverText())).Split(" | ")) System.Console.WriteLine("[hover] " + l);
            var parts = piece.GetComponentsInChildren<MeshRenderer>().Where(r => r.enabled).Select(r => Part(r, piece.transform)).ToList();
            Say("visible: " + (parts.Count > 0 ? string.Join(", ", parts) : "no model"));
        }

        /// <summary>A shown mesh: its path under the piece and the mesh's name.</summary>
        static string Part(MeshRenderer r, Transform root)
        {
            string path = r.name;
            for (Transform t = r.transform.parent; t != null && t != root; t = t.parent) path = t.name + "/" + path;
            Mesh mesh = r.GetComponent<MeshFilter>()?.sharedMesh;
            return mesh != null ? path + " (" + mesh.name + ")" : path;
        }

        /// <summary>Hits the piece through WearNTear.Damage, as a club would; the health is the ZDO's "health".</summary>
        void Hit(string[] w)
        {
            if (w.Length < 4) throw new PlayError("hit <x> <z> <damage>");
            Piece piece = Target(w);
            WearNTear wnt = piece.GetComponent<WearNTear>() ?? throw new PlayError(piece.name + " takes no damage");
            ZDO zdo = piece.GetComponent<ZNetView>().GetZDO();
            float before = zdo.GetFloat(ZDOVars.s_health, wnt.m_health);
            string name = Utils.GetPrefabName(piece.gameObject);
            var hit = new HitData { m_point = piece.transform.position };
            hit.m_damage.m_blunt = F(w, 3);
            wnt.Damage(hit);
            Settle(3);
            Say(name + " hit for " + w[3] + ": health " + before.ToString("0.#", CultureInfo.InvariantCulture) + " -> "
                + (piece == null ? "broken" : zdo.GetFloat(ZDOVars.s_health, wnt.m_health).ToString("0.#", CultureInfo.InvariantCulture)));
        }

        void Use(string[] w)
        {
            Piece piece = Target(w);
            Interactable it = piece.GetComponentsInChildren<Interactable>().FirstOrDefault();
            if (it == null) throw new PlayError(piece.name + " can't be used");
            bool done = it.Interact(P, false, false);
            Say("used " + Utils.GetPrefabName(piece.gameObject) + (done ? "" : " (nothing happened)"));
            Settle(10);
        }

        /// <summary>The piece the player looks at: nearest the given point (default: the player), within reach.</summary>
        Piece Target(string[] w)
        {
            NeedPlayer();
            Vector3 me = P.transform.position;
            Vector3 at = w.Length >= 3 ? new Vector3(F(w, 1), 0f, F(w, 2)) : me;
            Piece piece = PieceAt(at, w.Length >= 3 ? 1.5f : Reach) ?? throw new PlayError("no piece " + (w.Length >= 3 ? "there" : "within reach"));
            InReach(piece.transform.position, Reach);
            return piece;
        }

        static void InReach(Vector3 at, float reach)
        {
            float d = Utils.DistanceXZ(P.transform.position, at);
            if (d > reach) throw new PlayError("that is " + d.ToString("0.#", CultureInfo.InvariantCulture) + " m away (reach " + reach + " m): move closer");
        }

        static Piece PieceAt(Vector3 at, float within) =>
            Piece.s_allPieces.Where(p => p != null && p.gameObject.activeInHierarchy && Utils.DistanceXZ(p.transform.position, at) <= within)
                .OrderBy(p => Utils.DistanceXZ(p.transform.position, at)).FirstOrDefault();

        static Piece PieceById(string id) =>
            Piece.s_allPieces.FirstOrDefault(p => p != null && p.gameObject.activeInHierarchy && Id(p.gameObject) == id);

        static string Id(GameObject go)
        {
            ZNetView v = go.GetComponent<ZNetView>();
            return v != null && v.GetZDO() != null ? v.GetZDO().m_uid.ToString() : "?";
        }

        /// <summary>A player's id: a player in the world of that name, else a fixed id made from the name.</summary>
        static long PlayerId(string name)
        {
            Player p = Player.s_players.FirstOrDefault(x => x != null && x.GetPlayerName() == name);
            return p != null ? p.GetPlayerID() : 1000000L + (uint)name.GetStableHashCode();
        }

        // ---- UI and input ----

        void Click(string what, bool down)
        {
            GameObject go = UiTree.Find(_b.Canvas, what) ?? throw new PlayError("nothing visible named or showing '" + what + "' (see ui)");
            ZInput.GamepadActive = false;
            var ev = new PointerEventData { button = PointerEventData.InputButton.Left, clickCount = 1, eligibleForClick = true, position = UiTree.Centre(go) };
            ev.pressPosition = ev.position;
            ZInput.pointerPosition = ev.position;
            // As the event system does: the press goes to the nearest handler up the hierarchy (a Button
            // counts), and the click follows on the same object unless the press cancelled it.
            for (Transform t = go.transform; t != null; t = t.parent)
            {
                Button b = t.GetComponent<Button>();
                var d = t.GetComponent<IPointerDownHandler>();
                var c = t.GetComponent<IPointerClickHandler>();
                if (b == null && d == null && (c == null || down)) continue;
                // Only pointer-down and then the click are sent here. No OnPointerUp reaches the
                // pressed object, unlike Unity's input module, which sends pointer-up to the
                // pressed object on release before any click.
                d?.OnPointerDown(ev);
                if (down) { Say("pressed " + t.name); Settle(6); return; }
                if (!ev.eligibleForClick) Say("pressed " + t.name + " (the press took it; no click)");
                else if (b != null) { bool on = b.IsInteractable(); b.Press(); Say("clicked " + t.name + (on ? "" : " (disabled: nothing happens)")); }
                else if (c != null) { c.OnPointerClick(ev); Say("clicked " + t.name); }
                else Say("pressed " + t.name);
                Settle(6);
                return;
            }
            throw new PlayError("'" + go.name + "' is not clickable");
        }

        /// <summary>The pointer moves onto the object (a tooltip shows), leaving the one it was on.</summary>
        void Point(string what)
        {
            GameObject go = UiTree.Find(_b.Canvas, what) ?? throw new PlayError("nothing visible named or showing '" + what + "' (see ui)");
            ZInput.GamepadActive = false;
            var ev = new PointerEventData { position = UiTree.Centre(go) };
            ZInput.pointerPosition = ev.position;
            // Exit goes to every exit handler from the old object up to the root, and enter to
            // every enter handler from the new object up. Parents the two share get both events
            // here, unlike Unity's event system, which stops at their common parent and sends
            // those neither.
            if (_pointed != null) foreach (IPointerExitHandler h in _pointed.GetComponentsInParent<IPointerExitHandler>()) h.OnPointerExit(ev);
            _pointed = go;
            foreach (IPointerEnterHandler h in go.GetComponentsInParent<IPointerEnterHandler>()) h.OnPointerEnter(ev);
            Say("pointing at " + go.name);
            Settle(6);
        }

        GameObject _pointed;

        void TypeInto(string[] w, string rest)
        {
            if (w.Length < 2) throw new PlayError("type <field> <text>");
            GameObject go = UiTree.Find(_b.Canvas, w[1]) ?? throw new PlayError("no field '" + w[1] + "'");
            TMPro.TMP_InputField f = go.GetComponentInChildren<TMPro.TMP_InputField>() ?? go.GetComponentInParent<TMPro.TMP_InputField>()
                ?? throw new PlayError("'" + go.name + "' is not an input field");
            ZInput.GamepadActive = false;
            f.Focus();
            f.text = rest.Substring(w[1].Length).Trim();
            f.DeactivateInputField();
            Say("typed into " + f.name + ": \"" + f.text + "\"");
            Settle(6);
        }

        void Cell(string[] w, InventoryGrid.Modifier mod, bool chest = false)
        {
            NeedPlayer();
            InventoryGui gui = InventoryGui.instance ?? throw new PlayError("no inventory screen here (headless)");
            if (!InventoryGui.IsVisible()) throw new PlayError("the inventory is closed (input Inventory, or use a Hoard)");
            ZInput.GamepadActive = false;
            var cell = new Vector2i((int)F(w, 1), (int)F(w, 2));
            Inventory inv = chest ? OpenChest().GetInventory() : P.GetInventory();
            ItemDrop.ItemData item = inv.GetItemAt(cell.x, cell.y);
            (chest ? gui.m_containerGrid : gui.m_playerGrid).Click(cell, mod);
            Say((mod == InventoryGrid.Modifier.Move ? "ctrl-clicked" : "clicked") + " cell (" + cell.x + "," + cell.y + ")" + (item != null ? ": " + L(item.m_shared.m_name) : " (empty)"));
            Settle(6);
        }

        /// <summary>The game's equip toggle on the item in that cell of the player's inventory.</summary>
        void Equip(string[] w)
        {
            NeedPlayer();
            ItemDrop.ItemData item = P.GetInventory().GetItemAt((int)F(w, 1), (int)F(w, 2)) ?? throw new PlayError("no item in that cell");
            if (P.IsItemEquiped(item)) P.UnequipItem(item);
            else if (!P.EquipItem(item)) throw new PlayError(L(item.m_shared.m_name) + " can't be worn");
            Say((P.IsItemEquiped(item) ? "equipped " : "took off ") + L(item.m_shared.m_name));
            Settle(2);
        }

        /// <summary>A row dragged onto a cell of the player's grid, as the event system does: press, begin-drag, drag
        /// and end-drag on the row; released over another object, the row gets no click.</summary>
        void DragRow(string[] w)
        {
            if (w.Length < 4) throw new PlayError("dragrow <row name or text> <x> <y>");
            string what = string.Join(" ", w.Skip(1).Take(w.Length - 3));
            GameObject go = UiTree.Find(_b.Canvas, what) ?? throw new PlayError("nothing visible named or showing '" + what + "' (see ui)");
            Component row = go.GetComponentInParent<IBeginDragHandler>() as Component ?? throw new PlayError("'" + go.name + "' can't be dragged");
            Transform cell = InventoryGui.instance.m_playerGrid.m_gridRoot.Find("slot_" + w[^2] + "_" + w[^1]) ?? throw new PlayError("no cell (" + w[^2] + "," + w[^1] + ")");
            ZInput.GamepadActive = false;
            var ev = new PointerEventData { button = PointerEventData.InputButton.Left, clickCount = 1, eligibleForClick = true, position = UiTree.Centre(row.gameObject) };
            ev.pressPosition = ev.position;
            row.GetComponent<IPointerDownHandler>()?.OnPointerDown(ev);
            ev.dragging = true;
            // Begin-drag follows the press at once, with no OnInitializePotentialDrag call.
            // Unity's input module sends that call on press and begins a drag only once the
            // pointer has moved past the drag threshold.
            row.GetComponent<IBeginDragHandler>().OnBeginDrag(ev);
            ev.position = ZInput.pointerPosition = UiTree.Centre(cell.gameObject);
            row.GetComponent<IDragHandler>()?.OnDrag(ev);
            // Release sends only end-drag, to the row. Unity's input module, when a drag ends,
            // also sends OnPointerUp to the row and OnDrop to the object under the pointer; here
            // neither is sent, so the cell itself gets no drop event.
            row.GetComponent<IEndDragHandler>()?.OnEndDrag(ev);
            Say("dragged " + row.name + " to cell (" + w[^2] + "," + w[^1] + ")");
            Settle(6);
        }

        /// <summary>The container open in the inventory screen.</summary>
        static Container OpenChest() =>
            InventoryGui.IsVisible() && InventoryGui.instance.IsContainerOpen()
                ? (Container)typeof(InventoryGui).GetField("m_currentContainer", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(InventoryGui.instance)
                : throw new PlayError("no container is open (use one)");

        /// <summary>A mod's button pressed on the open container.</summary>
        void OnChest(string what, Action<Container> press)
        {
            Container c = OpenChest();
            press(c);
            Say(what + " " + L(c.m_name));
            Settle(6);
        }

        void Chest()
        {
            Container c = OpenChest();
            Inventory inv = c.GetInventory();
            Say(L(c.m_name) + " " + inv.GetWidth() + "x" + inv.GetHeight() + ", " + inv.NrOfItems() + " stacks");
            foreach (ItemDrop.ItemData i in inv.GetAllItemsInGridOrder()) System.Console.WriteLine("  " + Describe(i));
        }

        /// <summary>QuickStackStore's favourite toggle on a slot of the player's inventory.</summary>
        void Fav(string[] w)
        {
            NeedPlayer();
            var slot = new Vector2i((int)F(w, 1), (int)F(w, 2));
            QuickStackStore.UserConfig.GetPlayerConfig(P.GetPlayerID()).SetSlotFavorited(slot, true);
            Say("slot (" + slot.x + "," + slot.y + ") favourited");
        }

        void Input(string name, bool pad)
        {
            if (name.Length == 0) throw new PlayError(pad ? "pad <button>" : "input <button|key>");
            ZInput.GamepadActive = pad;
            if (!pad && Enum.TryParse(name, true, out KeyCode key)) ZInput.PressKey(key);
            else ZInput.Press(name);
            Say((pad ? "pad " : "pressed ") + name);
            _b.Frames(1);
            Settle(5);
        }

        void RunConsole(string line)
        {
            Console c = Console.instance ?? throw new PlayError("no console");
            c.TryRunCommand(line);
            Settle(_b.Client ? 30 : 6);
        }

        void Save()
        {
            if (Game.instance != null) Game.instance.SavePlayerProfile(true, false);
            if (ZNet.instance != null && ZNet.instance.IsServer()) ZNet.instance.SaveWorld();
            Say("saved");
            Settle(2);
        }

        // ---- helpers ----

        /// <summary>Lets the plug-in's round trips run: more frames when the server is another process.</summary>
        void Settle(int frames) => _b.Frames(_b.Client ? frames * 3 : frames);

        static ZoneSystem World() => ZoneSystem.instance ?? throw new PlayError("not in a world");

        static void NeedPlayer()
        {
            if (P == null) throw new PlayError("no local player (dedicated server, or logged out)");
        }

        static string L(string text) => Localization.instance != null ? Localization.instance.Localize(text) : text;

        static float F(string[] w, int i)
        {
            if (w.Length <= i || !float.TryParse(w[i], NumberStyles.Float, CultureInfo.InvariantCulture, out float v))
                throw new PlayError("'" + w[0] + "' needs a number as argument " + i);
            return v;
        }

        static string Opt(string[] w, string key) =>
            w.Skip(1).Where(a => a.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase)).Select(a => a.Substring(key.Length + 1)).FirstOrDefault();

        public static void Say(string text) => System.Console.WriteLine("[play] " + text);

        sealed class PlayError : Exception { public PlayError(string m) : base(m) { } }
    }
}
