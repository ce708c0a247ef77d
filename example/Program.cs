// Plays the host: BepInEx's loader constructs the plug-in and calls Load, then the game runs.
// The output is the plug-in's log; its settings are in BepInEx/config/local.WhaleCellSkins.cfg.
using LevelGeneration;
using UnityEngine;

new WhaleCellSkins.Plugin().Load();

var generator = Prefabs.PowerGenerator();
generator.Setup();
Host.RunFrames(10);
generator.SyncStatusChanged(new pPowerGeneratorState { status = ePowerGeneratorStatus.Powered }, false);
Host.RunFrames(10);
