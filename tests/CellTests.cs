/*
 * Exercises the plug-in's swap of the generator cell's look: the game's renderer on
 * g_Generator_Cell is forced off and a child named WCS.BatchVisual draws fitted art in its place,
 * for the pickup, third-person and first-person cells. Each test builds a prefab, triggers the
 * game's own entry point (Setup or OnWield) and then reads both renderers, the fitted mesh's name
 * and the log. Other tests feed hand-made inputs straight to the grip solver, the surface measurer
 * and the first-person material builder. All share the plug-in collection, so they run one at a
 * time against the same loaded plug-in and destroy what they build.
 */
using UnityEngine;
using Xunit;

namespace WhaleCellSkins.Tests;

[Collection("plug-in")]
public sealed class CellTests
{
    private static MeshRenderer Stock(Transform body) => body.GetComponent<MeshRenderer>();
    /// <summary>
    /// Assumes the copy exists; Find gives null otherwise and GetComponent then fails with a null
    /// reference.
    /// </summary>
    private static MeshRenderer Copy(Transform body) => body.Find("WCS.BatchVisual").GetComponent<MeshRenderer>();

    [Fact]
    public void PickupWearsTheGpuAndStaysHiddenWhenTheGameShowsIt()
    {
        var pickup = Prefabs.CellPickup();
        var body = Loaded.Child(pickup, "g_Generator_Cell");
        pickup.Setup();
        Assert.Equal("WCS.fitted.Ground", Copy(body).GetComponent<MeshFilter>().sharedMesh.name);
        Assert.True(Stock(body).forceRenderingOff && Copy(body).enabled);

        // Plays the game showing the stock mesh again; within one frame the plug-in must have
        // forced it off once more and kept the copy on.
        Stock(body).forceRenderingOff = false;
        Host.RunFrames(1);
        Assert.True(Stock(body).forceRenderingOff && Copy(body).enabled);
        UnityEngine.Object.Destroy(pickup.gameObject);
    }

    [Fact]
    public void ThirdPersonCellWearsTheGpu()
    {
        var carried = Prefabs.CellThirdPerson();
        var body = Loaded.Child(carried, "g_Generator_Cell");
        carried.OnWield();
        Assert.Equal("WCS.fitted.Carried", Copy(body).GetComponent<MeshFilter>().sharedMesh.name);
        Assert.True(Stock(body).forceRenderingOff && Copy(body).enabled);
        UnityEngine.Object.Destroy(carried.gameObject);
    }

    [Fact]
    public void FirstPersonCellGetsItsMaterialsGripAndSeat()
    {
        var held = Prefabs.CellFirstPerson();
        var body = Loaded.Child(held, "Generator_Cell/g_Generator_Cell");
        held.OnWield();
        var copy = Copy(body);
        // Owned hands back the record for a mesh the plug-in fitted; the ! asserts the copy's mesh
        // has one.
        var product = Fit.Owned(copy.GetComponent<MeshFilter>().sharedMesh)!;

        Assert.All((Material[])copy.sharedMaterials, m => Assert.StartsWith("WCS.fp.", m.name));
        Assert.StartsWith("WCS.fp.print.gpu.", copy.sharedMaterials[0].GetTexture("_MainTex").name);
        Assert.Equal(Grip.Stamp, product.Stamp);
        // Solve without alignment arguments must reproduce the shift the copy was built with,
        // tying the copy to the default grip settings.
        Assert.Equal(Grip.Solve(product.Original, product.Surface, product.Scale).Shift, product.Shift);
        // Seated: the art's median top lands on the stock cell's upper surface.
        Assert.Equal(Vector3.one * 0.72f, copy.transform.localScale);
        // The art's upward median height is moved by the shift, scaled by the fit, then by the
        // copy's 0.72 and added to its local y; the sum must be 0.12167752 to five places.
        Assert.Equal(0.12167752f, copy.transform.localPosition.y + 0.72f * (product.Shift + product.Surface.UpMedianY * product.Scale), 5);
        UnityEngine.Object.Destroy(held.gameObject);
    }

