/*
 * Keeps a per-owner copy of the RepoRPG run save as JSON and lays chosen parts of it back onto the
 * blank save of a new run. Awake binds the settings, can wipe the kept files, looks up the store's
 * members by reflection and patches SaveNow and Use only when every lookup succeeded. AfterSave
 * writes the copy after each save. AfterUse reads that copy when Use is called without data, and
 * copies the enabled sections over the store's blob before calling Normalize. Score decides which
 * of two saves holds more progress.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using RepoRPG;

// RepoRPG Keep Progress: keeps your run progress (class levels, talents, attributes, gear…) when a RUN
// ends and a new run begins, without ever touching a run that's still going.
//
// HOW IT WORKS. Whenever the run store saves, a copy of the current blob goes into
// BepInEx/config/RepoRPG-KeepProgress. When a new run starts at level 1, the kept progress is put back
// on top of the fresh blob.
namespace RepoRPGKeepProgress {

[BepInPlugin(Guid, "RepoRPG Keep Progress", "1.0.0")]
[BepInDependency("rpgmod.semibotrpg", BepInDependency.DependencyFlags.HardDependency)]
public class KeepProgressPlugin : BaseUnityPlugin {
    public const string Guid = "quatetec.reporpg.keepprogress";

    /// <summary>
    /// These statics are set in Awake and read by the static Harmony postfixes, which get no plugin
    /// instance.
    /// </summary>
    internal static ManualLogSource Log;
    internal static ConfigEntry<bool> Enabled;
    internal static ConfigEntry<bool> KeepClasses;
    internal static ConfigEntry<bool> KeepAttributes;
    internal static ConfigEntry<bool> KeepGear;
    internal static ConfigEntry<bool> KeepPerks;
    internal static ConfigEntry<bool> ForgetSavedProgress;
    internal static string Folder;

    // RepoRPG's save hooks live behind a non-public store; reach them once by reflection.
    internal static PropertyInfo StoreData;
    internal static PropertyInfo StoreOwner;
    internal static PropertyInfo StoreKey;
    internal static MethodInfo IsTempKey;
    internal static MethodInfo Normalize;
    internal static MethodInfo JsonSerialize;
    internal static MethodInfo JsonDeserialize;

    void Awake() {
        Log = Logger;
        Enabled = Config.Bind("General", "Enabled", true,
            "Keep your RepoRPG run progress when a run ends (everyone dies) and a new run starts at level 1.");
        KeepClasses = Config.Bind("Keep", "ClassLevels", true,
            "Keep every class's level, XP and spent talent points (skill points), plus your selected class.");
        KeepAttributes = Config.Bind("Keep", "Attributes", true, "Keep your attribute points.");
        KeepGear = Config.Bind("Keep", "Gear", false,
            "Also keep your gear inventory and what you have equipped (makes new runs much easier).");
        KeepPerks = Config.Bind("Keep", "Perks", false, "Also keep the perks you picked during the run.");
        ForgetSavedProgress = Config.Bind("General", "ForgetSavedProgress", false,
            "Set to true to delete the kept copy next time the game starts (for a true fresh start). Turns itself back off.");
        // Holds one JSON file per owner, named by PathFor.
        Folder = Path.Combine(Paths.ConfigPath, "RepoRPG-KeepProgress");
        Directory.CreateDirectory(Folder);

        // Deletion runs before any patch is applied, so a copy from an earlier session can't be
        // restored in this one.
        if (ForgetSavedProgress.Value) {
            foreach (string f in Directory.GetFiles(Folder, "*.json")) File.Delete(f);
            ForgetSavedProgress.Value = false;
            Log.LogInfo("Kept progress deleted (ForgetSavedProgress was on).");
        }

        // With throwOnError true, a missing type throws out of Awake; the null check below covers
        // only the member lookups.
        Assembly rpgAssembly = typeof(RunSave).Assembly;
        Type store = rpgAssembly.GetType("RepoRPG.RunStore", true);
        Type json = rpgAssembly.GetType("RepoRPG.Json", true);
        StoreData = store.GetProperty("Data", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        StoreOwner = store.GetProperty("OwnerId", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        StoreKey = store.GetProperty("RunKey", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        IsTempKey = store.GetMethod("IsTempKey", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        Normalize = store.GetMethod("Normalize", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        JsonSerialize = json.GetMethod("Serialize", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        // Deserialize<T> is generic; captured with its type argument.
        MethodInfo deserialize = json.GetMethod("Deserialize", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        // Closing Deserialize over RunSave lets Read call it with just the file text.
        JsonDeserialize = deserialize == null ? null : deserialize.MakeGenericMethod(typeof(RunSave));
        // Returning here skips patching, so the postfixes never run with null reflection handles.
        if (StoreData == null || StoreOwner == null || StoreKey == null || IsTempKey == null || Normalize == null
            || JsonSerialize == null || JsonDeserialize == null) {
            Log.LogError("This RepoRPG version doesn't match what Keep Progress expects; the add-on is off."); return;
        }

        Harmony harmony = new Harmony(Guid);
        // Harmony binds __instance and the postfix parameters ownerId, runKey and data to Use's
        // arguments by name.
        harmony.Patch(AccessTools.Method(store, "SaveNow"), postfix: new HarmonyMethod(typeof(KeepProgressPlugin), "AfterSave"));
        harmony.Patch(AccessTools.Method(store, "Use"), postfix: new HarmonyMethod(typeof(KeepProgressPlugin), "AfterUse"));
        Log.LogInfo("RepoRPG Keep Progress loaded. Kept copies live in " + Folder);
    }

    // Keep a copy of the blob just saved (never overwriting a fuller copy from another run with an
    // emptier one).
    static void AfterSave(object __instance) {
        try {
            if (!Enabled.Value) return;
            var data = StoreData.GetValue(__instance, null) as RunSave;
            string owner = StoreOwner.GetValue(__instance, null) as string;
            string key = StoreKey.GetValue(__instance, null) as string;
            // Null or empty keys and temporary keys are never kept.
            if (data == null || string.IsNullOrEmpty(owner) || IsTemp(key)) return;
            string path = PathFor(owner);
            RunSave prev = Read(path);
            // A non-empty runId is required, so two saves that both lack a runId count as
            // different runs and get the score check.
            bool sameRun = prev != null && prev.runId == data.runId && !string.IsNullOrEmpty(data.runId);
            // Example: the kept copy scores 300004 (a level-4 class with 0 XP plus 4 attribute
            // ranks) and a new run's save scores 0, so nothing is written. A save from the same
            // run always overwrites, even when its score is lower.
            if (prev != null && !sameRun && Score(data) < Score(prev)) return;
            string text = (string) JsonSerialize.Invoke(null, new object[] { data, false });
            // The text is fully written to the .tmp file before the old copy is deleted, so an
            // error during the write leaves the previous copy in place.
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, text);
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        } catch (Exception e) {
            Log.LogWarning("Couldn't keep a copy of your progress: " + e.Message);
        }
    }

    // A new run (or a brand-new character) just started at level 1: put the kept progress back on top.
    static void AfterUse(object __instance, string ownerId, string runKey, RunSave data) {
        try {
            if (!Enabled.Value) return;
            if (data != null) return;                 // existing data was handed in - leave it as it is
            if (IsTemp(runKey) || string.IsNullOrEmpty(ownerId)) return;
            // This is the blob that Use put on the store; it is edited in place, so the store sees
            // the merged values.
            var blob = StoreData.GetValue(__instance, null) as RunSave;
            RunSave kept = Read(PathFor(ownerId));
            // A kept score of 0 means there is nothing worth restoring.
            if (blob == null || kept == null || Score(kept) <= 0) return;
            // Example: a resumed character whose class is at level 3 already scores at least as
            // much as the kept copy, so it is left untouched.
            if (Score(blob) >= Score(kept)) return;   // the fresh blob already holds at least as much - leave it

            if (KeepClasses.Value) {
                // Null kept lists become empty lists rather than null.
                blob.classes = kept.classes ?? new List<ClassProgress>();
                blob.treeVersion = kept.treeVersion;
                if (!string.IsNullOrEmpty(kept.selectedClass)) blob.selectedClass = kept.selectedClass;
            }
            if (KeepAttributes.Value) {
                blob.attributes = kept.attributes ?? new List<NodeRank>();
                blob.bonusAttributePoints = kept.bonusAttributePoints;
                blob.attributeVersion = kept.attributeVersion;
            }
            if (KeepGear.Value) {
                // Gear and perks are copied as they are, including null.
                blob.inventory = kept.inventory;
                blob.equipped = kept.equipped;
                blob.starterGiven = kept.starterGiven;
                blob.starterFor = kept.starterFor;
            }
            if (KeepPerks.Value) blob.perks = kept.perks;
            // Normalize runs after the merge so it sees the combined blob; the null target is
            // passed because it is called as a static method.
            Normalize.Invoke(null, new object[] { blob });
            // lv stays 0 when no class matches selectedClass; if several match, the last one wins.
            int lv = 0;
            if (blob.classes != null)
                foreach (ClassProgress cp in blob.classes) if (cp.classId == blob.selectedClass) lv = cp.level;
            Log.LogInfo("New run: put back your progress (" + (blob.classes == null ? 0 : blob.classes.Count) +
                        " class(es), '" + blob.selectedClass + "' Lv " + lv + ").");
        } catch (Exception e) {
            Log.LogWarning("Couldn't put your progress back: " + e.Message);
        }
    }

    static bool IsTemp(string key) {
        // Treating a null or empty key as temporary means it is never saved or restored, and
        // IsTempKey is never called with it.
        if (string.IsNullOrEmpty(key)) return true;
        return (bool) IsTempKey.Invoke(null, new object[] { key });
    }

    static string PathFor(string owner) {
        // Example: owner "a:b" maps to "a_b.json" on systems where ':' is an invalid file-name
        // character.
        foreach (char c in Path.GetInvalidFileNameChars()) owner = owner.Replace(c, '_');
        return Path.Combine(Folder, owner + ".json");
    }

    /// <summary>
    /// Returns null for a missing file, unreadable text or a result that isn't a RunSave; callers
    /// treat null as having no kept copy.
    /// </summary>
    static RunSave Read(string path) {
        try {
            if (!File.Exists(path)) return null;
            return JsonDeserialize.Invoke(null, new object[] { File.ReadAllText(path) }) as RunSave;
        } catch (Exception e) {
            Log.LogWarning("Kept progress file unreadable (" + path + "): " + e.Message);
            return null;
        }
    }

    // "How much is there to keep": summed class levels (above 1) with XP, plus attribute points.
    static long Score(RunSave s) {
        long sc = 0;
        if (s.classes != null)
            foreach (ClassProgress cp in s.classes) sc += (long) Math.Max(0, cp.level - 1) * 100000 + cp.xp;
        if (s.attributes != null)
            foreach (NodeRank nr in s.attributes) sc += nr.rank;
        return sc;
    }
}
}
