/*
 * Holds measured stock-cell constants and the grip settings, and solves the vertical shift that
 * places a skin's art mesh in the first-person hands. Configure clamps a mode, an extra offset and
 * a lift and stores them in static state. Solve turns the mode into a target plane and bounds the
 * resulting shift between the hand anchors below and a ceiling just above the stock top, then
 * reports clearances in centimetres. Mesh units convert to centimetres by CmPerMesh and to prefab
 * space by PrefabScale and PrefabToMeshY.
 */
using System;

namespace WhaleCellSkins
{
    internal static class Grip
    {
        /// <summary>
        /// Solve divides centimetre settings by CmPerMesh and multiplies mesh distances by it, so 8
        /// cm is 0.1 mesh units.
        /// </summary>
        internal const float PrefabScale = 0.8f;
        internal const float CmPerMesh = 80f;

        /// <summary>
        /// Measured values for the stock cell in its mesh space; RequireStock checks the bottom and
        /// height against live bounds.
        /// </summary>
        internal const float StockBottomMeshY = -0.10027259f;
        internal const float StockCrownMeshY = 0.130257f;
        internal const float StockHeightMeshY = 0.23052958f;
        internal const float StockUpMeanMeshY = 0.058666844f;
        internal const float StockUpMedianMeshY = 0.085175686f;
        internal const float StockUpP90MeshY = 0.12167752f;
        internal const float StockSurfaceCentroidMeshY = 0.026834678f;
        internal const float PrefabToMeshY = 0.08021809f;
        internal const float LeftHandPrefabY = -0.0346163f;
        internal const float RightHandPrefabY = 0.0463737f;
        internal const float LeftHandAnchorMeshY = -0.14354299f;
        internal const float RightHandAnchorMeshY = -0.042305492f;
        internal const float LeftHandMeshX = 0.084919f;
        internal const float LeftHandMeshZ = 0.077723f;
        internal const float RightHandMeshX = 0.600306f;
        internal const float RightHandMeshZ = 0.086408f;
        internal const float AuthoredPalmClearanceMeshY = 0.0432704f;
        internal static float MaxPalmLiftMesh => 0.16f;
        internal const float MaxPalmLiftCm = 12.8f;
        /// <summary>
        /// Allowed ranges in centimetres, enforced by ClampExtra and ClampLift.
        /// </summary>
        internal const float MinExtraCm = -3f;
        internal const float MaxExtraCm = 6f;
        internal const float MaxAboveCrownCm = 2f;
        internal const float MinLiftCm = -3f;
        internal const float MaxLiftCm = 25f;
        internal const float Shipped103LiftCm = 9.596041f;
        internal const float Shipped102LiftCm = 7.596041f;
        internal const float DefaultLiftCm = 5.888967f;

        /// <summary>
        /// Current settings, read by the three-argument Solve, Stamp and Describe; they start in
        /// TopSurface with no extra offset and the default lift.
        /// </summary>
        private static Align mode = Align.TopSurface;
        private static float liftCm = DefaultLiftCm;

        internal static float ExtraCm => extraCm;
        private static float extraCm;
        internal static float RequestedLiftCm => liftCm;

        internal static float ClampExtra(float extra)
        {
            // Non-finite is absent data: back to the default, never the extremes.
            if (float.IsNaN(extra) || float.IsPositiveInfinity(extra)
                || float.IsNegativeInfinity(extra))
                return 0f;
            // Out-of-range values pin to the nearest bound: 10 becomes 6, and -5 becomes -3.
            return extra < MinExtraCm ? MinExtraCm
                : extra > MaxExtraCm ? MaxExtraCm : extra;
        }

        /// <summary>
        /// Same clamp for lift over -3..25 cm, but non-finite input falls back to DefaultLiftCm
        /// rather than 0.
        /// </summary>
        internal static float ClampLift(float lift)
        {
            if (float.IsNaN(lift) || float.IsPositiveInfinity(lift)
                || float.IsNegativeInfinity(lift))
                return DefaultLiftCm;
            return lift < MinLiftCm ? MinLiftCm
                : lift > MaxLiftCm ? MaxLiftCm : lift;
        }

