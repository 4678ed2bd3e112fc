using UnityEngine.EventSystems;
using Xunit;

namespace Hoard.Tests.Jobs
{
    /// <summary>J21-J27: requests carried to the server and judged there, as the start drives them.</summary>
    [Collection("game")]
    public sealed class ServerTests
    {
        readonly Game _g;
        public ServerTests(Game g) { _g = g; }

        // J21, J22, J25, J26, J27: open, deposit and take go out as routed messages; the server names the
        // sender by the player ID of its character, journals each decision and acknowledges the take.
        [Fact]
        public void OpenDepositTakeRoundTrip()
        {
            ServerKit.Vault(_g, 210, 10);
            string cell = ServerKit.GiveCell(_g, "AxeBronze magic=1");
            int axes = ServerKit.Count("AxeBronze");
            long me = Player.m_localPlayer.GetPlayerID();
            try
            {
                Assert.Contains("Hoard · Yours", _g.Run("use 210 10", "ui container_name"));
                string put = _g.Run("ctrl " + cell);
                Assert.Contains("PUT Player (" + me + ") item", put);
                Assert.Equal(axes - 1, ServerKit.Count("AxeBronze"));
                string take = _g.Run("click Rare Bronze axe");
                Assert.Contains("TAKE Player (" + me + ") item", take);
                Assert.Equal(axes, ServerKit.Count("AxeBronze"));
                _g.Run("wait 0.5");
                string journal = System.IO.File.ReadAllText(System.IO.Path.Combine(ServerKit.Worlds(_g), "PlayWorld.hoard.journal"));
                Assert.Matches(@"\tACK\t" + me + @"\t", journal);
            }
            finally { _g.Run("input Escape"); }
        }

        // J27: a take the server granted while the game went down is delivered in the next session: the
        // client asks about its open request and the server's Hello sends the grant again.
        [Fact]
        public void GrantLostInCrashIsDeliveredAgain()
        {
            ServerKit.Vault(_g, 210, 60);
            string cell = ServerKit.GiveCell(_g, "BowFineWood magic=1");
            int bows = ServerKit.Count("BowFineWood");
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
                Assert.Equal(bows, ServerKit.Count("BowFineWood"));
            }
            finally { _g.Run("input Escape"); if (!_g.Boot.InWorld) _g.Run("login"); }
        }

        // J21: an unreadable packet is dropped with one warning; nothing answers it.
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

        // J26: Deposit all sends the magic gear outside the hotbar as one batch; the server puts each one.
        [Fact]
        public void DepositAllIsOneBatch()
        {
            ServerKit.Vault(_g, 215, 30);
            string[] cells = { ServerKit.GiveCell(_g, "ShieldWood magic=0"), ServerKit.GiveCell(_g, "ShieldWood magic=3"), ServerKit.GiveCell(_g, "ShieldWood") };
            int shields = ServerKit.Count("ShieldWood");
            try
            {
                _g.Run("use 215 30");
                foreach (string c in cells) ServerKit.ToBag(_g, c);
                string o = _g.Run("click depositall");
                Assert.Equal(2, System.Text.RegularExpressions.Regex.Matches(o, @"\] PUT Player .*Wood shield").Count);
                Assert.Equal(shields - 2, ServerKit.Count("ShieldWood"));
                _g.Run("click Magic Wood shield", "click Legendary Wood shield");
                Assert.Equal(shields, ServerKit.Count("ShieldWood"));
            }
            finally { _g.Run("input Escape"); }
        }
    }
}
