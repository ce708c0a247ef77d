/*
 * Checks the shadow renderer guard and the render fault watcher through RenderPipe with a live
 * camera. Null entries pushed into ShadowEnemyRenderer.Instances make the pipe's pre-cull throw,
 * and the tests read what the watcher then logs, prunes and lists. The constructor serves the
 * camera and runs frames so each test starts with no report pending, and Dispose takes the camera
 * back out. The shared plug-in collection keeps these tests from running alongside the others.
 */
using UnityEngine;
using Xunit;

namespace WhaleCellSkins.Tests;

[Collection("plug-in")]
public sealed class RenderTests : IDisposable
{
    private readonly Camera camera = new GameObject("Main Camera").AddComponent<Camera>();

    public RenderTests()
    {
        RenderPipe.Serve(camera);
        Host.RunFrames(300); // past the watcher's cooldown and any burst
    }

    public void Dispose()
    {
        // Drops the camera's RenderPipe data so later tests start without it.
        RenderPipe.s_cameraData.Remove(camera);
        UnityEngine.Object.Destroy(camera.gameObject);
    }

    private static ShadowEnemyRenderer Enemy(string name, bool withRenderer)
    {
        var go = new GameObject(name);
        // Leaving the renderer out gives the bare case the guard must not handle.
        if (withRenderer) go.AddComponent<MeshRenderer>();
        return go.AddComponent<ShadowEnemyRenderer>();
    }

    [Fact]
    public void GuardAnswersFalseForTheDecayCopyAndLeavesTheRestToTheGame()
    {
        var decay = Enemy("Striker_DecayRenderer", false);
        var enemy = Enemy("Striker", true);
        var bare = Enemy("Striker", false);
        // The decay copy, named with _DecayRenderer and without a renderer, is answered false and
        // logged.
        Assert.Contains("WCS_DECAY_SHADOW_SKIP go=Striker_DecayRenderer renderer=none", Loaded.Logged(() => Assert.False(decay.ShouldRender)));
        Assert.True(enemy.ShouldRender);
        // An ordinary enemy without a renderer is left to the game, which throws.
        Assert.Throws<NullReferenceException>(() => bare.ShouldRender);
        bare.gameObject.SetActive(false);
        decay.gameObject.SetActive(false);
        // Once inactive, the decay copy is no longer answered by the guard and throws like the
        // rest.
        Assert.Throws<NullReferenceException>(() => decay.ShouldRender);
        foreach (var e in new[] { decay, enemy, bare }) UnityEngine.Object.Destroy(e.gameObject);
    }

    [Fact]
    public void WatcherPrunesAnEmptyEntryAndReportsTheFault()
    {
        var enemy = Enemy("Striker", true);
        // A null entry makes the pre-cull throw; the report counts two entries at the fault and
        // one removed, and the list keeps only the live enemy.
        ShadowEnemyRenderer.Instances.Add(null!);
        var log = Loaded.Logged(() => Host.RunFrames(60));

        Assert.Contains("WCS_RENDER_FAULT camera=Main Camera/DeferredShading faults=1 countAtFault=2 shadowEntries=2 deadRemoved=1 " +
            "action=removed-empty-entries faultCameraData=path:DeferredShading", log);
        Assert.Contains("cmd=ok material=ok cameraData=count:1 entries=1[0:go=Striker active=True renderer=ok", log);
        Assert.Contains("WCS_RENDER_BURST faults=1 ", log);
        Assert.Equal(new[] { enemy }, ShadowEnemyRenderer.Instances);
        UnityEngine.Object.Destroy(enemy.gameObject);
    }

    /// <summary>
    /// Only a NullReferenceException logged as exception or error whose trace holds both
    /// GatherCommands and OnCameraPreCull matches; '|' stands for a line break.
    /// </summary>
    [Theory]
    [InlineData("NullReferenceException: x", LogType.Exception, "RenderPipe.GatherCommands|RenderPipe.OnCameraPreCull", true)]
    [InlineData("NullReferenceException: x", LogType.Error, "RenderPipe.GatherCommands|RenderPipe.OnCameraPreCull", true)]
    [InlineData("NullReferenceException: x", LogType.Warning, "RenderPipe.GatherCommands|RenderPipe.OnCameraPreCull", false)]
    [InlineData("ArgumentException: x", LogType.Exception, "RenderPipe.GatherCommands|RenderPipe.OnCameraPreCull", false)]
    [InlineData("NullReferenceException: x", LogType.Exception, "RenderPipe.OnCameraPreCull", false)]
    [InlineData("NullReferenceException: x", LogType.Exception, "RenderPipe.GatherCommands", false)]
    public void WatcherMatchesOnlyTheRenderPipeNullReference(string message, LogType type, string trace, bool matches) =>
        Assert.Equal(matches, RenderFaultWatch.Matches(message, trace.Replace('|', '\n'), type));

    [Fact]
    public void PruneRemovesOnlyEmptyEntriesFromTheEnd()
    {
        var (a, b) = (Enemy("a", true), Enemy("b", true));
        // The list becomes null, null, a, null, b: five entries, three removed, the live ones kept
        // in order.
        ShadowEnemyRenderer.Instances.InsertRange(0, new ShadowEnemyRenderer[] { null!, null! });
        ShadowEnemyRenderer.Instances.Insert(3, null!);
        Assert.Equal(3, RenderFaultWatch.PruneNulls(out int count));
        Assert.Equal(5, count);
        Assert.Equal(new[] { a, b }, ShadowEnemyRenderer.Instances);
        UnityEngine.Object.Destroy(a.gameObject);
        UnityEngine.Object.Destroy(b.gameObject);
    }

    [Fact]
    public void WatcherReportsOncePerFiveSecondsAndStartsEachBurstAfresh()
    {
        ShadowEnemyRenderer.Instances.Add(null!);
        Host.RunFrames(10);
        // This entry faults every frame until the next report, 5 seconds after the first, prunes it.
        ShadowEnemyRenderer.Instances.Add(null!);
        var cooling = Loaded.Logged(() => Host.RunFrames(200));
        var after = Loaded.Logged(() => Host.RunFrames(100));
        Assert.DoesNotContain("WCS_RENDER_FAULT", cooling);
        Assert.Contains("WCS_RENDER_FAULT camera=Main Camera/DeferredShading faults=243 ", after);
        Assert.Contains("WCS_RENDER_BURST faults=243 ", after);

        // After a full quiet period, a new fault is reported at once, its count starting again at
        // 1.
        Host.RunFrames(300);
        ShadowEnemyRenderer.Instances.Add(null!);
        Assert.Contains("WCS_RENDER_FAULT camera=Main Camera/DeferredShading faults=1 ", Loaded.Logged(() => Host.RunFrames(2)));
    }

    [Fact]
    public void SnapshotListsAtMostEightEntries()
    {
        // Eleven enemies: the snapshot writes entries 0 to 7 in full and ends with +3 for the
        // rest.
        var enemies = Enumerable.Range(0, 11).Select(i => Enemy("e" + i, true)).ToArray();
        Assert.EndsWith(" entries=11[0:go=e0 active=True renderer=ok enabled=True forceOff=False culler=none shouldRender=True;" +
            string.Join(";", Enumerable.Range(1, 7).Select(i => $"{i}:go=e{i} active=True renderer=ok enabled=True forceOff=False culler=none shouldRender=True")) +
            ";+3]", RenderFaultWatch.Snapshot());
        foreach (var e in enemies) UnityEngine.Object.Destroy(e.gameObject);
    }
}