    [Fact]
    public void RenderingSwitchReachesTheFirstPersonMaterials()
    {
        var held = Prefabs.CellFirstPerson();
        held.OnWield();
        var copy = Copy(Loaded.Child(held, "Generator_Cell/g_Generator_Cell"));

        // Turning first-person rendering off must be logged with both material slots corrected,
        // and every copy material must end with the keyword off and the float at zero.
        Assert.Contains("WCS_FP_SWITCH enabled=False activeSlots=2 corrected=2", Loaded.Logged(() => held.SetFPSRendering(false)));
        Assert.All((Material[])copy.sharedMaterials, m => Assert.False(m.IsKeywordEnabled("ENABLE_FPS_RENDERING") || m.GetFloat("_EnableFPSRendering") != 0));
        // Turning it back on must re-enable the keyword on every material.
        held.SetFPSRendering(true);
        Assert.All((Material[])copy.sharedMaterials, m => Assert.True(m.IsKeywordEnabled("ENABLE_FPS_RENDERING")));
        UnityEngine.Object.Destroy(held.gameObject);
    }

    [Fact]
    public void RightCtrlF9ShowsTheStockCellWhileHeld()
    {
        var held = Prefabs.CellFirstPerson();
        held.OnWield();
        var body = Loaded.Child(held, "Generator_Cell/g_Generator_Cell");
        Host.Hold(KeyCode.RightControl);
        Host.Hold(KeyCode.F9);
        // One frame with both keys held switches to the stock cell and logs the camera the item is
        // drawn by.
        var log = Loaded.Logged(() => Host.RunFrames(1));
        Host.Release(KeyCode.F9);
        Host.Release(KeyCode.RightControl);
        Assert.Contains("WCS_FP_AB stock=True itemCamera=FPItemCamera", log);
        Assert.False(Stock(body).forceRenderingOff || Copy(body).enabled);

        // With the keys released, the next frame hides the stock renderer again and re-enables the
        // copy.
        Host.RunFrames(1);
        Assert.True(Stock(body).forceRenderingOff && Copy(body).enabled);
        UnityEngine.Object.Destroy(held.gameObject);
    }

    [Theory]
    [InlineData(Grip.Align.TopSurface, 0f, 0f, 0.1f, 0.025175686f, false)]
    [InlineData(Grip.Align.Centroid, 0f, 0f, 0.1f, -0.013165322f, false)]
    [InlineData(Grip.Align.Lift, 0f, 8f, 0.1f, -0.00027259f, false)]
    [InlineData(Grip.Align.Lift, 0f, -30f, 0.1f, -0.042305492f, true)]      // lift clamped to −3, then up to the hand anchor
    [InlineData(Grip.Align.TopSurface, 100f, 0f, 0.1f, 0.05525699f, true)] // extra clamped to 6, then down to the crown
    [InlineData(Grip.Align.TopSurface, 0f, 0f, 0.3f, -0.09352425f, true)]  // no window: the midpoint
    public void GripSolveAimsClampsAndPins(object align, float extraCm, float liftCm, float artHeight, float shift, bool pinned)
    {
        // A default Bounds is a point at the origin, so encapsulating the cell's two corners gives
        // the box over both, widened to the origin should it lie outside.
        var stock = new Bounds();
        stock.Encapsulate(Prefabs.CellMin);
        stock.Encapsulate(Prefabs.CellMax);
        // The art statistics are the same in every row except artHeight, so each outcome comes
        // from the alignment, the two centimetre settings and that height, at scale 1.
        var art = new GripSurface.Stats(0f, artHeight, 1f, 1f, 0.05f, 0.06f, 0.09f, 0.04f);
        var solution = Grip.Solve(stock, art, 1f, (Grip.Align)align, extraCm, liftCm);
        Assert.Equal(shift, solution.Shift, 5);
        Assert.Equal(pinned, solution.Pinned);
    }

