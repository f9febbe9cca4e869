using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using Host;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VolvaMirror.Tests
{
    /// <summary>
    /// One host world for the whole test run, built in a fresh folder with a config file, as the
    /// README starts the host; each test puts the player in the state it needs.
    /// </summary>
    public static class Game
    {
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "vm-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly string StartLog;
        public static readonly World World;

        static Game()
        {
            Directory.CreateDirectory(Path.Combine(Folder, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(Folder, "BepInEx", "config", "halvard.mirrorofmemories.cfg"),
                "[Mirror]\nTurn key = X\n\n[Pictures]\nQuality = 70\n");
            Directory.SetCurrentDirectory(Folder);
            World world = null;
            StartLog = World.Capture(() => world = new World(AppContext.BaseDirectory));
            World = world;
            AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(Folder, true);
        }

        public static string Run(params string[] lines)
        {
            string output = "";
            foreach (string line in lines) output += World.Run(line);
            return output;
        }

        /// <summary>A picture's file in the local cache.</summary>
        public static string Cache(string id) => Path.Combine(Folder, "BepInEx", "cache", "VolvaMirror", id + ".jpg");

        /// <summary>A picture's file in the server's folder for this world.</summary>
        public static string WorldFile(string id) => Path.Combine(Folder, "BepInEx", "volvamirror_photos", "Midgard_1234567890", id + ".jpg");

        /// <summary>A plug-in setting.</summary>
        public static ConfigEntry<T> Setting<T>(string field) =>
            (ConfigEntry<T>)typeof(Plugin).GetField(field, BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);

        /// <summary>Writes a picture of that size into the local cache, as a freeze leaves it.</summary>
        public static string Picture(string id, int w = 800, int h = 600)
        {
            string file = Cache(id);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllBytes(file, new Texture2D(w, h).EncodeToJPG(80));
            return file;
        }

        /// <summary>Empties the bag and puts the player back at the origin, looking north.</summary>
        public static void Fresh()
        {
            Player p = World.Player;
            foreach (ItemDrop.ItemData i in p.GetInventory().GetAllItems().ToArray()) p.UnequipItem(i);
            p.GetInventory().GetAllItems().Clear();
            Run("inventory close", "language English", "move 0 0 0", "look 0 1.6 10", "wait 0.1");
        }
    }
}
