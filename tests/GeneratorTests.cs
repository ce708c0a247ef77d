/*
 * Drives the plug-in on the power generator: loading writes the settings file, patches the core's
 * Setup through Harmony and starts the render watcher, and Setup then hides the stock housing, its
 * plates and its slot shadows behind a WCS.BatchVisual copy wearing the whale art. Destroying the
 * generator must hand every renderer and shadow mesh back as found. Power status reaches the copy
 * as per-slot property blocks, glowing or, with emission off, tinting. The remaining tests feed
 * damaged art files, misfitting bounds and a renamed plate mesh, and check that each is refused
 * with its message while the model stays stock.
 */
using HarmonyLib;
using LevelGeneration;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace WhaleCellSkins.Tests;

[Collection("plug-in")]
public sealed class GeneratorTests
{
    /// <summary>
    /// A powered status for SyncStatusChanged, shared because no test changes it.
    /// </summary>
    private static readonly pPowerGeneratorState Powered = new() { status = ePowerGeneratorStatus.Powered };

    [Fact]
    public void LoadWritesTheSettingsInstallsThePatchesAndStartsTheWatcher()
    {
        // The settings file sits under BepInEx/config in the plug-in folder and must hold every
        // key with a value.
        var settings = File.ReadAllText(Path.Combine(Loaded.Folder, "BepInEx", "config", "local.WhaleCellSkins.cfg"));
        foreach (var key in new[] { "EnableEmission", "Align", "GripExtraCm", "GripLiftCm", "FollowPalm", "GuardDecayShadow", "WatchRenderFaults" })
            Assert.Contains(key + " = ", settings);
        // The Setup patch must be registered under the plug-in's Harmony id.
        Assert.Contains("local.WhaleCellSkins", Harmony.GetPatchInfo(AccessTools.Method(typeof(LG_PowerGenerator_Core), "Setup"))!.Owners);
        Assert.True(Plugin.Watcher != null && Plugin.Watcher.isActiveAndEnabled);
        Assert.Contains("Ready; ", Loaded.Log.ToString());
    }

    [Fact]
    public void SetUpGeneratorWearsTheWhaleUntilItGoes()
    {
        var generator = Prefabs.PowerGenerator();
        var model = Loaded.Child(generator, "Generator");
        var body = model.Find("g_Generator").GetComponent<MeshRenderer>();
        var plates = new[] { "g_slot", "g_lid", "display_powerindicator" }.Select(n => model.Find(n).GetComponent<MeshRenderer>()).ToArray();
        // The three shadows carry Unity's duplicate suffixes: none for the first, then " (1)" and
        // " (2)".
        var shadows = Enumerable.Range(0, 3).Select(i => model.Find("Generator_Slot_shadow_1" + (i == 0 ? "" : $" ({i})")).GetComponent<MeshFilter>()).ToArray();
        // Their meshes are kept so the test can check that destroying restores exactly these.
        var cubes = shadows.Select(s => s.sharedMesh).ToArray();

        // Setup is logged so the detach count can be read; two more frames run before the state is
        // checked.
        var log = Loaded.Logged(generator.Setup);
        Host.RunFrames(2);

        var copy = body.transform.Find("WCS.BatchVisual");
        Assert.True(body.forceRenderingOff);
        Assert.Equal("WCS.fitted.Housing", copy.GetComponent<MeshFilter>().sharedMesh.name);
        Assert.True(copy.GetComponent<MeshRenderer>().enabled);
        Assert.All(plates, p => Assert.True(p.forceRenderingOff));
        Assert.All(shadows, s => Assert.Null(s.sharedMesh));
        Assert.Contains("detached=3/3", log);

        // Destroying the generator must show the stock body and plates again and give every shadow
        // its original mesh back.
        UnityEngine.Object.Destroy(generator.gameObject);
        Assert.False(body.forceRenderingOff);
        Assert.All(plates, p => Assert.False(p.forceRenderingOff));
        Assert.Equal(cubes, shadows.Select(s => s.sharedMesh));
    }

