/*
 * Subscribes to Unity's log stream and watches for one specific failure: a NullReferenceException
 * whose trace passes through RenderPipe.GatherCommands and RenderPipe.OnCameraPreCull. Observe
 * runs inside the log callback and only records state: burst counters, timestamps, the
 * shadow-renderer count at burst start, and the current camera. Update then acts on that state on
 * the next frame. It reports at most once every five seconds, removing null entries from
 * ShadowEnemyRenderer.Instances and logging the camera's pipeline data and a registry snapshot.
 * Once faults stop for over a second, it logs a burst summary and resets the counter.
 */
namespace WhaleCellSkins;

using System;
using System.Linq;
using System.Text;
using BepInEx.Logging;
using Il2CppInterop.Runtime.Attributes;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;

/// Observes the only signature reported in the crash trace.
public sealed class RenderFaultWatch : MonoBehaviour
{
  /// <summary>
  /// Components injected into IL2CPP need this pointer constructor.
  /// </summary>
  public RenderFaultWatch(IntPtr ptr) : base(ptr) { }

  private Application.LogCallback? listener;
  private bool pending;
  private float next;
  private string? cameraAtFault;
  private Camera? cameraRef;
  private int burst;
  private float burstStart;
  private float lastFault;
  /// <summary>
  /// -2 means nothing read yet or the read failed, and -1 means the list was missing.
  /// </summary>
  private int countAtFault = -2;

  private void OnEnable()
  {
    // Prevents a second subscription if OnEnable runs again without OnDisable.
    if (listener != null)
      return;
    listener = new System.Action<string, string, LogType>(Observe);
    Application.logMessageReceived += listener;
  }

  private void OnDisable()
  {
    if (listener != null)
      Application.logMessageReceived -= listener;
    listener = null;
    // Clears pending work so a later enable starts a fresh burst.
    pending = false;
    burst = 0;
  }

  internal static bool Matches(string? message, string? trace, LogType type)
  {
    // Both Exception and Error log types qualify, and all three substring checks are ordinal.
    bool exception = type == LogType.Exception || type == LogType.Error;
    return exception
      && message != null
      && message.Contains("NullReferenceException", StringComparison.Ordinal)
      && trace != null
      && trace.Contains("RenderPipe.GatherCommands", StringComparison.Ordinal)
      && trace.Contains("RenderPipe.OnCameraPreCull", StringComparison.Ordinal);
  }

  private void Observe(string message, string trace, LogType type)
  {
    if (!Matches(message, trace, type))
      return;
    float now = Time.realtimeSinceStartup;
    // The first fault of a burst records its start time and the renderer count at that moment.
    if (burst == 0)
    {
      burstStart = now;
      countAtFault = Count();
    }
    ++burst;
    lastFault = now;
    // While a report is queued or the five-second cooldown runs, faults are only counted.
    if (pending || now < next)
      return;
    pending = true;
    try
    {
      // Any failure reading the camera falls back to "unavailable" with no reference kept.
      var camera = Camera.current;
      cameraRef = camera;
      cameraAtFault = camera == null ? "unavailable" : $"{camera.name}/{camera.actualRenderingPath}";
    }
    catch { cameraRef = null; cameraAtFault = "unavailable"; }
  }

  private void Update()
  {
    if (pending)
    {
      pending = false;
      // The cooldown starts when the report is made, not at the fault.
      next = Time.realtimeSinceStartup + 5f;
      Report();
    }
    else if (burst > 0 && Time.realtimeSinceStartup - lastFault > 1f)
    {
      Plugin.LogSource.LogWarning(
        $"WCS_RENDER_BURST faults={burst} seconds={lastFault - burstStart:0.00}" +
        $" countAtStart={countAtFault} action=none");
      burst = 0;
    }
  }

  private void Report()
  {
    try
    {
      // Returns how many entries were removed, and count is the list size before removal.
      int dead = PruneNulls(out int count);
      Plugin.LogSource.LogWarning(
        $"WCS_RENDER_FAULT camera={cameraAtFault} faults={burst} " +
        $"countAtFault={countAtFault} shadowEntries={count} deadRemoved={dead} " +
        $"action={(dead > 0 ? "removed-empty-entries" : "diagnostic-only")} " +
        $"{FaultCameraData()} {Snapshot()}");
    }
    catch (Exception inspectFault)
    {
      Plugin.LogSource.LogWarning(
        $"WCS_RENDER_FAULT camera={cameraAtFault} faults={burst} countAtFault={countAtFault} " +
        $"unable to inspect registry: {inspectFault.GetType().Name}");
    }
  }