    [Fact]
    public void GripSurfaceWeighsUpwardAreaForTheMedianAndP90()
    {
        // Upward triangles at heights 1, 2 and 3 with areas 1, 1 and 2, and one facing down at 0.
        var vertices = new List<Vector3>();
        // For up, the cross product of the edges to (0,y,b) and (a,y,0) is (0, ab, 0), facing +y;
        // the other winding faces −y. Legs a and b give area ab/2.
        void Flat(float y, float a, float b, bool up) => vertices.AddRange(up
            ? new[] { new Vector3(0, y, 0), new Vector3(0, y, b), new Vector3(a, y, 0) }
            : new[] { new Vector3(0, y, 0), new Vector3(a, y, 0), new Vector3(0, y, b) });
        Flat(1, 1, 2, true); Flat(2, 2, 1, true); Flat(3, 2, 2, true); Flat(0, 4, 4, false);
        var mesh = new Mesh { vertices = vertices.ToArray() };
        mesh.triangles = Enumerable.Range(0, vertices.Count).ToArray();

        var stats = GripSurface.Measure(mesh, Matrix4x4.identity);
        // Upward area is 1+1+2 = 4 of a total 12 with the 8 facing down; half of 4 is reached at
        // height 2, 90% (3.6) only at height 3, and the downward triangle sets MinY to 0.
        Assert.Equal((2f, 3f, 4f, 12f, 0f, 3f), (stats.UpMedianY, stats.UpP90Y, stats.UpArea, stats.Area, stats.MinY, stats.MaxY));
    }

    [Fact]
    public void FirstPersonMaterialsDarkenThePrintTintWithoutAlbedoAndCapTheGlow()
    {
        var bright = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "bright" };
        bright.SetPixels32(Enumerable.Repeat(new Color32(255, 100, 0, 7), 4).ToArray());
        var printed = new Material(Shader.Find("Standard")) { mainTexture = bright };
        var plain = new Material(Shader.Find("Standard")) { color = new Color(0.5f, 0.5f, 0.5f, 1f) };
        var held = Prefabs.CellFirstPerson();
        var body = Loaded.Child(held, "Generator_Cell/g_Generator_Cell");

        var bound = FpChildMaterial.Build(Stock(body), [printed, plain], out var note)!;
        var print = (Texture2D)bound[0].GetTexture("_MainTex");
        // Red 255 and green 100 both come out at about 0.57 of their value (145, 57), blue stays 0
        // and alpha 7 is kept.
        Assert.Equal(new Color32(145, 57, 0, 7), print.pixels[0]);
        // Building also leaves the source texture unreadable, so reading it afterwards throws.
        Assert.Throws<InvalidOperationException>(() => bright.GetPixels32());
        // The plain material, with no albedo texture, is given a generated tint texture whose name
        // carries the colour; the note counts one of two as tinted.
        Assert.Equal("WCS.fp.tint.262626FF", bound[1].GetTexture("_MainTex").name);
        Assert.Contains("tinted=1/2", note);
        // 1.5 gives 0.45 and 3 gives 0.6, the cap on the glow that the test name refers to.
        Assert.Equal(0.45f, FpChildMaterial.FpGain(1.5f), 5);
        Assert.Equal(0.6f, FpChildMaterial.FpGain(3f));

        // Applies holds for the first-person body wearing its own material; the pickup's cell and
        // the body after its material is swapped for plain both give false.
        Assert.True(FpChildMaterial.Applies(body, Stock(body)));
        var pickup = Prefabs.CellPickup();
        Assert.False(FpChildMaterial.Applies(Loaded.Child(pickup, "g_Generator_Cell"), Stock(Loaded.Child(pickup, "g_Generator_Cell"))));
        Stock(body).sharedMaterial = plain;
        Assert.False(FpChildMaterial.Applies(body, Stock(body)));
        UnityEngine.Object.Destroy(held.gameObject);
        UnityEngine.Object.Destroy(pickup.gameObject);
    }

    /// <summary>
    /// The copy's enabled state follows the stock renderer's forced-off state at wield time, and
    /// destroying the copy must put that state back as the game had it, hidden or not.
    /// </summary>
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void BatchVisualGivesTheStockRendererItsOwnStateBack(bool hiddenByTheGame)
    {
        var carried = Prefabs.CellThirdPerson();
        var body = Loaded.Child(carried, "g_Generator_Cell");
        Stock(body).forceRenderingOff = hiddenByTheGame;
        carried.OnWield();
        Assert.Equal(!hiddenByTheGame, Copy(body).enabled);

        UnityEngine.Object.Destroy(body.Find("WCS.BatchVisual").gameObject);
        Assert.Equal(hiddenByTheGame, Stock(body).forceRenderingOff);
        UnityEngine.Object.Destroy(carried.gameObject);
    }
}
