/*
 * Tests the fixer plug-in end to end against real temporary folders: each test lays out files
 * under a fresh plugins folder, runs the plug-in through the Awake helper and checks both the
 * captured log text and the resulting folder contents. The helper fills the static
 * Chainloader.PluginInfos and Paths.PluginPath that the stubbed loader exposes, and the
 * constructor clears that registry, so no test sees entries left by another.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using Xunit;

namespace TTSCompanyFixer.Tests
{
    // The plug-in reads the loader's static state, so every test stays in this one class.
    public class FixerPluginTests : IDisposable
    {
        /// <summary>
        /// The folder and file names are read from the plug-in's own private constants, so the
        /// tests follow them if they change.
        /// </summary>
        private static readonly string MainDll = Const("MainDllName");
        private static readonly string Piper = Const("PiperFolderName");
        private static readonly string Voices = Const("VoicesFolderName");

        /// <summary>
        /// A unique temporary root per test instance keeps parallel or repeated runs from sharing
        /// files; Dispose deletes it recursively.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly string plugins;

        public FixerPluginTests()
        {
            plugins = Directory.CreateDirectory(Path.Combine(root, "plugins")).FullName;
            Chainloader.PluginInfos.Clear();
        }

        public void Dispose() => Directory.Delete(root, true);

        [Fact]
        public void OrganizesTheFolderBesideItsDll()
        {
            // Expected count is 6: the two piper files plus a.onnx, a.onnx.json, b.onnx and
            // c.onnx, while the DLL and readme.txt stay put.
            string mod = Lay(Path.Combine(plugins, "mod"), MainDll, "piper-server.exe", "piper1-gpl-1.2.7z",
                "a.onnx", "a.onnx.json", "b.onnx", "c.onnx", "readme.txt");
            // The mod folder still wins because the fixer's DLL is placed in mod, where the main
            // DLL also sits.
            Lay(plugins, MainDll); // a stray copy that the search would find first
            string voices = Directory.CreateDirectory(Path.Combine(mod, Voices)).FullName;
            File.WriteAllText(Path.Combine(voices, "b.onnx"), "B.ONNX");
            File.WriteAllText(Path.Combine(voices, "c.onnx"), "older");

            string log = Awake(mod);

            Assert.Contains("Mod folder: " + mod, log);
            Assert.Contains("Organized 6 file(s).", log);
            Assert.Equal(new[] { "piper-server.exe", "piper1-gpl-1.2.7z" }, Names(Path.Combine(mod, Piper)));
            Assert.Equal(new[] { "a.onnx", "a.onnx.json", "b.onnx", "c.onnx" }, Names(voices));
            Assert.Equal(new[] { MainDll, "readme.txt" }, Names(mod));
            // The voices copy of b.onnx survives, while c.onnx ends with the root file's content;
            // neither root copy remains.
            Assert.Equal("B.ONNX", File.ReadAllText(Path.Combine(voices, "b.onnx")));
            Assert.Equal("c.onnx", File.ReadAllText(Path.Combine(voices, "c.onnx")));
            // A second run finds nothing to move.
            Assert.Contains("Folder layout already correct.", Awake(mod));
        }

        [Fact]
        public void FallsBackToSearchThenToItsOwnFolder()
        {
            string fixer = Lay(Path.Combine(plugins, "fixer"), "a.onnx");
            Assert.Contains("Mod folder: " + fixer, Awake(fixer));
            Assert.True(File.Exists(Path.Combine(fixer, Voices, "a.onnx")));

            string mod = Lay(Path.Combine(plugins, "main"), MainDll, "b.onnx");
            // The fixer's folder lacks the main DLL, so the first run uses the fixer's own folder;
            // once plugins/main holds it, the search finds that folder.
            Assert.Contains("Mod folder: " + mod, Awake(fixer));
            Assert.True(File.Exists(Path.Combine(mod, Voices, "b.onnx")));
        }

        [Fact]
        public void ChangesNothingWithoutAFolderAndSkipsWhatItCannotMove()
        {
            string missing = Path.Combine(plugins, "missing");
            Assert.Contains("Could not locate", Awake(missing));
            // A missing folder must not be created or otherwise touched.
            Assert.Empty(Directory.GetFileSystemEntries(plugins));

            // Piper is laid as a file, so creating a folder by that name fails, and the directory
            // named b.onnx inside voices blocks that move; only a.onnx gets moved.
            string mod = Lay(Path.Combine(plugins, "mod"), MainDll, Piper, "piper-server.exe", "a.onnx", "b.onnx");
            Directory.CreateDirectory(Path.Combine(mod, Voices, "b.onnx"));
            string log = Awake(mod);

            Assert.Contains("Could not create folder " + Piper, log);
            Assert.Contains("Could not move b.onnx", log);
            Assert.Contains("Organized 1 file(s).", log);
            // Names lists files only, so the Piper entry here is the blocking file, not a folder.
            Assert.Equal(new[] { Piper, MainDll, "b.onnx", "piper-server.exe" }, Names(mod));
        }

        [Fact]
        public void WarnsWhenTheMainModLoadedFirst()
        {
            string mod = Lay(Path.Combine(plugins, "mod"), MainDll, "a.onnx");
            var main = new PluginInfo { Location = Path.Combine(mod, MainDll), Instance = new MainMod() };
            Chainloader.PluginInfos["main"] = main;
            Assert.Matches(new Regex("Organized 1 file.*loaded BEFORE", RegexOptions.Singleline), Awake(mod));

            // With no instance, the main mod counts as not yet loaded.
            main.Instance = null;
            Assert.DoesNotContain("loaded BEFORE", Awake(mod));
        }

        [BepInPlugin("main", "main", "1")]
        private class MainMod : BaseUnityPlugin
        {
        }

        // Does the loader's part: registers the fixer with its DLL in fixerDir, creates it and calls Awake.
        private string Awake(string fixerDir)
        {
            Paths.PluginPath = plugins;
            var info = new PluginInfo { Location = Path.Combine(fixerDir, "FixerPlugin.dll") };
            // Registering before construction matters: the BaseUnityPlugin constructor looks up
            // its Info by this GUID.
            Chainloader.PluginInfos[FixerPlugin.PluginGuid] = info;
            TextWriter console = Console.Out;
            var log = new StringWriter();
            // The stub logger writes to the console, so output is captured here and restored in
            // finally even if Awake throws.
            Console.SetOut(log);
            try
            {
                info.Instance = new FixerPlugin();
                typeof(FixerPlugin).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(info.Instance, null);
            }
            finally { Console.SetOut(console); }
            return log.ToString();
        }

        private static string Lay(string dir, params string[] names)
        {
            Directory.CreateDirectory(dir);
            foreach (string name in names) File.WriteAllText(Path.Combine(dir, name), name);
            return dir;
        }

        private static string[] Names(string dir)
        {
            string[] names = Array.ConvertAll(Directory.GetFiles(dir), Path.GetFileName);
            // GetFiles gives no guaranteed order; ordinal sorting makes the array comparisons
            // deterministic.
            Array.Sort(names, StringComparer.Ordinal);
            return names;
        }

        private static string Const(string name) =>
            (string)typeof(FixerPlugin).GetField(name, BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
    }
}
