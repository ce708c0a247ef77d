using BepInEx.Logging;

namespace WhaleCellSkins;

/// Seats the first-person, artist-authored GPU graphics on the original cell grip.
internal static class PalmSeat
{
  private const float Scale = 0.72f;
  internal static bool Enabled;

  /// <summary>
  /// Needs the WCS.BatchVisual child and the authored left grip. Throws if the grip's position
  /// relative to body differs from the measured point.
  /// </summary>
  internal static void Bind(UnityEngine.Transform body, UnityEngine.Transform graphics,
                            Item item, string phase)
  {
    var visual = body.Find("WCS.BatchVisual");
    Fit.Require(visual != null && visual.GetComponent<BatchVisual>() != null,
                "FP private renderer missing");
    var grip = graphics.Find("Generator_Cell_GripAlign/LeftHand");
    Fit.Require(grip != null, "FP authored left grip missing");
    var fit = Fit.Relative(graphics, body).inverse * Fit.Relative(graphics, grip);
    Fit.Require(Fit.Near(fit.MultiplyPoint3x4(UnityEngine.Vector3.zero),
                         new UnityEngine.Vector3(Grip.LeftHandMeshX, Grip.LeftHandAnchorMeshY, Grip.LeftHandMeshZ)),
                "FP grip geometry changed");
    var mesh = visual.GetComponent<UnityEngine.MeshFilter>().sharedMesh;
    var bounds = mesh.bounds;
    // Only meshes that Fit.Owned returns a product for are accepted; any other mesh throws.
    var product = Fit.Owned(mesh) ?? throw new System.InvalidOperationException("Not our FP mesh");
    var originalBounds = product.Original;
    var center = originalBounds.center - bounds.center * Scale;
    // Aligns the scaled bounds to the original bounds' centre, then shifts x by a quarter of the
    // width difference.
    center.x -= (originalBounds.size.x - bounds.size.x * Scale) * 0.25f;
    // Height of the upward median surface after the product's shift and scale, and then the
    // global Scale.
    float surfaceY = Scale * (product.Shift + product.Surface.UpMedianY
                                            * product.Scale);
    bool top = Enabled && Grip.Mode == Grip.Align.TopSurface;
    // In top mode the median surface lands at the stock height. Example: ExtraCm 0 and
    // surfaceY 0.05 give center.y ≈ 0.0717.
    center.y = top ? Grip.StockUpP90MeshY + Grip.ExtraCm / Grip.CmPerMesh - surfaceY
                   : product.Shift * 0.27999997f;
    visual.localScale = Scale * UnityEngine.Vector3.one;
    visual.localRotation = UnityEngine.Quaternion.identity;
    visual.localPosition = center;
    Plugin.LogSource.LogInfo($"WCS_FP_GRIP phase={phase} mode=native-lid scale={Scale:F2} " +
                             $"artOnly=True topMeshY={surfaceY + center.y:F5} " +
                             $"stockP90={Grip.StockUpP90MeshY:F5}");
  }

  /// <summary>
  /// Lowest mesh-space y where a vertical line through (x, z) hits a triangle. Triangles seen
  /// edge-on from above are skipped, and the result is PositiveInfinity when nothing is hit.
  /// </summary>
  internal static float Underside(UnityEngine.Mesh mesh, float x, float z)
  {
    UnityEngine.Vector3[] vertices = mesh.vertices;
    int[] indices = mesh.triangles;
    float y = float.PositiveInfinity;
    for (int i = 0; i < indices.Length; i += 3)
    {
      var a = vertices[indices[i]];
      var e1 = vertices[indices[i + 1]] - a;
      var e2 = vertices[indices[i + 2]] - a;
      float denominator = e1.x * e2.z - e1.z * e2.x;
      if (System.Math.Abs(denominator) < 1e-10f)
        continue;
      float dx = x - a.x, dz = z - a.z;
      float u = (dx * e2.z - dz * e2.x) / denominator;
      float v = (e1.x * dz - e1.z * dx) / denominator;
      if (u >= 0f && v >= 0f && u + v <= 1f)
        y = System.Math.Min(y, a.y + u * e1.y + v * e2.y);
    }
    return y;
  }
}