    [Fact]
    public void PowerLightsTheWhaleOrTintsItWithoutEmission()
    {
        var generator = Prefabs.PowerGenerator();
        generator.Setup();
        var skin = Loaded.Child(generator, "Generator/g_Generator/WCS.BatchVisual").GetComponent<MeshRenderer>();
        Color Slot(int slot, string property)
        {
            var block = new MaterialPropertyBlock();
            skin.GetPropertyBlock(block, slot);
            return block.GetColor(property);
        }

        // Unpowered, slot 1 gets no glow.
        Assert.Equal(Color.black, Slot(1, "_EmissionColor"));
        generator.SyncStatusChanged(Powered, false);
        // Powered, slot 1 glows at (0.32, 0.9, 1.55), above 1 in blue, and slot 0 at 0.35 of that.
        Assert.Equal(new Color(0.32f * 0.35f, 0.9f * 0.35f, 1.55f * 0.35f, 1f), Slot(0, "_EmissionColor"));
        Assert.Equal(new Color(0.32f, 0.9f, 1.55f, 1f), Slot(1, "_EmissionColor"));

        // With emission switched off, power leaves the glow black and tints slot 1's material
        // colour by (0.32, 0.93, 1) instead; finally turns emission back on for the other tests.
        Assets.SetEmission(false);
        try
        {
            generator.SyncStatusChanged(Powered, false);
            Assert.Equal(Color.black, Slot(1, "_EmissionColor"));
            Assert.Equal(skin.sharedMaterials[1].color * new Color(0.32f, 0.93f, 1f, 1f), Slot(1, "_Color"));
            // The whale's own emission stays black: only the power block lights it.
            Assets.SetEmission(true);
            var emission = skin.sharedMaterials[1].GetColor("_EmissionColor");
            Assert.Equal((0f, 0f, 0f), (emission.r, emission.g, emission.b));
        }
        finally
        {
            Assets.SetEmission(true);
            UnityEngine.Object.Destroy(generator.gameObject);
        }
    }

    [Fact]
    public void DamagedWhaleKeepsTheStockLookAndTheNextUseTriesAgain()
    {
        var generator = Prefabs.PowerGenerator();
        var body = Loaded.Child(generator, "Generator/g_Generator");
        string log = "";
        // Only this Setup sees whale.wcm cut to its first 500 bytes; the generator must keep the
        // stock look, with a warning logged.
        Loaded.WithArt("whale.wcm", b => b[..500], () => log = Loaded.Logged(generator.Setup));

        Assert.Contains("[Warning:Whale + Cell Skins] WCS kept the stock look of generator PowerGenerator(Clone)", log);
        Assert.False(body.GetComponent<MeshRenderer>().forceRenderingOff);
        Assert.Null(body.Find("WCS.BatchVisual"));

        // The next Setup reads the intact file and applies the whale.
        Assert.Contains("Loaded whale: ", Loaded.Logged(generator.Setup));
        Assert.True(body.GetComponent<MeshRenderer>().forceRenderingOff);
        UnityEngine.Object.Destroy(generator.gameObject);
    }

