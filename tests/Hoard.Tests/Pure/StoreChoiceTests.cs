/*
 * Checks StoreChoice.Resolve, which picks the view a player gets at a hoard (ward, shared or
 * personal) from the wards listed, a lookup from binding to existing store, and the ward settings.
 * Each expectation is written as Kind:StoreId:refusal token, where a StoreId of -1 means no store
 * exists yet for that binding.
 */
using System.Collections.Generic;
using Hoard.Pure;
using Xunit;

namespace Hoard.Tests.Pure
{
    /// <summary>Which store a Hoard opens for whom (StoreChoice.Resolve).</summary>
    public class StoreChoiceTests
    {
        const long Ann = 5, Bo = 6, Cy = 7;

        /// <summary>
        /// All wards share the same creator, one permitted player, radius 10 and Z of 0, and only X
        /// and Enabled vary, so access depends only on who asks and whether the ward is on.
        /// </summary>
        static WardInfo Ward(float x, bool on = true) => new WardInfo
        {
            X = x, Z = 0, Radius = 10, PrefabRadius = 10, Enabled = on, Creator = Ann, CreatorName = "Ann",
            Permitted = new[] { Bo }, PlayerWard = true, Prefab = 11,
        };

        /// <summary>Stores: Cy's personal store 4, the near ward's store 1, and the far ward's store 2, bound first.</summary>
        static StoreLookup? Stores(StoreBinding b, WardInfo near, WardInfo far) =>
            b.Equals(StoreBinding.ForPlayer(Cy)) ? new StoreLookup(4, 3, 0)
            : b.Equals(StoreBinding.ForWard(far.Key)) ? new StoreLookup(2, 10, 0)
            : b.Equals(StoreBinding.ForWard(near.Key)) ? new StoreLookup(1, 20, 0) : (StoreLookup?)null;

        [Theory]
        [InlineData("creator", Ann, true, 1, OffWardAccess.OwnerOnly, "Ward:1:")]
        [InlineData("permitted, ward on", Bo, true, 1, OffWardAccess.OwnerOnly, "Ward:1:")]
        [InlineData("permitted, ward off, owner only", Bo, false, 1, OffWardAccess.OwnerOnly, "Ward:1:$hoard_refuse_wardoff_owner")]
        [InlineData("permitted, ward off, anyone", Bo, false, 1, OffWardAccess.Anyone, "Ward:1:")]
        [InlineData("not permitted", Cy, true, 1, OffWardAccess.OwnerOnly, "Ward:1:$hoard_refuse_wardstore")]
        [InlineData("two wards: the first bound wins over the nearer", Ann, true, 2, OffWardAccess.OwnerOnly, "Ward:2:")]
        public void Inside_a_ward_its_store_opens_for_its_creator_and_permitted_players(string what, long who, bool on, int wards,
            OffWardAccess offAccess, string expected)
        {
            var near = Ward(0, on);
            var far = Ward(8);
            var list = wards == 1 ? new[] { near } : new[] { near, far };
            // The hoard sits at (1,0), inside both the near ward at X 0 and the far one at X 8, so
            // the two-ward row tests which store wins. Refusal.Split pulls the token out of
            // Refused and drops the rest.
            var c = StoreChoice.Resolve(list, 1, 0, who, b => Stores(b, near, far), new WardSettings { OffWardAccess = offAccess });
            string token = StoreChoice.Refusal.Split(c.Refused, out _);
            Assert.True(expected == c.Kind + ":" + c.StoreId + ":" + token, what + ": " + c);
        }

        [Theory]
        [InlineData(UnwardedHoards.Vanilla, Cy, "Shared:0:")]
        [InlineData(UnwardedHoards.None, Cy, "Personal:4:")]
        [InlineData(UnwardedHoards.None, Bo, "Personal:-1:")]  // created by the first deposit
        [InlineData(UnwardedHoards.None, 0, "Personal:-1:$hoard_refuse_unavailable")]
        public void Outside_every_ward_the_shared_or_the_players_own_store_opens(UnwardedHoards unwarded, long who, string expected)
        {
            // The only ward is at X 500, far from the hoard at the origin, so the unwarded rules
            // decide. A player id of 0 is refused as unavailable.
            var c = StoreChoice.Resolve(new[] { Ward(500) }, 0, 0, who, b => Stores(b, Ward(500), Ward(600)), new WardSettings { UnwardedHoards = unwarded });
            Assert.Equal(expected, c.Kind + ":" + c.StoreId + ":" + (c.Refused ?? ""));
        }

        [Theory]
        [InlineData(Bo, null)]
        [InlineData(Cy, "$hoard_refuse_ward")]
        public void With_ward_stores_off_a_warded_hoard_opens_the_unwarded_store_only_for_those_the_ward_grants(long who, string refused)
        {
            // The hoard is inside an enabled ward but WardStores is off and every lookup returns
            // null. The shared store opens, and the ward's permission list still decides who is
            // refused.
            var c = StoreChoice.Resolve(new List<WardInfo> { Ward(0) }, 1, 0, who, _ => null,
                new WardSettings { WardStores = false, UnwardedHoards = UnwardedHoards.Vanilla });
            Assert.Equal((ViewKind.Shared, refused), (c.Kind, c.Refused));
        }
    }
}
