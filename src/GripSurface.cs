/*
 * Measures how triangle meshes spread vertically once each is mapped by its matrix into one common
 * space. Measure walks every triangle and accumulates the Y range, the total area and the
 * area-weighted centroid height. It also accumulates an upward-facing area, which is each
 * triangle's area times the positive part of its normal's Y. Heights weighted by that upward area
 * give the mean, and Quantile turns them into the median and 90th percentile. Stats carries the
 * results, and Describe formats them for logging.
 */
namespace WhaleCellSkins;

internal static class GripSurface
{
  /// <summary>
  /// Cap on the running triangle total across all meshes, checked after each mesh's count is added.
  /// </summary>
  private const int MaxTriangles = 2000000;

  internal readonly struct Stats
  {
    /// <summary>
    /// Heights are in the space the toMesh matrices map into. The Up* values are weighted by
    /// horizontally projected area, not raw area.
    /// </summary>
    internal readonly float MinY, MaxY, Area, UpArea, UpMeanY, UpMedianY, UpP90Y, CentroidY;

    internal Stats(float minY, float maxY, float area, float upArea, float upMeanY,
                   float upMedianY, float upP90Y, float centroidY)
    {
      MinY = minY;
      MaxY = maxY;
      Area = area;
      UpArea = upArea;
      UpMeanY = upMeanY;
      UpMedianY = upMedianY;
      UpP90Y = upP90Y;
      CentroidY = centroidY;
    }

    /// <summary>
    /// A default Stats has zero areas and so reports false here.
    /// </summary>
    internal bool Measured => float.IsFinite(MinY) && float.IsFinite(MaxY) && Area > 0f
                              && UpArea > 0f;

    /// <summary>
    /// Invariant formatting keeps the decimal separator a dot whatever the machine's locale.
    /// </summary>
    internal string Describe => System.FormattableString.Invariant(
      $"minY={MinY:F6} maxY={MaxY:F6} area={Area:F5} upArea={UpArea:F5} upMean={UpMeanY:F6} upMedian={UpMedianY:F6} upP90={UpP90Y:F6} centroidY={CentroidY:F6}");
  }

  internal static Stats Measure(UnityEngine.Mesh mesh, UnityEngine.Matrix4x4 toMesh)
    => Measure(new[] { mesh }, new[] { toMesh });

  /// <summary>
  /// Each mesh pairs with the matrix at the same index, so the arrays must be equal in length and
  /// non-empty.
  /// </summary>
  internal static Stats Measure(UnityEngine.Mesh[] meshes, UnityEngine.Matrix4x4[] toMesh)
  {
    Fit.Require(meshes != null && toMesh != null && meshes.Length == toMesh.Length
                && meshes.Length > 0, "grip measurement needs one matrix per mesh");
    float minimum = float.PositiveInfinity, maximum = float.NegativeInfinity;
    double area = 0d, upArea = 0d, moment = 0d, upMoment = 0d;
    var skyHeights = new System.Collections.Generic.List<float>();
    var skyAreas = new System.Collections.Generic.List<float>();
    int triangles = 0;
    for (int m = 0; m < meshes.Length; m++)
    {
      var mesh = meshes[m];
      Fit.Require(mesh != null && mesh.isReadable && mesh.subMeshCount >= 1
                  && mesh.vertexCount >= 3, "grip measurement needs readable triangles");
      UnityEngine.Vector3[] vertices = mesh.vertices;
      int[] indices = mesh.triangles;
      Fit.Require(indices.Length % 3 == 0, "grip measurement triangle list");
      triangles += indices.Length / 3;
      Fit.Require(triangles <= MaxTriangles, "grip measurement triangle count");
      var matrix = toMesh[m];
      for (int i = 0; i < indices.Length; i += 3)
      {
        var a = matrix.MultiplyPoint3x4(vertices[indices[i]]);
        var b = matrix.MultiplyPoint3x4(vertices[indices[i + 1]]);
        var c = matrix.MultiplyPoint3x4(vertices[indices[i + 2]]);
        Fit.Require(float.IsFinite(a.y) && float.IsFinite(b.y) && float.IsFinite(c.y),
                    "non-finite art vertex");
        minimum = System.Math.Min(minimum, System.Math.Min(a.y, System.Math.Min(b.y, c.y)));
        maximum = System.Math.Max(maximum, System.Math.Max(a.y, System.Math.Max(b.y, c.y)));
        // The cross product's length is twice the triangle's area. Its direction follows the
        // winding order, so which faces count as upward depends on winding.
        var normal = UnityEngine.Vector3.Cross(b - a, c - a);
        float mag = normal.magnitude;
        // Degenerate triangles have already widened the Y range above but add no area.
        if (mag <= 1e-12f)
          continue;
        double part = mag * 0.5;
        var centroid = (a + b + c) / 3f;
        area += part;
        moment += part * centroid.y;
        // normal.y / mag is the cosine of the face's tilt from straight up, so sky is the area
        // projected onto the horizontal plane. For example, area 2 tilted 60° gives 1, while
        // downward faces clamp to 0 and are skipped.
        float sky = (float)(part * System.Math.Max(normal.y / mag, 0f));
        if (sky <= 0f)
          continue;
        upArea += sky;
        upMoment += sky * centroid.y;
        skyHeights.Add(centroid.y);
        skyAreas.Add(sky);
      }
    }
    Fit.Require(double.IsFinite(area) && double.IsFinite(upArea) && area > 0.0 && upArea > 0.0
                && skyHeights.Count > 0, "art has no upper surface");
    var sorted = skyHeights.ToArray();
    var mass = skyAreas.ToArray();
    // Sorts heights ascending and reorders the matching weights alongside them.
    System.Array.Sort(sorted, mass);
    double weightSum = 0.0;
    foreach (float weight in mass)
      weightSum += weight;
    Fit.Require(area > 0.0 && upArea > 0.0 && skyHeights.Count > 0 && weightSum > 0.0,
                "art has no upward-facing skin");
    // The weights were rounded to float, so their sum must still match the double upArea within a
    // relative 1e-6.
    Fit.Require(System.Math.Abs(weightSum - upArea) <= upArea * 1e-6 + 1e-12,
                "grip weight sum drifted");
    return new Stats(minimum, maximum, (float)area, (float)upArea,
                     (float)(upMoment / upArea),
                     Quantile(sorted, mass, weightSum, 0.5), Quantile(sorted, mass, weightSum, 0.9),
                     (float)(moment / area));
  }

  /// <summary>
  /// Returns the first sorted height at which cumulative weight reaches total·q. For heights 0.1,
  /// 0.2, 0.3 with weights 1, 1, 2 (total 4), q=0.5 targets 2 and yields 0.2, while q=0.9 targets
  /// 3.6 and yields 0.3. The final return covers rounding that leaves the sum just short.
  /// </summary>
  private static float Quantile(float[] sorted, float[] mass, double total, double q)
  {
    double target = total * q;
    double cumulative = 0.0;
    for (int i = 0; i < sorted.Length; i++)
    {
      cumulative += mass[i];
      if (cumulative >= target)
        return sorted[i];
    }
    return sorted[sorted.Length - 1];
  }
}
