/*
 * Builds and caches one combined mesh per pose from the authored art, scaled and placed to match a
 * stock bounding box. Prepare instantiates an inactive art root through Assets and maps every part
 * into the root frame with a ±90° X rotation. It then measures the combined bounds, picks a
 * uniform scale from one principal axis, and positions the result by pose rules; the first-person
 * pose takes its vertical shift from Grip and GripSurface. The combined mesh must pass Validate
 * before it enters a four-slot cache indexed by Pose. Grip settings go through Set, which refuses
 * once a first-person product is cached.
 */
using System;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Rendering;

namespace WhaleCellSkins;

// Fit turns the authored art into one bounded, combined mesh per pose. It never changes prefabs or
// animates; every combined mesh is validated against the stock bounds before it is cached.
internal static class Fit
{
    internal enum Pose { Housing, Carried, Ground, FirstPerson }
    internal const float DefaultGripLiftCm = Grip.DefaultLiftCm;
    internal sealed record Product(Mesh Mesh, Material[] Materials, Bounds Original,
        float Scale, float Lift, GripSurface.Stats Surface, float Shift, string Stamp);
    /// <summary>
    /// One slot per Pose value, indexed by casting the enum, so the four entries match the four
    /// poses.
    /// </summary>
    private static readonly Product[] cache = new Product[4];
    internal static Product? Owned(Mesh mesh)
    {
        // Lets callers tell whether a mesh is one of the cached products; any other mesh gives
        // null.
        foreach (Product? p in cache) if (p is not null && p.Mesh == mesh) return p;
        return null;
    }
    internal static void Require(bool good, string reason)
    { if (!good) throw new InvalidOperationException(reason); }
    // Grip settings can change only before the first-person fit is cached.
    internal static void ConfigureGrip(float liftCentimeters) { Set(Grip.Align.Lift, 0f, liftCentimeters); }
    /// <summary>
    /// Changes alignment and extra distance while keeping whatever lift was last requested.
    /// </summary>
    internal static void ConfigureGrip(Grip.Align align, float extraCentimeters) { Set(align, extraCentimeters,
        Grip.RequestedLiftCm); }
    internal static void ConfigureGrip(Grip.Align align, float extraCentimeters, float liftCentimeters)
        => Set(align, extraCentimeters, liftCentimeters);
    private static void Set(Grip.Align align, float extraCentimeters, float liftCentimeters)
    {
        // Only the first-person slot matters here, because only that pose reads grip settings.
        if (cache[(int)Pose.FirstPerson] is not null)
            throw new InvalidOperationException("Grip is set only at startup");
        Grip.Configure(align, extraCentimeters, liftCentimeters);
    }
    /// <summary>
    /// Once first-person is cached this reports the solved lift stored in Product.Lift; before that
    /// it predicts it: the clamped request in Lift mode, else the default.
    /// </summary>
    internal static float AppliedGripLiftCm => cache[(int)Pose.FirstPerson]?.Lift
        ?? (Grip.Mode == Grip.Align.Lift ? Grip.ClampLift(Grip.RequestedLiftCm) : DefaultGripLiftCm);
    /// <summary>
    /// Offset from the default lift, so an applied lift equal to the default gives 0.
    /// </summary>
    internal static float AppliedGripExtraCm => AppliedGripLiftCm - DefaultGripLiftCm;
    internal static Grip.Align GripMode => Grip.Mode;
    // --- geometry helpers ---
    private static bool Finite(Vector3 v) => float.IsFinite(v.x) && float.IsFinite(v.y) && float.IsFinite(v.z);
    /// <summary>
    /// Squared distance below 1e-8 means the points lie within 1e-4 units of each other.
    /// </summary>
    internal static bool Near(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-8f;
    // Evidence must be unambiguous, so every number is fixed-culture.
    internal static string V(Vector3 v) => FormattableString.Invariant($"({v.x:F6},{v.y:F6},{v.z:F6})");
    internal static string Describe(Bounds b) => $"sizeXYZ={V(b.size)} center={V(b.center)} min={V(b.min)} max={V(b.max)}";
    /// <summary>
    /// Walks up from child, left-multiplying each local TRS, so the result maps child-local points
    /// into ancestor space; identity if child is ancestor, and a throw if the walk passes the scene
    /// root.
    /// </summary>
    internal static Matrix4x4 Relative(Transform ancestor, Transform child)
    {
        var m = Matrix4x4.identity;
        for (; child != ancestor; child = child.parent)
        {
            Require(child != null, "measurement frame is not an ancestor");
            m = Matrix4x4.TRS(child.localPosition, child.localRotation, child.localScale) * m;
        }
        return m;
    }
    /// <summary>
    /// Bit 0 of i picks the x sign, bit 1 y, bit 2 z; for example i=5 gives corner (+x,-y,+z). All
    /// eight transformed corners are enclosed, which covers any rotation.
    /// </summary>
    internal static Bounds Box(Matrix4x4 m, Bounds b)
    {
        Vector3 c = b.center, e = b.extents;
        var o = new Bounds(m.MultiplyPoint3x4(c), Vector3.zero);
        for (int i = 0; i < 8; i++)
        {
            Vector3 p = m.MultiplyPoint3x4(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y,
                (i & 4) == 0 ? -e.z : e.z));
            Require(Finite(p), "non-finite mesh bound");
            o.Encapsulate(p);
        }
        return o;
    }
    internal static Product Prepare(Bounds stock, Pose pose)
    {
        // A cached product must have been built against the same stock bounds, or Prepare throws
        // instead of rebuilding. A first-person product is also rebuilt when Grip.Stamp has
        // changed.
        Product? cached = cache[(int)pose];
        if (cached is not null && cached.Mesh != null)
        {
            Require(Near(cached.Original.center, stock.center) && Near(cached.Original.size, stock.size), "stock bound changed");
            if (pose != Pose.FirstPerson || cached.Stamp == Grip.Stamp) return cached;
            cache[(int)pose] = null;
        }
        bool housing = pose == Pose.Housing;
        GameObject? root = null;
        Mesh? fitted = null;
        try
        {
            root = Assets.Create(housing);
            Require((root != null && root.transform.parent == null), "no independent art root");
            // Kept inactive, since the art is only read for geometry and then destroyed.
            root!.SetActive(false);
            var filters = root.GetComponentsInChildren<MeshFilter>(true); Require(filters.Length > 0, "empty art");
            var rotation = Quaternion.Euler(housing ? 90f : -90f, 0, 0);
            var basis = Matrix4x4.TRS(Vector3.zero, rotation, Vector3.one);
            var parts = new CombineInstance[filters.Length]; var materials = new Material[filters.Length];
            var local = new Matrix4x4[filters.Length]; var meshes = new Mesh[filters.Length];
            Bounds raw = default;
            for (int i = 0; i < filters.Length; i++)
            {
                MeshFilter filter = filters[i]; MeshRenderer? renderer = filter.GetComponent<MeshRenderer>(); Mesh? mesh = filter.sharedMesh;
                // Each part needs exactly one submesh, because every part becomes one submesh of
                // the result and shares its index with materials.
                Require(mesh != null && mesh.isReadable && mesh.subMeshCount == 1 && mesh.vertexCount >= 3 &&
                    renderer != null && renderer.enabled && renderer.sharedMaterial != null, "missing/unreadable art part");
                materials[i] = renderer!.sharedMaterial;
                local[i] = basis * Relative(root.transform, filter.transform); meshes[i] = mesh!;
                Bounds transformed = Box(local[i], mesh!.bounds);
                // Seeded from the first part, because encapsulating into a default Bounds would
                // also include the origin.
                if (i == 0) raw = transformed; else raw.Encapsulate(transformed);
                parts[i] = new CombineInstance { mesh = mesh, subMeshIndex = 0 };
            }
            float targetPrincipal = housing ? stock.size.z : stock.size.x;
            // Example: a stock x size of 0.4 and an art x size of 0.8 give scale 0.5.
            float scale = targetPrincipal / (housing ? raw.size.z : raw.size.x);
            Require(float.IsFinite(scale) && scale > 0 && targetPrincipal > 0, "degenerate target/art");
            // Translation that moves the scaled art center onto the stock center; with stock 1.0,
            // art 0.2 and scale 0.5 it is 0.9, and 0.2*0.5+0.9 = 1.0.
            var center = stock.center - raw.center * scale;
            if (housing)
            {
                // Housing art sits flush with the stock front (min z). It is raised to the stock
                // center or to 0.145 above the stock floor, whichever is higher.
                center.z = stock.min.z - raw.min.z * scale;
                center.y = Math.Max(stock.center.y, stock.min.y + 0.145f - raw.min.y * scale);
            }
            else if (pose == Pose.Ground) center.y = stock.min.y - raw.min.y * scale;
            GripSurface.Stats surface = default; Grip.Solution solution = default;
            if (pose == Pose.FirstPerson)
            {
                Grip.RequireStock(stock);
                surface = GripSurface.Measure(meshes, local); solution = Grip.Solve(stock, surface, scale);
                Plugin.LogSource.LogInfo($"WCS GRIP {Grip.Describe} art[{surface.Describe}] {solution.Describe}");
                // First-person height comes from the grip solution alone, replacing the centered
                // y.
                center.y = solution.Shift;
            }
            var unit = Matrix4x4.TRS(center, Quaternion.identity, Vector3.one * scale);
            // Applies each part's local placement first, then the uniform scale and translation.
            for (int i = 0; i < parts.Length; i++) parts[i].transform = unit * local[i];
            fitted = new Mesh { name = "WCS.fitted." + pose.ToString(), indexFormat = IndexFormat.UInt32 };
            // Submeshes are not merged, so submesh i keeps materials[i]; 32-bit indices allow
            // combined parts beyond 65535 vertices.
            fitted.CombineMeshes(parts, false, true, false);
            fitted.RecalculateBounds();
            Require(fitted.vertexCount >= 3 && fitted.subMeshCount == materials.Length, "incomplete mesh combination");
            for (int i = 0; i < materials.Length; i++) Require(fitted.GetIndexCount(i) != 0, "empty fitted submesh");
            // Validate throws on failure, so a bad mesh is never cached; the hide flag keeps the
            // mesh alive through unused-asset unloading.
            Validate(stock, fitted.bounds, pose); fitted.hideFlags = HideFlags.DontUnloadUnusedAsset;
            bool grip = pose == Pose.FirstPerson;
            var product = new Product(fitted, materials, stock, scale, grip ? solution.UnderCm : 0,
                surface, center.y, grip ? Grip.Stamp : null);
            // Clearing fitted stops the finally block from destroying the cached mesh; the root is
            // still destroyed.
            cache[(int)pose] = product; fitted = null;
            return product;
        }
        finally { if (fitted != null) UnityEngine.Object.Destroy(fitted); if (root != null) UnityEngine.Object.Destroy(root); }
    }
    // Validate reads bounds only; first-person art must also stay above the grip anchor and below the crown.
    internal static float Validate(Bounds original, Bounds actual, Pose pose)
    {
        Vector3 s = actual.size;
        Require(Finite(actual.center) && Finite(s) && s.x > 0 && s.y > 0 && s.z > 0, "invalid assembled geometry");
        bool housing = pose == Pose.Housing;
        float principalDriftTolerance = 0.05f;
        // Relative error on the principal axis; for example a size of 0.42 against 0.40 gives a
        // drift of 0.05, which still passes.
        float principalDrift = Math.Abs((housing ? s.z / original.size.z : s.x / original.size.x) - 1f);
        Require(float.IsFinite(principalDrift) && principalDrift <= principalDriftTolerance, "principal dimension outside 5% tolerance");
        Require(Math.Abs(actual.center.x - original.center.x) < 0.0002f, "X center misaligned");
        if (housing)
        {
            // The front edge must match within 0.0002, and the floor must clear the stock floor by
            // 0.145 minus that tolerance.
            Require(Math.Abs(actual.min.z - original.min.z) < 0.0002f && actual.min.y >= original.min.y + 0.145f - 0.0002f,
                "housing floor or front clearance failed");
        }
        else
        {
            Require(Math.Abs(actual.center.z - original.center.z) < 0.0002f, "cell axis misaligned");
            if (pose == Pose.FirstPerson)
            {
                // The art bottom may not fall below the higher of the two hand anchors, and its
                // top may rise at most 0.025 above the stock top.
                Require(actual.min.y >= Math.Max(Grip.LeftHandAnchorMeshY, Grip.RightHandAnchorMeshY) - 0.0002f,
                    "first-person art sinks below a measured grip anchor");
                Require(actual.max.y <= original.max.y + 0.025f + 0.0002f, "first-person art protrudes above the authored crown");
            }
            else Require((pose == Pose.Ground ? Math.Abs(actual.min.y - original.min.y) : Math.Abs(actual.center.y - original.center.y)) < 0.0002f, "cell anchor misaligned");
        }
        // Prepare ignores this value; it only matters to other callers.
        return principalDrift;
    }
}
