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

var pickup = Prefabs.CellPickup();
pickup.Setup();
Host.RunFrames(5);
var carried = Prefabs.CellThirdPerson();
carried.OnWield();
Host.RunFrames(5);
var held = Prefabs.CellFirstPerson();
held.OnWield();
Host.RunFrames(5);
held.SetFPSRendering(false);
Host.RunFrames(5);
held.SetFPSRendering(true);
Host.RunFrames(60);
Host.Hold(KeyCode.RightControl);
Host.Hold(KeyCode.F9);
Host.RunFrames(10);
Host.Release(KeyCode.F9);
Host.Release(KeyCode.RightControl);
Host.RunFrames(10);

var camera = new GameObject("Main Camera").AddComponent<Camera>();
RenderPipe.Serve(camera);
var striker = new GameObject("Striker");
striker.AddComponent<MeshRenderer>();
striker.AddComponent<ShadowEnemyRenderer>();
var decay = new GameObject("Striker_DecayRenderer");
decay.AddComponent<ShadowEnemyRenderer>();
Host.RunFrames(300);
ShadowEnemyRenderer.Instances.Add(null!);
Host.RunFrames(100);
UnityEngine.Object.Destroy(decay);
Host.RunFrames(300);
