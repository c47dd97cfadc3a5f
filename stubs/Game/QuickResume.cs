// Stand-in for the optional quick-resume mod (PEAKQuickResume): archives saves under BepInEx/plugins/QuickResume/Archive and resumes one through the game's quicksave.
using System.IO;
using System.Runtime.CompilerServices;
using BepInEx;

namespace PEAKQuickResume
{
    public class SaveArchive
    {
        public string FilePath;

        internal static string NewPath()
        {
            string folder = Path.Combine(Paths.PluginPath, "QuickResume", "Archive");
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, System.DateTime.Now.ToString("yyyyMMdd-HHmmss-fffffff") + ".json");
        }

        // Copies the game's quicksave into a new archive.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static SaveArchive ArchiveCurrentNative()
        {
            if (!Peak.Quicksave.SaveFile.Exists) return null;
            var archive = new SaveArchive { FilePath = NewPath() };
            File.Copy(Peak.Quicksave.SaveFile.FullName, archive.FilePath);
            return archive;
        }
    }

    public static class OwnSaveCapture
    {
        // The mod's own capture: the game saves, and the save is archived.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static SaveArchive SavePlayerOffline() => Capture();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static SaveArchive SavePlayerCoop() => Capture();

        private static SaveArchive Capture()
        {
            Peak.Quicksave.SaveNow();
            var archive = new SaveArchive { FilePath = SaveArchive.NewPath() };
            File.Copy(Peak.Quicksave.SaveFile.FullName, archive.FilePath);
            return archive;
        }
    }

    public static class ResumeOrchestrator
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RequestResume(SaveArchive archive) => RequestResumeNow(archive);

        // The archive becomes the game's quicksave, which the game then loads.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RequestResumeNow(SaveArchive archive)
        {
            if (archive == null || !File.Exists(archive.FilePath)) { Fail(); return; }
            Directory.CreateDirectory(Peak.Quicksave.SaveFile.DirectoryName);
            File.Copy(archive.FilePath, Peak.Quicksave.SaveFile.FullName, true);
            Peak.Quicksave.LoadSavedGameScene();
            Complete();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Complete() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Fail() { }
    }
}
