using System.Reflection;
using UnityEngine;
using WhaleCellSkins;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WhaleCellSkins.Tests;

/// <summary>Loads the plug-in once, as BepInEx does, in a folder of its own, and keeps its log.</summary>
public sealed class Loaded
{
    internal static readonly StringWriter Log = new();
    internal static readonly string Folder = Directory.CreateTempSubdirectory("wcs").FullName;
    internal static readonly string ArtRoot;

    static Loaded()
    {
        Console.SetOut(Log);
        Directory.SetCurrentDirectory(Folder);
        new Plugin().Load();
        ArtRoot = Plugin.Root;
    }

    /// <summary>What the plug-in logs while the action runs.</summary>
    internal static string Logged(Action action)
    {
        int mark = Log.GetStringBuilder().Length;
        action();
        return Log.GetStringBuilder().ToString(mark, Log.GetStringBuilder().Length - mark);
    }

    /// <summary>Forgets the loaded art and every fit, so the next use loads the files again.</summary>
    internal static void ForgetArt()
    {
        foreach (var (type, field) in new[] { (typeof(Assets), "Cache"), (typeof(Fit), "cache") })
            Array.Clear((Array)type.GetField(field, BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!);
    }

    /// <summary>Runs the action with Plugin.Root on a copy of the art whose named file is changed.</summary>
    internal static void WithArt(string file, Func<byte[], byte[]> change, Action action)
    {
        var root = Directory.CreateTempSubdirectory("wcs-art").FullName;
        foreach (var art in new[] { "whale.wcm", "gpu.wcm" })
        {
            var bytes = File.ReadAllBytes(Path.Combine(ArtRoot, art));
            File.WriteAllBytes(Path.Combine(root, art), art == file ? change(bytes) : bytes);
        }
        ForgetArt();
        Plugin.Root = root;
        try { action(); }
        finally { Plugin.Root = ArtRoot; ForgetArt(); Directory.Delete(root, true); }
    }

    internal static Transform Child(Component item, string path) => item.transform.Find(path);
}

[CollectionDefinition("plug-in")]
public sealed class PluginCollection : ICollectionFixture<Loaded> { }
