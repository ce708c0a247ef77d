/*
 * Load publishes the log source and plugin directory as statics and reads config. It then sets
 * grip alignment and emission and registers two injected component types with IL2CPP. After that
 * it installs Harmony patches through Targets and optionally adds the decay-shadow guard and the
 * render-fault watcher. Each optional step is wrapped so that a failure only logs a warning.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;

namespace WhaleCellSkins;

[BepInPlugin("local.WhaleCellSkins", "Whale + Cell Skins", "1.0.15")]
public sealed class Plugin : BasePlugin
{
  /// <summary>
  /// Assigned at the start of Load, so other code reads null before the plugin loads.
  /// </summary>
  internal static ManualLogSource LogSource = null!;
  internal static string Root = null!;
  internal static RenderFaultWatch? Watcher;

  public override void Load()
  {
    LogSource = Log;
    Root = System.IO.Path.GetDirectoryName(typeof(Plugin).Assembly.Location)!;
    var emission = Config.Bind("Visuals", "EnableEmission", true,
      "已供电鲸鱼娘和优香 3080 的局部自发光。关闭后电桩仅以颜色表示供电。修改后重启生效。");
    var graspMode = Config.Bind("FirstPerson", "Align", Grip.Align.TopSurface,
      "TopSurface：对齐主要顶面；Centroid：对齐表面几何重心高度；Lift：使用旧版手动高度。");
    var graspOffset = Config.Bind("FirstPerson", "GripExtraCm", 0f,
      "顶面或重心对齐后微调的厘米数。");
    var graspLift = Config.Bind("FirstPerson", "GripLiftCm", Grip.DefaultLiftCm,
      "仅在 Align=Lift 时使用的手动底面高度（厘米）。");
    PalmSeat.Enabled = Config.Bind("FirstPerson", "FollowPalm", true,
      "TopSurface 模式下将显卡主顶盖对齐原版电池较高的可见表面，不移动双手。false 保留基础高度。").Value;
    // Grip settings are fixed before any patches are installed.
    Fit.ConfigureGrip(graspMode.Value, graspOffset.Value, graspLift.Value);
    Log.LogInfo("WCS " + Grip.Describe);
    Assets.SetEmission(emission.Value);
    // Injected types must be registered with IL2CPP before instances of them can be created.
    ClassInjector.RegisterTypeInIl2Cpp<BatchVisual>();
    ClassInjector.RegisterTypeInIl2Cpp<GeneratorPlates>();
    var harmony = new Harmony("local.WhaleCellSkins");
    Targets.Install(harmony);
    if (Config.Bind("Compatibility", "GuardDecayShadow", true,
        "跳过缺少渲染器的活跃尸体衰减副本，避免打断场景绘制。").Value)
    {
      // A failure here is logged and loading continues with the watcher step.
      try
      {
        DecayShadowGuard.Install(harmony);
      }
      catch (System.Exception decayShadowGuardFault)
      {
        Log.LogWarning($"Decay shadow guard unavailable: {decayShadowGuardFault.Message}");
      }
    }
    if (Config.Bind("Diagnostics", "WatchRenderFaults", true,
        "仅在指定的相机空引用异常后检查阴影绘制列表；只移除空项，其他原因仅记录。").Value)
    {
      try
      {
        // Watcher stays null if the component cannot be added.
        Watcher = AddComponent<RenderFaultWatch>();
      }
      catch (System.Exception watcherFault)
      {
        Log.LogWarning($"Render fault watcher unavailable: {watcherFault.Message}");
      }
    }
    Log.LogInfo("Ready; skin emission is controlled by [Visuals] EnableEmission in " +
                "local.WhaleCellSkins.cfg.");
  }
}
