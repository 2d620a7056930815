// Test helper: each test starts the host example afresh in a game folder of its own.
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using Example;
using HarmonyLib;
using ModConfigManager;
using TMPro;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Each test gets its own temporary folder as its working directory, with console output
    /// captured in Log; parallel runs are switched off because the working directory, the console
    /// and the engine's static registry are shared process-wide.
    /// </summary>
    public abstract class GameTest : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "mcm-test-" + Guid.NewGuid().ToString("N"));
        private readonly TextWriter _console = Console.Out;
        protected readonly StringWriter Log = new StringWriter();

        protected GameTest()
        {
            Directory.CreateDirectory(_folder);
            // The folder becomes the working directory and the console is redirected before
            // Restart, so relative paths such as the config files resolve inside the folder and
            // the host's output goes to Log.
            Directory.SetCurrentDirectory(_folder);
            Console.SetOut(Log);
            Restart();
        }

        protected static bool OverlayShown => ModConfigUI.Instance.IsVisible;

        /// <summary>
        /// Ends the running game, then starts the host again in the same folder.
        /// </summary>
        protected static void Restart()
        {
            DestroyWorld();
            // The plugin list is emptied before Host.Start runs again.
            Chainloader.PluginInfos.Clear();
            Host.Start();
        }

        protected static void DestroyWorld()
        {
            // Destroys every live object, inactive ones and assets included, then undoes the
            // patches made under this Harmony id.
            foreach (var o in Resources.FindObjectsOfTypeAll<Object>()) Object.Destroy(o);
            new Harmony("RalreRa.com.ModConfigManager").UnpatchAll("RalreRa.com.ModConfigManager");
        }

        protected static string Run(params string[] lines)
        {
            var output = new StringWriter();
            foreach (var line in lines) Host.Run(line, output);
            return output.ToString();
        }

        /// <summary>
        /// The label at a path whose first name is an active object's.
        /// </summary>
        protected static TMP_Text Label(string path)
        {
            // Splits at the first slash only: "Panel/Row/Name" finds the active object Panel, then
            // its descendant at Row/Name, and takes the first label in that subtree.
            var parts = path.Split(new[] { '/' }, 2);
            var go = GameObject.Find(parts[0]);
            return (parts.Length > 1 ? go.transform.Find(parts[1]).gameObject : go).GetComponentInChildren<TMP_Text>();
        }

        protected static string Text(string path) => Label(path).text;

        protected static string[] Children(string name) => GameObject.Find(name).transform.Cast<Transform>().Select(t => t.name).ToArray();

        protected static string ConfigText(string guid) => File.ReadAllText(Path.Combine("BepInEx", "config", guid + ".cfg"));

        public void Dispose()
        {
            Console.SetOut(_console);
            // Leaves the folder before deleting it, so it is no longer the working directory.
            Directory.SetCurrentDirectory(Path.GetTempPath());
            Directory.Delete(_folder, true);
        }
    }
}
