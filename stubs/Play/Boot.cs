// The start: plays the game's part. Boot brings the game up the way the game does (save folder,
// localization, console, inventory screen, the plug-in loader, the game's prefabs and the item-drawer
// mod's piece, the world, the character) and then drives frames at a fixed 1/30 s. Tests use it as well
// as the console program.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using BepInEx.Bootstrap;
using Jotunn.Managers;
using UnityEngine;

namespace Hoard.Play
{
    /// <summary>One running game: boot, world entry and exit, and the frame clock.</summary>
    public sealed class Boot
    {
        /// <summary>How to start.</summary>
        public sealed class Options
        {
            /// <summary>World, character, config and Hoard files all go under this folder.</summary>
            public string DataFolder = "./play-data";
            /// <summary>No graphics device (SystemInfo reports Null): the plug-in installs no UI.</summary>
            public bool Headless;
            /// <summary>Above 0: a dedicated server listening on 127.0.0.1 at this port, with no local player.</summary>
            public int ServerPort;
            /// <summary>Above 0: a client of the server on 127.0.0.1 at this port.</summary>
            public int ConnectPort;
            public string Name = "Player";
            public string World = "PlayWorld";
            /// <summary>Frames take real time (1/30 s each), as in the game: the plug-in's store writes on its own
            /// thread. False runs frames as fast as possible.</summary>
            public bool RealTime = true;
        }

        /// <summary>The fixed frame length.</summary>
        public const float FrameTime = 1f / 30f;

        public readonly Options Opt;
        /// <summary>The UI canvas (null headless or on a dedicated server).</summary>
        public GameObject Canvas { get; private set; }
        public bool Dedicated => Opt.ServerPort > 0;
        public bool Client => Opt.ConnectPort > 0;
        /// <summary>True while in a world (between EnterWorld and LeaveWorld).</summary>
        public bool InWorld { get; private set; }
        DateTime _next = DateTime.UtcNow;

        Boot(Options opt) { Opt = opt; }

        /// <summary>Boots the game and enters the world.</summary>
        public static Boot Start(Options opt)
        {
            var b = new Boot(opt);
            b.BootGame();
            b.EnterWorld();
            return b;
        }

        void BootGame()
        {
            string data = Path.GetFullPath(Opt.DataFolder);
            Directory.CreateDirectory(data);
            Utils.SaveRoot = data;
            EngineLoop.Headless = Opt.Headless;
            Localization.Initialize();
            Console.Create();
            if (!Opt.Headless && !Dedicated)
            {
                // The HUD canvas with the inventory screen and the message area, as the game scene has.
                Canvas = new GameObject("GUI", typeof(RectTransform));
                Canvas.AddComponent<Canvas>();
                InventoryGui.Create(Canvas.transform);
                new GameObject("_MessageHud").AddComponent<MessageHud>();
            }
            // The plug-ins: Jotunn (in Host), Hoard, and the other mods (Mods, with ConditionalConfigSync).
            var asms = new List<Assembly> { typeof(Jotunn.Main).Assembly, Assembly.Load("Hoard"), typeof(global::EpicLoot.API).Assembly };
            Chainloader.Load(asms, data);
            Frames(1);                                    // Start: the plug-in patches
            GameContent.Create();                         // the game's prefabs, ObjectDB and ZNetScene
            ItemDrawer();
            PrefabManager.RaiseVanillaPrefabsAvailable(); // Jotunn: custom pieces go in
        }

        /// <summary>The item-drawer mod's piece, as that mod adds it: a plain piece whose ZDO holds one item and its count.</summary>
        static void ItemDrawer()
        {
            var go = new GameObject(AzuCraftyBoxes.APIs.ItemDrawers_API.Piece);
            go.transform.SetParent(GameContent.Holder.transform, false);
            go.AddComponent<ZNetView>().m_persistent = true;
            go.AddComponent<Piece>().m_name = "Item drawer";
            ZNetScene.instance.AddPrefab(go);
        }

        /// <summary>Loads the character (not on a dedicated server), starts or joins the world and spawns the player.</summary>
        public void EnterWorld()
        {
            if (InWorld) return;
            // The character screen's choice, then the game scene: Game loads the character file.
            Game.SetProfile(Dedicated ? null : Opt.Name);
            new GameObject("_Game").AddComponent<Game>();
            if (Client)
            {
                ZNet.Connect("127.0.0.1", Opt.ConnectPort, Opt.Name);
                for (int i = 0; i < 300 && ZNet.instance != null && ZNet.instance.GetServerPeer() == null; i++) Frames(1);
                if (ZNet.instance == null || ZNet.instance.GetServerPeer() == null)
                    throw new InvalidOperationException("no answer from the server at 127.0.0.1:" + Opt.ConnectPort);
            }
            else ZNet.StartServer(global::World.GetCreateWorld(Opt.World), Dedicated ? Opt.ServerPort : 0, Dedicated); // ZNet.Awake runs ServerLoadWorld
            Frames(Client ? 15 : 2);   // the world's objects appear (loaded, or sent by the server)
            if (!Dedicated)
            {
                PlayerProfile p = Game.instance.GetPlayerProfile();
                Game.instance.SpawnPlayer(p.HaveLogoutPoint() ? p.GetLogoutPoint() : Vector3.zero, false);
            }
            InWorld = true;
            Frames(10);
        }

        /// <summary>Leaves the world: saves the character and (on a server) the world when <paramref name="save"/>,
        /// ends the session and goes back to the menu (the Game object goes).</summary>
        public void LeaveWorld(bool save)
        {
            if (!InWorld) return;
            if (InventoryGui.IsVisible()) InventoryGui.instance.Hide();
            if (Game.instance != null)
            {
                Game.instance.Logout(save);
                UnityEngine.Object.Destroy(Game.instance.gameObject);
            }
            else if (ZNet.instance != null)
            {
                if (save) ZNet.instance.Shutdown(true); else ZNet.instance.ShutdownWithoutSave(false);
            }
            InWorld = false;
            Frames(2);
        }

        /// <summary>Runs <paramref name="n"/> frames of 1/30 s.</summary>
        public void Frames(int n)
        {
            for (int i = 0; i < n; i++)
            {
                if (Opt.RealTime)
                {
                    TimeSpan wait = _next - DateTime.UtcNow;
                    if (wait > TimeSpan.Zero) Thread.Sleep(wait);
                    _next = (wait > TimeSpan.Zero ? _next : DateTime.UtcNow) + TimeSpan.FromSeconds(FrameTime);
                }
                EngineLoop.Step(FrameTime);
            }
        }

        /// <summary>Runs frames for <paramref name="seconds"/> of game time.</summary>
        public void Seconds(float seconds) => Frames(Math.Max(1, (int)Math.Round(seconds / FrameTime)));
    }
}