    /// <summary>Offsets in whale.wcm: header, material count, first PNG, and material 1's glow.</summary>
    [Theory]
    [InlineData("header", "WCM1 header")]
    [InlineData("count", "WCM count outside limits: 0")]
    [InlineData("png-size", "Truncated PNG")]
    [InlineData("png-data", "Unity rejected PNG")]
    [InlineData("trailing", "Trailing data or no glow")]
    [InlineData("no-glow", "Trailing data or no glow")]
    public void ArtLoadRefusesADamagedFile(string damage, string reason)
    {
        // Each case breaks one spot of the array in place, except trailing, which returns a copy
        // with one extra zero byte; png, the int at offset 8 in the machine's byte order, feeds
        // the no-glow offset.
        byte[] Damage(byte[] b)
        {
            int png = BitConverter.ToInt32(b, 8);
            switch (damage)
            {
                case "header": b[3] = (byte)'2'; break;
                case "count": b[4] = 0; break;
                case "png-size": BitConverter.GetBytes(20).CopyTo(b, 8); break;
                case "png-data": b[12 + 40] ^= 0xFF; b[12 + 41] ^= 0xFF; break;
                case "trailing": return [.. b, 0];
                case "no-glow": BitConverter.GetBytes(0f).CopyTo(b, 8 + (png + 32) + 4 + png + 16); break;
            }
            return b;
        }
        // Record.Exception gives null when Create does not throw, so ?.Message is null and the
        // assertion fails.
        Loaded.WithArt("whale.wcm", Damage, () => Assert.Equal(reason, Record.Exception(() => Assets.Create(true))?.Message));
    }

    [Theory]
    [InlineData(Fit.Pose.Housing, 0, 0, 0, 0, 0, "invalid assembled geometry")]
    [InlineData(Fit.Pose.Housing, 0, 0, 0, 1, 0.9f, "principal dimension outside 5% tolerance")]
    [InlineData(Fit.Pose.Housing, 0.01f, 0, 0, 1, 1, "X center misaligned")]
    [InlineData(Fit.Pose.Housing, 0, 0.1f, 0, 1, 1, "housing floor or front clearance failed")]
    [InlineData(Fit.Pose.Carried, 0, 0, 0.01f, 1, 1, "cell axis misaligned")]
    [InlineData(Fit.Pose.Carried, 0, 0.01f, 0, 1, 1, "cell anchor misaligned")]
    [InlineData(Fit.Pose.FirstPerson, 0, -0.05f, 0, 0.05f, 1, "first-person art sinks below a measured grip anchor")]
    [InlineData(Fit.Pose.FirstPerson, 0, 0.1f, 0, 1, 1, "first-person art protrudes above the authored crown")]
    public void FitValidateRefusesAMisfit(object pose, float dx, float y, float dz, float height, float length, string reason)
    {
        // Stock: 1 long on x and z, 0.2 high, from y = −0.1; the fit is shifted and resized from it.
        var stock = new Bounds(Vector3.zero, new Vector3(1, 0.2f, 1));
        // The fit keeps the stock box unless moved by dx, y, dz or scaled on y by height and on x
        // and z by length; length 0.9 is 10% short, past the 5% tolerance, and all zeros give an
        // empty box.
        var actual = new Bounds(new Vector3(dx, y, dz), new Vector3(length, height * 0.2f, length));
        Assert.Equal(reason, Assert.Throws<InvalidOperationException>(() => Fit.Validate(stock, actual, (Fit.Pose)pose)).Message);
    }

    [Fact]
    public void PlatesRefuseAMismatchedPieceWithoutTouchingTheModel()
    {
        var generator = Prefabs.PowerGenerator();
        var model = Loaded.Child(generator, "Generator");
        var lid = model.Find("g_lid");
        lid.GetComponent<MeshFilter>().sharedMesh.name = "g_lid_v2";
        // The skin renderer comes from a second, untouched generator.
        var skin = Prefabs.PowerGenerator().transform.Find("Generator/g_Generator").GetComponent<MeshRenderer>();

        // The renamed lid must be refused before anything changes: no plates component is added,
        // the slot stays visible and the shadow keeps its mesh.
        var refusal = Assert.Throws<InvalidOperationException>(() =>
            GeneratorPlates.Apply(model, model.Find("g_slot").gameObject, lid.gameObject, skin, true));
        Assert.Equal("Unexpected generator visual: g_lid", refusal.Message);
        Assert.Null(model.GetComponent<GeneratorPlates>());
        Assert.False(model.Find("g_slot").GetComponent<MeshRenderer>().forceRenderingOff);
        Assert.NotNull(model.Find("Generator_Slot_shadow_1").GetComponent<MeshFilter>().sharedMesh);
    }
}
