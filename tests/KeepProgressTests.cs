/*
 * Tests for the keep-progress plug-in. Each test runs in its own temporary game folder, which it
 * also makes the working folder. Start imitates a fresh process that runs the plug-in's Awake, and
 * Run drives a RunStore through one save or load. Edit changes the settings file between starts,
 * and KeptLevel reads the kept copy back from disk. The assertions check which parts of progress
 * come back into a new run, and when the copy is written, replaced, deleted or ignored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using RepoRPG;
using RepoRPGKeepProgress;
using Xunit;

// The game folder is the working folder, shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test plays in a game folder of its own: a start is the plug-in created and its Awake called,
// as BepInEx and Unity do; a run is the store's Use then SaveNow, as the mod does.
public class KeepProgressTests : IDisposable {
    /// <summary>
    /// Dispose restores this folder before deleting the game folder, so later tests do not run
    /// inside a removed folder.
    /// </summary>
    readonly string home = Directory.GetCurrentDirectory();
    /// <summary>
    /// The "N" format gives a GUID with no dashes, and xUnit builds a new instance for every test,
    /// so each test gets a fresh, empty folder.
    /// </summary>
    readonly string game = Path.Combine(Path.GetTempPath(), "keepprogress-" + Guid.NewGuid().ToString("N"));

    public KeepProgressTests() {
        Directory.CreateDirectory(game);
        Directory.SetCurrentDirectory(game);
    }

    public void Dispose() {
        Directory.SetCurrentDirectory(home);
        Directory.Delete(game, true);
    }

    string Cfg => Path.Combine(game, "BepInEx", "config", "quatetec.reporpg.keepprogress.cfg");
    string Kept => Path.Combine(game, "BepInEx", "config", "RepoRPG-KeepProgress", "alice.json");

    static void Start() {
        // Removing every patch under the plug-in's Guid first keeps patches from an earlier Start
        // from piling up, so a second Start acts like a new process.
        new Harmony(KeepProgressPlugin.Guid).UnpatchAll(KeepProgressPlugin.Guid);   // a new game process has no hooks yet
        // Awake is a non-public instance method, so it can only be reached by reflection on a
        // plug-in made here.
        typeof(KeepProgressPlugin).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic)
            .Invoke(new KeepProgressPlugin(), null);
    }

    // What a user does to the settings file between starts.
    void Edit(string line, string replacement) {
        // Replace matches exact text, so if the line is not present the file stays unchanged and
        // the old setting remains in force.
        File.WriteAllText(Cfg, File.ReadAllText(Cfg).Replace(line, replacement));
    }

    /// <summary>
    /// The returned Data is what the game would play with after saving. Passing null stands for a
    /// new run with no data of its own, which the store may fill from the kept copy.
    /// </summary>
    static RunSave Run(string runKey, RunSave data) {
        var store = new RunStore();
        store.Use("alice", runKey, data);
        store.SaveNow();
        return store.Data;
    }

    static RunSave Progress(string runId, int level) {
        return new RunSave {
            runId = runId, selectedClass = "warrior",
            classes = new List<ClassProgress> { new ClassProgress { classId = "warrior", level = level, xp = 10 } },
            attributes = new List<NodeRank> { new NodeRank { rank = 3 } },
            inventory = new List<string> { "sword" }, perks = new List<string> { "second-wind" },
        };
    }

    /// <summary>
    /// A run with no classes counts as level 1, so a run that got nothing back reads as 1.
    /// </summary>
    static int Level(RunSave s) => s.classes.Count == 0 ? 1 : s.classes[0].level;
    int KeptLevel() => Level(Json.Deserialize<RunSave>(File.ReadAllText(Kept)));

    [Fact]
    public void LoadWritesTheSettingsAndMakesTheFolder() {
        Start();
        string cfg = File.ReadAllText(Cfg);
        foreach (string line in new[] { "Enabled = true", "ForgetSavedProgress = false", "ClassLevels = true",
                                        "Attributes = true", "Gear = false", "Perks = false" })
            Assert.Contains(line, cfg);
        Assert.True(Directory.Exists(Path.GetDirectoryName(Kept)));
    }

    [Fact]
    public void SaveKeepsACopy() {
        Start();
        Run("run-1", Progress("a", 5));
        Assert.Equal(5, KeptLevel());
    }

    [Fact]
    public void NewRunPutsTheProgressBack() {
        Start();
        Run("run-1", Progress("a", 5));
        Start();
        RunSave blob = Run("run-2", null);
        Assert.Equal(5, Level(blob));
        Assert.Equal("warrior", blob.selectedClass);
        Assert.Equal(3, blob.attributes[0].rank);
        Assert.Empty(blob.inventory);   // gear and perks are off by default
        Assert.Empty(blob.perks);
    }

    [Fact]
    public void KeepSettingsChooseWhatComesBack() {
        Start();
        Run("run-1", Progress("a", 5));
        Edit("ClassLevels = true", "ClassLevels = false");
        Edit("Attributes = true", "Attributes = false");
        Edit("Gear = false", "Gear = true");
        Edit("Perks = false", "Perks = true");
        Start();
        RunSave blob = Run("run-2", null);
        Assert.Empty(blob.classes);
        Assert.Empty(blob.attributes);
        Assert.Equal(new[] { "sword" }, blob.inventory);
        Assert.Equal(new[] { "second-wind" }, blob.perks);
    }

    [Fact]
    public void ForgetDeletesTheCopyAndTurnsItselfOff() {
        Start();
        Run("run-1", Progress("a", 5));
        Edit("ForgetSavedProgress = false", "ForgetSavedProgress = true");
        Start();
        Assert.False(File.Exists(Kept));
        Assert.Contains("ForgetSavedProgress = false", File.ReadAllText(Cfg));
        Assert.Equal(1, Level(Run("run-2", null)));
    }

    [Fact]
    public void DisabledKeepsAndRestoresNothing() {
        Start();
        Run("run-1", Progress("a", 5));
        Edit("Enabled = true", "Enabled = false");
        Start();
        // With the mod disabled, this level-9 save must not replace the kept copy, which stays at
        // level 5.
        Run("run-2", Progress("b", 9));
        Assert.Equal(5, KeptLevel());
        Assert.Equal(1, Level(Run("run-3", null)));
    }

    [Fact]
    public void TempKeyKeepsAndRestoresNothing() {
        Start();
        Run("temp-1", Progress("a", 5));
        Assert.False(File.Exists(Kept));
        // This save does keep a level-4 copy, so the 1 that follows shows that temp keys get
        // nothing restored even when a copy exists.
        Run("run-1", Progress("b", 4));
        Assert.Equal(1, Level(Run("temp-2", null)));
    }

    [Fact]
    public void EmptierSaveOfAnotherRunLeavesTheCopyButTheSameRunReplacesIt() {
        Start();
        Run("run-1", Progress("a", 5));
        // The level-2 save of another run leaves the level-5 copy alone, while the later level-3
        // save of run-1 replaces it even though its level is lower.
        Run("run-2", Progress("b", 2));
        Assert.Equal(5, KeptLevel());
        Run("run-1", Progress("a", 3));
        Assert.Equal(3, KeptLevel());
    }

    [Fact]
    public void DataHandedInIsLeftAlone() {
        Start();
        Run("run-1", Progress("a", 5));
        // When data is handed in, the kept level 5 is not laid over it.
        Assert.Equal(2, Level(Run("run-2", Progress("b", 2))));
    }

    [Fact]
    public void UnreadableCopyCountsAsNoneAndTheNextSaveReplacesIt() {
        Start();
        // Start has already made the folder, so this corrupt file can be written before any run.
        File.WriteAllText(Kept, "{ not json");
        Assert.Equal(1, Level(Run("run-1", null)));
        Run("run-1", Progress("a", 4));
        Assert.Equal(4, KeptLevel());
    }
}