        internal static Align Mode => mode;

        /// <summary>
        /// Compact invariant-culture key of the current settings, such as
        /// "TopSurface|0.0000|5.888967" at start.
        /// </summary>
        internal static string Stamp =>
            FormattableString.Invariant($"{mode}|{extraCm:F4}|{liftCm:F6}");

        /// <summary>
        /// Keeps the stored lift; only mode and extra change.
        /// </summary>
        internal static void Configure(Align align, float extra) =>
            Configure(align, extra, liftCm);

        internal static void Configure(Align align, float extra,
            float liftCentimeters)
        {
            // Rejects values cast outside the enum before any field changes.
            if (!Enum.IsDefined(typeof(Align), align))
                throw new ArgumentOutOfRangeException(nameof(align));
            mode = align;
            extraCm = ClampExtra(extra);
            liftCm = ClampLift(liftCentimeters);
        }

        /// <summary>
        /// Switches to Lift mode and zeroes extra, which Solve does not use in Lift mode.
        /// </summary>
        internal static void Configure(float liftCentimeters)
        {
            mode = Align.Lift;
            extraCm = 0f;
            liftCm = ClampLift(liftCentimeters);
        }

        /// <summary>
        /// The bounds' bottom, height and left edge must each match the measured value within
        /// 0.0001 mesh units.
        /// </summary>
        internal static void RequireStock(UnityEngine.Bounds stock)
        {
            Fit.Require(
                Math.Abs(stock.min.y - StockBottomMeshY) <= 0.0001f
                    && Math.Abs(stock.size.y - StockHeightMeshY) <= 0.0001f
                    && Math.Abs(stock.min.x - -0.46431506f) <= 0.0001f,
                "stock cell bound is not the measured g_Generator_Cell body; grip calibration is stale");
        }

        /// <summary>
        /// Mesh Y to prefab Y: mesh 0 maps to 0.08021809, and ToMesh is the exact inverse.
        /// </summary>
        internal static float ToPrefab(float meshY)
            => meshY * PrefabScale + PrefabToMeshY;

        internal static float ToMesh(float prefabY)
            => (prefabY - PrefabToMeshY) / PrefabScale;

        internal static float PalmTargetMeshY(float palmMeshY)
            => palmMeshY + AuthoredPalmClearanceMeshY;

        /// <summary>
        /// Stock height each mode aims for. Lift maps to the stock bottom, but Solve computes Lift
        /// from the bounds instead.
        /// </summary>
        internal static float TargetMeshY(Align align) => align switch
        {
            Align.TopSurface => StockUpMedianMeshY,
            Align.Centroid => StockSurfaceCentroidMeshY,
            _ => StockBottomMeshY,
        };

        /// <summary>
        /// The matching height on the art piece, before Solve scales it: upward-surface median,
        /// centroid, or bottom.
        /// </summary>
        internal static float ArtMeshY(Align align, in GripSurface.Stats art) =>
            align switch
            {
                Align.TopSurface => art.UpMedianY,
                Align.Centroid => art.CentroidY,
                _ => art.MinY,
            };

