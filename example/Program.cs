// Does the host's part for one game start: BepInEx creates the plug-in and Unity calls its Awake in
// the game folder, then the RPG mod's store starts a run (Use) and saves it (SaveNow).
// Usage: <game folder> <ownerId> <runKey> [run file]; with no run file, a new run starts.
using System;
using System.IO;
using System.Reflection;
using RepoRPG;
using RepoRPGKeepProgress;

if (args.Length < 3) {
    Console.Error.WriteLine("usage: dotnet run --project example -- <game folder> <ownerId> <runKey> [run file]");
    return 2;
}
RunSave data = args.Length > 3 ? Json.Deserialize<RunSave>(File.ReadAllText(args[3])) : null;
Directory.CreateDirectory(args[0]);
Directory.SetCurrentDirectory(args[0]);

var plugin = new KeepProgressPlugin();
typeof(KeepProgressPlugin).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(plugin, null);

var store = new RunStore();
store.Use(args[1], args[2], data);
store.SaveNow();
Console.WriteLine(Json.Serialize(store.Data, true));
return 0;
