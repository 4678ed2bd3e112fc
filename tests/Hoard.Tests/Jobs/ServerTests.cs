using System.Text.RegularExpressions;
using UnityEngine.EventSystems;
using Xunit;

namespace Hoard.Tests.Jobs
{
    /// <summary>Requests carried to the server and judged there, as the start drives them.</summary>
    [Collection("game")]
    public sealed class ServerTests
    {
        readonly Game _g;
        public ServerTests(Game g) { _g = g; }

        // a take the server granted while the game went down is delivered in the next session: the
        // client asks about its open request and the server's Hello sends the grant again.
        [Fact]
        public void GrantLostInCrashIsDeliveredAgain()
        {
            Kit.Hoard(_g, 210, 60);
            string cell = Kit.Cell(Kit.Give(_g, "BowFineWood magic=1"));
            int bows = Kit.Count("BowFineWood");
            try
            {
                _g.Run("use 210 60", "ctrl " + cell, "save");
                // The row is clicked (the take goes out) and the game dies a frame later, before the answer.
                UnityEngine.GameObject row = Hoard.Play.UiTree.Find(_g.Boot.Canvas, "Rare Finewood bow");
                var ev = new PointerEventData { button = PointerEventData.InputButton.Left, clickCount = 1, eligibleForClick = true, position = Hoard.Play.UiTree.Centre(row) };
                row.GetComponentInParent<IPointerDownHandler>()?.OnPointerDown(ev);
                row.GetComponentInParent<IPointerClickHandler>().OnPointerClick(ev);
                _g.Boot.Frames(1);
                _g.Boot.LeaveWorld(false);
                Assert.Contains("TAKE Player", _g.Output);
                Assert.Contains("re-added 1", _g.Run("login", "wait 1"));
                Assert.Equal(bows, Kit.Count("BowFineWood"));
            }
            finally { _g.Run("input Escape"); if (!_g.Boot.InWorld) _g.Run("login"); }
        }

        // an unreadable packet is dropped with one warning; nothing answers it.
        [Fact]
        public void UnreadablePacketIsDropped()
        {
            var pkg = new ZPackage();
            pkg.Write((byte)0x80);
            pkg.Write(new byte[] { 1, 2, 3 });
            ZRoutedRpc.instance.InvokeRoutedRPC("hoard_C2S", pkg);
            _g.Run("frames 3");
            Assert.Contains("dropped an unreadable hoard message", _g.Output);
        }

        // a Deposit all larger than MaxItemsPerPut goes out in batches the server's cap admits: with a cap of 1
        // both shields are put, none refused as too many.
        [Fact]
        public void DepositAllIsSplitByTheBatchCap()
        {
            Kit.Hoard(_g, 215, 30);
            var gear = new[] { Kit.Give(_g, "ShieldWood magic=0"), Kit.Give(_g, "ShieldWood magic=3") };
            int shields = Kit.Count("ShieldWood");
            string cap = Config.Set(_g, "MaxItemsPerPut", "1");
            try
            {
                Config.Poll(_g);
                _g.Run("use 215 30");
                foreach (var i in gear) Kit.Place(_g, i, Kit.FreeCell());
                string o = Kit.Until(_g, "click depositall", seen => Regex.Matches(seen, @"\] PUT Player .*Wood shield").Count == 2);
                Assert.DoesNotContain("[msg] Too many items", o);
                Assert.Equal(shields - 2, Kit.Count("ShieldWood"));
            }
            finally { Config.Set(_g, "MaxItemsPerPut", cap); Config.Poll(_g); _g.Run("input Escape"); }
        }
    }
}
