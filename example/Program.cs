// The start: the host's part around the plug-in and no more. It creates the game's console, loads RenneTo
// through the loader as the game would, raises the game's load event, then hands each typed line to the console.
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

Paths.ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
var console = new GameObject("Console").AddComponent<RoR2.Console>();
Chainloader.LoadPlugin(typeof(RenneTo.Plugin));
RoR2.RoR2Application.onLoad?.Invoke();
string line;
while ((line = System.Console.ReadLine()) != null) console.SubmitCmd(line);