  private string FaultCameraData()
  {
    var builder = new StringBuilder("faultCameraData=");
    try
    {
      var map = RenderPipe.s_cameraData;
      if (map == null || cameraRef == null)
      {
        builder.Append("none");
        return builder.ToString();
      }
      if (!map.ContainsKey(cameraRef))
      {
        builder.Append("absent");
        return builder.ToString();
      }
      var data = map[cameraRef];
      // A present key with a null value is logged separately from a missing key.
      if (data == null)
        builder.Append("null");
      else
        builder.Append("path:").Append(data.renderingPath)
          .Append(" shadowDepth:").Append(data.usesShadowEnemyDepthTexture)
          .Append(" cmdsAdded:").Append(data.cmdsAdded)
          .Append(" frame:").Append(data.frameCount);
    }
    catch (Exception inspectFault) { builder.Append('?').Append(inspectFault.GetType().Name); }
    return builder.ToString();
  }

  internal static int PruneNulls(out int count)
  {
    var list = ShadowEnemyRenderer.Instances;
    count = list == null ? -1 : list.Count;
    // A missing list (-1) or an empty list removes nothing.
    if (count <= 0) return 0;
    int removed = 0;
    // Walks backwards so RemoveAt never shifts entries not yet visited.
    for (int index = count - 1; index >= 0; --index)
      if (list[index] == null)
      {
        list.RemoveAt(index);
        ++removed;
      }
    return removed;
  }

  private static int Count()
  {
    try
    {
      var list = ShadowEnemyRenderer.Instances;
      return list == null ? -1 : list.Count;
    }
    catch
    {
      return -2;
    }
  }

  /// <summary>
  /// Each probe has its own try, so one failing read still leaves the other fields in the line.
  /// </summary>
  internal static string Snapshot()
  {
    var builder = new StringBuilder();
    try { builder.Append("cmd=").Append(RenderPipe.s_shadowEnemyDepthCMD == null ? "missing" : "ok"); }
    catch (Exception inspectFault) { builder.Append("cmd=?").Append(inspectFault.GetType().Name); }
    try { builder.Append(" material=").Append(RenderPipe.s_shadowEnemyDepthMaterial == null ? "missing" : "ok"); }
    catch (Exception inspectFault) { builder.Append(" material=?").Append(inspectFault.GetType().Name); }
    try
    {
      var map = RenderPipe.s_cameraData;
      builder.Append(map == null ? " cameraData=none" : " cameraData=count:" + map.Count);
    }
    catch (Exception inspectFault) { builder.Append(" cameraData=?").Append(inspectFault.GetType().Name); }
    AppendEntries(builder);
    return builder.ToString();
  }

  /// <summary>
  /// Keeps this method out of IL2CPP injection, since it takes a managed StringBuilder.
  /// </summary>
  [HideFromIl2Cpp]
  private static void AppendEntries(StringBuilder builder)
  {
    var list = ShadowEnemyRenderer.Instances;
    if (list == null)
    {
      builder.Append(" entries=missing");
      return;
    }
    int count = list.Count;
    builder.Append(" entries=").Append(count).Append('[');
    for (int index = 0; index < count; ++index)
    {
      if (index > 0) builder.Append(';');
      // Lists at most eight entries and then the remainder. For example, 11 entries print 0 to 7
      // followed by ";+3".
      if (index >= 8) { builder.Append('+').Append(count - 8); break; }
      builder.Append(index).Append(':');
      var entry = list[index];
      if (entry == null)
      {
        builder.Append("null");
        continue;
      }
      try
      {
        var owner = entry.gameObject;
        builder.Append(owner == null
          ? "go=dead"
          : "go=" + owner.name + " active=" + owner.activeInHierarchy);
      }
      catch (Exception inspectFault) { builder.Append("go=?").Append(inspectFault.GetType().Name); }
      try
      {
        var renderer = entry.Renderer;
        builder.Append(renderer == null
          ? " renderer=none"
          : " renderer=ok enabled=" + renderer.enabled + " forceOff=" + renderer.forceRenderingOff);
      }
      catch (Exception inspectFault) { builder.Append(" renderer=?").Append(inspectFault.GetType().Name); }
      try { builder.Append(entry.MovingCuller == null ? " culler=none" : " culler=ok"); }
      catch (Exception inspectFault) { builder.Append(" culler=?").Append(inspectFault.GetType().Name); }
      try
      {
        bool shouldRender = entry.ShouldRender;
        builder.Append(" shouldRender=").Append(shouldRender);
      }
      catch (Exception inspectFault) { builder.Append(" shouldRender=!").Append(inspectFault.GetType().Name); }
    }
    builder.Append(']');
  }
}
