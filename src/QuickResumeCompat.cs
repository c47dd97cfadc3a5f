/*
 * Hooks a separate resume mod, when its types can be found, so that contract state travels with
 * that mod's save archives. The patched save methods list the archive folder before they run.
 * Afterwards they write the exported checkpoint state beside each new .json or .peak file, as a
 * sidecar ending in .bingbong. The patched resume requests store the chosen archive path in
 * pending, and Complete and Fail clear it. PreparePendingRestore takes the path once and restores
 * from its sidecar. TryInstall must run before any of these hooks can fire.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using BepInEx;
using HarmonyLib;

namespace BingBongContracts;

internal static class QuickResumeCompat
{
    private const string Suffix = ".bingbong";
    private static string pending;

    /// <summary>
    /// Returns early when the orchestrator type is missing. A missing capture type, archive type or
    /// method is skipped on its own, because Patch ignores a null method.
    /// </summary>
    internal static void TryInstall()
    {
        var orchestrator = AccessTools.TypeByName("PEAKQuickResume.ResumeOrchestrator");
        if (orchestrator == null) return;

        var h = new Harmony("BingBongContracts.QuickResumeCompat");
        foreach (var methodName in new[] { "RequestResume", "RequestResumeNow" })
            Patch(h, AccessTools.Method(orchestrator, methodName), nameof(BeforeResume));
        foreach (var methodName in new[] { "Complete", "Fail" })
            Patch(h, AccessTools.Method(orchestrator, methodName), null, nameof(Clear));

        var capture = AccessTools.TypeByName("PEAKQuickResume.OwnSaveCapture");
        foreach (var methodName in new[] { "SavePlayerOffline", "SavePlayerCoop" })
            PatchSave(h, capture, methodName);
        PatchSave(h, AccessTools.TypeByName("PEAKQuickResume.SaveArchive"), "ArchiveCurrentNative");
        Plugin.Log?.LogInfo("PEAK Quick Resume compatibility enabled");
    }

    /// <summary>
    /// Interlocked.Exchange reads and clears the path in one step, so at most one call consumes a
    /// given path. When the archive is byte-identical to the active native save, the sidecar is
    /// first mirrored to native storage. In every case the result of PrepareExternalRestore on the
    /// sidecar is returned.
    /// </summary>
    internal static bool PreparePendingRestore()
    {
        var path = Interlocked.Exchange(ref pending, null);
        if (path == null) return false;
        if (ActiveNativeMatches(path)) ContractShopManager.Instance.MirrorExternalSnapshotToNative(path + Suffix);
        return ContractShopManager.Instance.PrepareExternalRestore(path + Suffix);
    }

    private static void PatchSave(Harmony h, Type type, string method)
    {
        Patch(h, type == null ? null : AccessTools.Method(type, method), nameof(BeforeSave), nameof(AfterSave));
    }

    private static void Patch(Harmony h, System.Reflection.MethodBase method, string pre = null, string post = null)
    {
        if (method != null)
            h.Patch(
                method,
                pre == null ? null : new HarmonyMethod(typeof(QuickResumeCompat), pre),
                post == null ? null : new HarmonyMethod(typeof(QuickResumeCompat), post));
    }

    /// <summary>
    /// Harmony passes the patched method's first argument as __0. FilePath is read as a field first
    /// and then as a property. If the value is not a string, pending is set to null, which cancels
    /// an earlier request.
    /// </summary>
    private static void BeforeResume(object __0)
    {
        string path = null;
        if (__0 != null)
        {
            var value = AccessTools.Field(__0.GetType(), "FilePath")?.GetValue(__0)
                        ?? AccessTools.Property(__0.GetType(), "FilePath")?.GetValue(__0);
            path = value as string;
        }
        Interlocked.Exchange(ref pending, path);
    }

    /// <summary>
    /// Compares the two files by length first and then in 80 KiB chunks. Any exception is logged
    /// and treated as a mismatch.
    /// </summary>
    private static bool ActiveNativeMatches(string archivePath)
    {
        try
        {
            if (string.IsNullOrEmpty(archivePath) || !File.Exists(archivePath)) return false;
            var native = Peak.Quicksave.SaveFile.FullName;
            if (!File.Exists(native)) return false;
            var archive = new FileInfo(archivePath);
            var active = new FileInfo(native);
            if (archive.Length != active.Length) return false;
            var a = new byte[80 * 1024];
            var b = new byte[80 * 1024];
            using var left = File.OpenRead(archivePath);
            using var right = File.OpenRead(native);
            while (true)
            {
                var count = left.Read(a, 0, a.Length);
                var otherCount = right.Read(b, 0, b.Length);
                if (count != otherCount) return false;
                if (count == 0) return true;
                for (var i = 0; i < count; i++)
                    if (a[i] != b[i]) return false;
            }
        }
        catch (Exception ex)
        {
            Plugin.Log?.LogWarning("Quick Resume active-save comparison failed: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Harmony hands __state from the prefix to the postfix, so the postfix can see which archive
    /// files existed before the save.
    /// </summary>
    private static void BeforeSave(out HashSet<string> __state)
    {
        __state = Files();
    }

    /// <summary>
    /// A null export writes nothing. Only files missing from the pre-save set get a sidecar, so
    /// older archives keep their existing sidecars.
    /// </summary>
    private static void AfterSave(HashSet<string> __state)
    {
        try
        {
            var content = ContractShopManager.Instance.ExportCheckpointState();
            if (content == null) return;
            foreach (var file in Files())
                if (!__state.Contains(file))
                    File.WriteAllText(file + Suffix, content);
        }
        catch (Exception ex)
        {
            Plugin.Log?.LogWarning("Quick Resume sidecar save failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Scans the archive folder recursively and ignores case. Sidecars themselves are excluded, and
    /// a missing folder gives an empty set.
    /// </summary>
    private static HashSet<string> Files()
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var root = Path.Combine(Paths.PluginPath, "QuickResume", "Archive");
        if (Directory.Exists(root))
            foreach (var file in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
                if (!file.EndsWith(Suffix, StringComparison.OrdinalIgnoreCase)
                    && (file.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
                        || file.EndsWith(".peak", StringComparison.OrdinalIgnoreCase)))
                    set.Add(file);
        return set;
    }

    private static void Clear() => Interlocked.Exchange(ref pending, null);
}
