/*
 * Checks where the shelf grid puts an item and which moves it refuses. Helpers build items and
 * grids, ask ShelfRules.RouteAdd or ShelfRules.Drop for a result and compare its ToString text.
 * Each expected string holds either the moved and requested counts with their Place or TopUp
 * steps, or a refusal token with its arguments. Every grid uses the height fixed in H, so the
 * loose and shelf cell coordinates in the expectations depend on ShelfMap.Height(2).
 */
using System.Collections.Generic;
using Hoard.Pure;
using Xunit;

namespace Hoard.Tests.Pure
{
    /// <summary>Which Rune Cache cell an item goes to, and which moves are refused (ShelfRules, ShelfMap).</summary>
    public class ShelfRulesTests
    {
        static readonly int H = ShelfMap.Height(2);

        /// <summary>
        /// Kind and Rarity come from parsing the prefab, and the assertion makes an unknown prefab
        /// fail here rather than in a later comparison. MaxStack is always 50, which the top-up and
        /// full-cell cases rely on. Callers leave X and Y at -1 for the item being added and give
        /// coordinates for items already in the grid.
        /// </summary>
        static ShelfItem Mat(string prefab, int stack, int x = -1, int y = -1, int id = 0, int worldLevel = 0)
        {
            Assert.True(ShelfMap.TryParse(prefab, out int kind, out int rarity));
            return new ShelfItem { Id = id, Name = prefab, Prefab = prefab, Stack = stack, MaxStack = 50, X = x, Y = y,
                WorldLevel = worldLevel, Class = ShelfClass.Shelf, Kind = kind, Rarity = rarity };
        }

        /// <summary>
        /// Non-material items carry no prefab and a Kind and Rarity of -1, so only their class can
        /// steer routing.
        /// </summary>
        static ShelfItem Item(string name, int stack, ShelfClass cls, int x = -1, int y = -1, int id = 0) =>
            new ShelfItem { Id = id, Name = name, Stack = stack, MaxStack = 50, X = x, Y = y, Class = cls, Kind = -1, Rarity = -1 };

        static ShelfGrid Grid(params ShelfItem[] items) => new ShelfGrid(H, new List<ShelfItem>(items));

        /// <summary>
        /// When no cell is asked for, ShelfCell.None is passed instead.
        /// </summary>
        static string Plan(ShelfGrid g, ShelfItem item, ShelfCell? requested = null) =>
            ShelfRules.RouteAdd(g, item, requested ?? ShelfCell.None).ToString();

        [Fact]
        public void A_material_goes_to_its_own_cell_topped_up_and_never_spills_to_loose_cells()
        {
            var c = new ShelfCell(1, 2); // Essence, Epic
            Assert.Equal("5/5 [Place(1,2):5]", Plan(Grid(), Mat("EssenceEpic", 5)));
            // 47 already in the cell with a MaxStack of 50 leaves room for 3, so only 3 of the 5
            // move and the other 2 stay with the player.
            Assert.Equal("3/5 [TopUp(1,2):3]", Plan(Grid(Mat("EssenceEpic", 47, c.X, c.Y)), Mat("EssenceEpic", 5)));
            // A full home cell refuses the add instead of spilling the material into a loose cell.
            Assert.Equal("refuse $hoard_shelf_full [EssenceEpic]", Plan(Grid(Mat("EssenceEpic", 50, c.X, c.Y)), Mat("EssenceEpic", 5)));
            // The same prefab at another world level counts as a different stack, so the cell is
            // refused and not topped up.
            Assert.Equal("refuse $hoard_shelf_otherstack [EssenceEpic]", Plan(Grid(Mat("EssenceEpic", 1, c.X, c.Y, worldLevel: 2)), Mat("EssenceEpic", 5)));
            Assert.Equal("refuse $hoard_shelf_blocked [EssenceEpic, Trophy]", Plan(Grid(Item("Trophy", 1, ShelfClass.Loose, c.X, c.Y)), Mat("EssenceEpic", 5)));
        }

        [Fact]
        public void A_loose_item_tops_up_its_stacks_then_takes_the_first_free_loose_cell_or_the_one_asked_for()
        {
            var partly = Item("Rune", 48, ShelfClass.Loose, 6, 0);
            // The 48-of-50 stack takes 2, and the remaining 3 go to (5,0), the first free loose
            // cell.
            Assert.Equal("5/5 [TopUp(6,0):2, Place(5,0):3]", Plan(Grid(partly), Item("Rune", 5, ShelfClass.Loose)));
            Assert.Equal("5/5 [Place(7,1):5]", Plan(Grid(partly), Item("Rune", 5, ShelfClass.Loose), new ShelfCell(7, 1)));
            Assert.Equal("5/5 [Place(5,0):5]", Plan(Grid(), Item("Rune", 5, ShelfClass.Loose), new ShelfCell(0, 0))); // a shelf cell is never used

            var full = new List<ShelfItem>();
            // Every loose cell holds a full stack of a different item, so there is nothing to top
            // up and no free cell, and CanAdd must agree with the plan's refusal.
            foreach (var c in ShelfMap.LooseCells(H)) full.Add(Item("Other", 50, ShelfClass.Loose, c.X, c.Y));
            var grid = new ShelfGrid(H, full);
            Assert.Equal("refuse $hoard_shelf_nofree", Plan(grid, Item("Rune", 5, ShelfClass.Loose)));
            Assert.False(ShelfRules.CanAdd(grid, Item("Rune", 5, ShelfClass.Loose), 5));
            Assert.True(ShelfRules.CanAdd(Grid(), Item("Rune", 5, ShelfClass.Loose), 5));
        }

