// Stand-in for the RPG mod's run store (outside code, not served here), written from the plug-in's
// calls: the run blob, the non-public store that saves it and starts runs, and its JSON helper,
// which hands on to Newtonsoft.Json.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace RepoRPG {

public class RunSave {
    public string runId;
    public List<ClassProgress> classes;
    public int treeVersion;
    public string selectedClass;
    public List<NodeRank> attributes;
    public int bonusAttributePoints;
    public int attributeVersion;
    public List<string> inventory;
    public List<string> equipped;
    public bool starterGiven;
    public string starterFor;
    public List<string> perks;
}

public class ClassProgress {
    public string classId;
    public int level;
    public long xp;
}

public class NodeRank {
    public int rank;
}

internal class RunStore {
    internal RunSave Data { get; private set; }
    internal string OwnerId { get; private set; }
    internal string RunKey { get; private set; }

    internal static bool IsTempKey(string key) {
        return key.StartsWith("temp", StringComparison.Ordinal);
    }

    // Puts a blob in order: missing lists become empty, a level under 1 becomes 1.
    internal static void Normalize(RunSave s) {
        if (s.classes == null) s.classes = new List<ClassProgress>();
        if (s.attributes == null) s.attributes = new List<NodeRank>();
        if (s.inventory == null) s.inventory = new List<string>();
        if (s.equipped == null) s.equipped = new List<string>();
        if (s.perks == null) s.perks = new List<string>();
        foreach (ClassProgress cp in s.classes) if (cp.level < 1) cp.level = 1;
    }

    // A run starts: the blob handed in, or a fresh level-1 blob for a new run.
    internal void Use(string ownerId, string runKey, RunSave data) {
        OwnerId = ownerId;
        RunKey = runKey;
        RunSave blob = data;
        if (blob == null) {
            blob = new RunSave { runId = Guid.NewGuid().ToString("N") };
            Normalize(blob);
        }
        Data = blob;
    }

    // Writes the run to <RunKey>.json in the game folder.
    internal void SaveNow() {
        File.WriteAllText(RunKey + ".json", Json.Serialize(Data, true));
    }
}

internal static class Json {
    internal static string Serialize(object value, bool indented) {
        return JsonConvert.SerializeObject(value, indented ? Formatting.Indented : Formatting.None);
    }

    internal static T Deserialize<T>(string text) {
        return JsonConvert.DeserializeObject<T>(text);
    }
}
}