        /// <summary>
        /// Example at scale 1 in TopSurface with no extra and the measured stock bounds, for art
        /// with MinY -0.05, MaxY 0.05 and UpMedianY 0.03. The floor plane is 0.085175686 - 0.03 =
        /// 0.055175686, the anchor limit about 0.0077 and the ceiling about 0.105. The shift
        /// therefore stays 0.055175686, and Pinned is false.
        /// </summary>
        internal static Solution Solve(
            UnityEngine.Bounds stock, in GripSurface.Stats art, float scale,
            Align align, float extraCm, float liftCm)
        {
            Fit.Require(art.Measured && float.IsFinite(scale) && scale > 0,
                "grip solve without a measured art piece");
            // extraCm moves the target plane after conversion to mesh units; 4 cm raises it by
            // 0.05.
            float plane = TargetMeshY(align)
                + ClampExtra(extraCm) / CmPerMesh;

            // Lift mode puts the art's bottom liftCm above the stock bottom; the other modes align
            // the chosen art height to the plane.
            float floorPlane = align == Align.Lift
                ? stock.min.y - scale * art.MinY + ClampLift(liftCm) / CmPerMesh
                : plane - scale * ArtMeshY(align, in art);
            // Lowest allowed shift: the art's bottom may not sit below the higher of the two hand
            // anchors.
            float anchors = Math.Max(LeftHandAnchorMeshY, RightHandAnchorMeshY)
                - scale * art.MinY;
            // Highest allowed shift: the art's top may be at most 0.025 mesh units (2 cm) above
            // the stock top.
            float above = stock.max.y + 0.025f - scale * art.MaxY;
            float shift = float.IsFinite(floorPlane) ? floorPlane : anchors;
            // When the lower limit exceeds the upper one, the shift splits the difference;
            // otherwise it is clamped into that range.
            if (anchors > above) shift = (anchors + above) * 0.5f;
            else if (shift < anchors) shift = anchors;
            else if (shift > above) shift = above;

            float inner = shift + scale * art.MinY;
            float upper = shift + scale * art.MaxY;
            // Centimetre reports measured from the placed art: bottom above stock bottom, top
            // above stock bottom, top above stock top, and bottom above each hand anchor. Pinned
            // is true whenever clamping or a non-finite target moved the shift off the requested
            // plane.
            return new Solution(
                shift,
                (inner - stock.min.y) * CmPerMesh,
                (upper - stock.min.y) * CmPerMesh,
                (upper - stock.max.y) * CmPerMesh,
                (inner - LeftHandAnchorMeshY) * CmPerMesh,
                (inner - RightHandAnchorMeshY) * CmPerMesh,
                shift != floorPlane);
        }

        internal static Solution Solve(
            UnityEngine.Bounds stock, in GripSurface.Stats art, float scale) =>
            Solve(stock, in art, scale, mode, extraCm, liftCm);

        internal static string Describe =>
            FormattableString.Invariant($"gripMode={mode} extraCm={extraCm:F3} liftCm={liftCm:F4} defaultLiftCm={DefaultLiftCm:F4} stockTargetMeshY={TargetMeshY(mode):F6} stockUpMedianMeshY={StockUpMedianMeshY:F6} stockCentroidMeshY={StockSurfaceCentroidMeshY:F6} crownMeshY={StockCrownMeshY:F6}");

        internal enum Align
        {
            TopSurface,
            Centroid,
            Lift,
        }

        /// <summary>
        /// Result of Solve: Shift is in mesh units, and every other distance is in centimetres.
        /// </summary>
        internal readonly struct Solution
        {
            internal readonly float Shift;
            internal readonly float UnderCm;
            internal readonly float TopCm;
            internal readonly float AboveCrownCm;
            internal readonly float LeftClearCm;
            internal readonly float RightClearCm;
            internal readonly bool Pinned;

            internal Solution(
                float shift, float underCm, float topCm, float aboveCrownCm,
                float leftClearCm, float rightClearCm, bool pinned)
            {
                Shift = shift;
                UnderCm = underCm;
                TopCm = topCm;
                AboveCrownCm = aboveCrownCm;
                LeftClearCm = leftClearCm;
                RightClearCm = rightClearCm;
                Pinned = pinned;
            }

            internal string Describe =>
                FormattableString.Invariant($"shift={Shift:F7} underCm={UnderCm:F4} topCm={TopCm:F4} aboveCrownCm={AboveCrownCm:F4} leftClearCm={LeftClearCm:F4} rightClearCm={RightClearCm:F4} pinned={Pinned}");
        }
    }
}
