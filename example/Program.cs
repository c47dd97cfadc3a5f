// The start: does the loader's part in the stand-in host and no more. It chooses the root folder, loads
// the stand-in game's content, creates a GameObject with Plugin as the loader does, steps frames until
// Start and the Greedy Ascent initialisation are done, and prints the plug-in's log.
using System;
using System.IO;
using System.Linq;
using BingBongContracts;
using StandIn;
using UnityEngine;

Host.RootFolder = Path.GetFullPath(args.Length > 0 ? args[0] : "run");
Console.WriteLine("Root folder: " + Host.RootFolder);
GameContent.Load();
string catalog = Path.Combine(BepInEx.Paths.ConfigPath, "BingBongContracts", "CatalogItems.csv");
bool catalogExisted = File.Exists(catalog);

var manager = new GameObject("BepInEx_Manager");
UnityEngine.Object.DontDestroyOnLoad(manager);
manager.AddComponent<Plugin>();

bool ready = Host.StepUntil(() => Host.Log.Any(line => line.Contains("Registered Greedy ascent")), 600);
Host.Step(10);
Console.WriteLine((catalogExisted ? "Catalog read as it stands from " : "Catalog copied out of the assembly to ") + catalog +
    " (" + (File.ReadAllLines(catalog).Length - 1) + " rows).");
Console.WriteLine(ItemDatabase.TryGetItem(65000, out Item gift)
    ? "Item database holds " + gift.gameObject.name + " (id 65000)."
    : "The gift item is not in the item database.");
Console.WriteLine(ready ? "Start and the Greedy Ascent initialisation are done." : "The Greedy Ascent did not initialise.");
Console.WriteLine(Host.Exceptions.Count == 0 ? "No exception." : Host.Exceptions.Count + " exception(s).");
return ready && Host.Exceptions.Count == 0 ? 0 : 1;