        [Fact]
        public void A_foreign_item_is_refused_by_add_canadd_and_drop()
        {
            var foreign = Item("Sword", 1, ShelfClass.Foreign);
            Assert.Equal("refuse $hoard_refuse_runecache", Plan(Grid(), foreign));
            Assert.False(ShelfRules.CanAdd(Grid(), foreign, 1));
            // Drop refuses a foreign item with the same token that RouteAdd uses.
            var d = ShelfRules.Drop(Grid(), new DropInput { Side = DropSide.IntoCache, Dragged = foreign, Amount = 1, Pos = new ShelfCell(5, 0) });
            Assert.Equal("refuse $hoard_refuse_runecache", d.ToString());
        }

        /// <summary>
        /// Amount is always the whole dragged stack, and by default the player is the owner and
        /// owns the dragged item.
        /// </summary>
        static string Drop(ShelfGrid g, DropSide side, ShelfItem dragged, ShelfCell pos, ShelfMode mode = ShelfMode.Owner, bool owned = true) =>
            ShelfRules.Drop(g, new DropInput { Side = side, Dragged = dragged, Amount = dragged.Stack, Pos = pos, Mode = mode, DraggedOwned = owned }).ToString();

        [Fact]
        public void Drops_route_materials_home_and_refuse_moves_the_shelf_forbids()
        {
            var loose = new ShelfCell(6, 3);
            Assert.Equal("allow(0,0)", Drop(Grid(), DropSide.IntoCache, Mat("DustMagic", 4), loose)); // wherever it is dropped
            Assert.Equal("allow(6,3)", Drop(Grid(), DropSide.IntoCache, Item("Rune", 4, ShelfClass.Loose), loose));
            // In NonOwnerMuc mode, dropping an item the player doesn't own is refused as in use.
            Assert.Equal("refuse $hoard_shelf_inuse", Drop(Grid(), DropSide.IntoCache, Mat("DustMagic", 4), loose, ShelfMode.NonOwnerMuc, owned: false));
            // NonOwnerNoMuc refuses taking an item out even when the player owns it.
            Assert.Equal("refuse $hoard_shelf_inuse", Drop(Grid(), DropSide.OutOfCache, Mat("DustMagic", 4, 0, 0), loose, ShelfMode.NonOwnerNoMuc));
            var home = Mat("DustMagic", 4, 0, 0, id: 1);
            // A material already on its home cell can't be moved within the cache.
            Assert.Equal("refuse $hoard_shelf_stays [DustMagic]", Drop(Grid(home), DropSide.InsideCache, home, loose));
            var rune = Item("Rune", 4, ShelfClass.Loose, 5, 0, id: 2);
            // A loose item can't be dropped on (2,2), which is not a loose cell.
            Assert.Equal("refuse $hoard_shelf_looseonly", Drop(Grid(rune), DropSide.InsideCache, rune, new ShelfCell(2, 2)));
        }

        [Theory]
        [InlineData("DustMagic", false, true, false, ShelfClass.Loose)]      // no EpicLoot: fail open
        [InlineData("DustMagic", true, true, false, ShelfClass.Shelf)]
        [InlineData("RunestoneRare", true, true, false, ShelfClass.Loose)]   // a rune needs the API's word
        [InlineData("RunestoneRare", true, false, true, ShelfClass.Shelf)]
        [InlineData("TrollHide", true, true, false, ShelfClass.Loose)]       // enchanting, no shelf cell
        [InlineData("TrollHide", true, false, false, ShelfClass.Foreign)]
        public void Classify_trusts_the_prefab_only_with_the_apis_word(string prefab, bool api, bool material, bool runestone, ShelfClass expected)
        {
            var facts = new AdmissionFacts { ApiAvailable = api, IsMaterial = material, IsRunestone = runestone };
            // The rows show three outcomes. With no API every prefab is loose. A prefab with a
            // shelf cell is shelved only with IsMaterial, or IsRunestone for a rune. A material
            // without a cell is loose, and a non-material is foreign.
            Assert.Equal(expected, ShelfMap.Classify(prefab, null, facts, null, out _, out _));
        }
    }
}
