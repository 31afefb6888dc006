/*
 * When BepInEx loads this plugin, it finds the folder holding TTS-Company.dll, makes PiperTTS and
 * TTS-Company-Voices subfolders in it, and moves loose files from that folder's top level into
 * them by file name. Awake runs the steps in order: resolve the folder, organize it, then check
 * whether the TTS-Company plugin already has an instance and, if so, log a restart warning. Errors
 * are logged rather than thrown, so a failure leaves files unmoved or partly moved without
 * stopping the game from loading.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;

namespace TTSCompanyFixer
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class FixerPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "local.ttscompany.fixer";
        public const string PluginName = "TTS-Company Fixer";
        public const string PluginVersion = "1.0.0";

        private const string MainDllName = "TTS-Company.dll";
        private const string PiperFolderName = "PiperTTS";
        private const string VoicesFolderName = "TTS-Company-Voices";

        private void Awake()
        {
            try
            {
                string modDir = ResolveModDir();
                // An empty or missing path stops the run here, before any folder is created or
                // file touched.
                if (string.IsNullOrEmpty(modDir) || !Directory.Exists(modDir))
                {
                    Logger.LogError("Could not locate the TTS-Company mod folder. Nothing was changed.");
                    return;
                }

                Logger.LogInfo("Mod folder: " + modDir);
                OrganizeFolder(modDir);
                WarnIfLoadedTooLate();
            }
            catch (Exception e)
            {
                Logger.LogError("Unexpected error: " + e);
            }
        }

        // This folder = wherever this DLL sits. Falls back to finding TTS-Company.dll.
        private string ResolveModDir()
        {
            string dir = null;
            // Info.Location is this plugin's DLL path; when that yields nothing, the executing
            // assembly's location is tried instead.
            try { dir = Path.GetDirectoryName(Info.Location); } catch { }
            if (string.IsNullOrEmpty(dir))
            {
                try
                {
                    dir = Path.GetDirectoryName(
                        System.Reflection.Assembly.GetExecutingAssembly().Location);
                }
                catch { }
            }

            // This DLL's folder is used only when TTS-Company.dll sits beside it, e.g.
            // plugins/X/Fixer.dll next to plugins/X/TTS-Company.dll gives plugins/X.
            if (!string.IsNullOrEmpty(dir) && File.Exists(Path.Combine(dir, MainDllName)))
                return dir;

            try
            {
                // Otherwise the whole plugins tree is searched; with several copies,
                // FirstOrDefault takes whichever the enumeration returns first.
                string found = Directory
                    .GetFiles(Paths.PluginPath, MainDllName, SearchOption.AllDirectories)
                    .FirstOrDefault();
                if (found != null) return Path.GetDirectoryName(found);
            }
            catch (Exception e) { Logger.LogWarning("Search for " + MainDllName + " failed: " + e.Message); }

            // With no match, this DLL's own folder (possibly null) is returned, and Awake's
            // existence check decides whether to go on.
            return dir;
        }

        private void OrganizeFolder(string modDir)
        {
            string piperDir = EnsureFolder(modDir, PiperFolderName);
            string voicesDir = EnsureFolder(modDir, VoicesFolderName);

            string[] files;
            // Only top-level files are listed, so files already inside the two subfolders are not
            // revisited.
            try { files = Directory.GetFiles(modDir); }
            catch (Exception e) { Logger.LogError("Could not list mod folder: " + e.Message); return; }

            int moved = 0;
            foreach (string src in files)
            {
                string name = Path.GetFileName(src);
                string target = null;
                if (IsPiperFile(name)) target = piperDir;
                else if (IsVoiceFile(name)) target = voicesDir;

                // The count also includes removed duplicates and overwrites, since MoveInto
                // returns true for those.
                if (target != null && MoveInto(src, target)) moved++;
            }

            if (moved > 0) Logger.LogInfo("Organized " + moved + " file(s).");
            else Logger.LogInfo("Folder layout already correct.");
        }

        private static bool IsPiperFile(string name)
        {
            if (name.Equals("piper-server.exe", StringComparison.OrdinalIgnoreCase)) return true;
            return name.StartsWith("piper1-gpl-", StringComparison.OrdinalIgnoreCase)
                && name.EndsWith(".7z", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsVoiceFile(string name)
        {
            // Both a voice model and its companion .onnx.json config go to the voices folder; the
            // second test is needed because ".onnx.json" does not end in ".onnx".
            return name.EndsWith(".onnx", StringComparison.OrdinalIgnoreCase)
                || name.EndsWith(".onnx.json", StringComparison.OrdinalIgnoreCase);
        }

        private string EnsureFolder(string parent, string folderName)
        {
            string path = Path.Combine(parent, folderName);
            try
            {
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                    Logger.LogInfo("Created folder: " + folderName);
                }
            }
            catch (Exception e) { Logger.LogError("Could not create folder " + folderName + ": " + e.Message); }
            // The path is returned even if creation failed; MoveInto then sees the folder missing
            // and skips the file.
            return path;
        }

        private bool MoveInto(string source, string targetDir)
        {
            string name = Path.GetFileName(source);
            string destination = Path.Combine(targetDir, name);
            try
            {
                if (!Directory.Exists(targetDir)) return false;

                if (File.Exists(destination))
                {
                    // Already sitting in the right place: just drop the stray copy.
                    if (new FileInfo(source).Length == new FileInfo(destination).Length)
                    {
                        File.Delete(source);
                        Logger.LogInfo("Removed duplicate (already in place): " + name);
                    }
                    else
                    {
                        // Copy with overwrite, then delete, is used because File.Move throws when
                        // the destination exists.
                        File.Copy(source, destination, true);
                        File.Delete(source);
                        Logger.LogInfo("Updated " + name + " in " + Path.GetFileName(targetDir));
                    }
                    return true;
                }

                File.Move(source, destination);
                Logger.LogInfo("Moved " + name + " -> " + Path.GetFileName(targetDir));
                return true;
            }
            catch (IOException e) { Logger.LogWarning("Could not move " + name + " (in use?): " + e.Message); return false; }
            catch (UnauthorizedAccessException e) { Logger.LogWarning("Could not move " + name + " (in use?): " + e.Message); return false; }
        }

        private void WarnIfLoadedTooLate()
        {
            try
            {
                // A loaded plugin whose DLL file name is TTS-Company.dll and whose Instance is set
                // was already created, so it started before the files were moved.
                bool coreLoaded = Chainloader.PluginInfos.Values.Any(p =>
                    p.Instance != null && string.Equals(
                        Path.GetFileName(p.Location), MainDllName, StringComparison.OrdinalIgnoreCase));
                if (coreLoaded)
                    Logger.LogWarning("TTS-Company loaded BEFORE this fixer. Files are now organized, but "
                        + "restart the game once so TTS-Company sees the new layout.");
            }
            catch { }
        }
    }
}
