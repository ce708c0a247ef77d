/*
 * Loads the whale and gpu mesh files from the plugin folder into cached arrays of meshes and
 * Standard-shader materials, then builds GameObject hierarchies that share those cached assets.
 * Create calls Load the first time each kind is requested and stores the result in Cache, so later
 * calls only add child objects. Load also registers emissive materials in Glows. SetEmission,
 * Track and Release keep that shared list current, so emission can be switched for every tracked
 * material at once.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Security.Cryptography;
using BepInEx.Logging;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Rendering;

namespace WhaleCellSkins;

internal static class Assets
{
    /// <summary>
    /// Slot 0 holds whale parts and slot 1 gpu parts; a slot stays null until its file loads, so a
    /// failed load is retried on the next Create.
    /// </summary>
    private static readonly Part[][] Cache = new Part[2][];
    private static readonly List<Glow> Glows = [];

    internal static bool Emitting { get; private set; } = true;

    internal static void SetEmission(bool enabled)
    {
        Emitting = enabled;
        // Unity's overloaded == reports destroyed materials as null, so those entries are dropped
        // before the colours are re-applied.
        _ = Glows.RemoveAll(g => g.Material == null);
        foreach (var glow in Glows)
        {
            Apply(glow);
        }
        Plugin.LogSource.LogInfo($"Skin emission={enabled}");
    }

    /// <summary>
    /// The emission colour is set at once from the current Emitting state, not on the next toggle.
    /// </summary>
    internal static void Track(Material material, float gain)
    {
        var glow = new Glow(material, gain);
        Glows.Add(glow);
        Apply(glow);
    }

    /// <summary>
    /// Removes every entry for this exact instance, so a material tracked twice loses both entries.
    /// </summary>
    internal static void Release(Material material) =>
        _ = Glows.RemoveAll(g => ReferenceEquals(g.Material, material));

    /// <summary>
    /// Returns the gain of the first matching entry, or false with gain 0 when the material is
    /// untracked.
    /// </summary>
    internal static bool GainOf(Material material, out float gain)
    {
        foreach (var glow in Glows)
        {
            if (glow.Material == material)
            {
                gain = glow.Gain;
                return true;
            }
        }
        gain = 0;
        return false;
    }

    [SuppressMessage("Reliability", "CA2000", Justification = "Transferred to Root.")]
    internal static GameObject Create(bool whale)
    {
        var cache = Cache[whale ? 0 : 1];
        cache ??= Cache[whale ? 0 : 1] = Load(whale ? "whale" : "gpu");

        var root = new GameObject(whale ? "WCS.Whale" : "WCS.GPU");
        try
        {
            for (var i = 0; i < cache.Length; i++)
            {
                var child = new GameObject("WCS.part." + i);
                child.transform.SetParent(root.transform, false);
                // Children reference the cached mesh and material rather than copies, so every
                // root of the same kind shares them.
                child.AddComponent<MeshFilter>().sharedMesh = cache[i].Mesh;
                child.AddComponent<MeshRenderer>().sharedMaterial = cache[i].Material;
            }
            return root;
        }
        catch
        {
            // Destroys the partly built root so a failure leaves no stray object in the scene.
            UnityEngine.Object.Destroy(root);
            throw;
        }
    }

    private static void Apply(Glow g)
    {
        var material = g.Material;
        if (material == null)
        {
            return;
        }
        // With emission on, a gain of 2 gives white scaled to (2,2,2,2); with it off every channel
        // is 0 whatever the gain.
        var color = Color.white * (Emitting ? g.Gain : 0);
        material.SetColor("_EmissionColor", color);
        if (material.HasProperty("_EmissiveColor"))
        {
            material.SetColor("_EmissiveColor", color);
        }
    }

    /// <summary>
    /// Bounds are inclusive: Count(n, 1, 1024) accepts 1 and 1024 and throws for 0 or 1025.
    /// </summary>
    private static int Count(int n, int lo, int hi) =>
        n < lo || n > hi
            ? throw new InvalidDataException("WCM count outside limits: " + n)
            : n;

    [SuppressMessage("Reliability", "CA2000", Justification = "Factory ownership is transferred to the caller.")]
    private static Part[] Load(string name)
    {
        var path = Path.Combine(Plugin.Root, name + ".wcm");
        // Files above 256 MiB are rejected before the whole file is read into memory.
        if (new FileInfo(path).Length > 268_435_456L)
        {
            throw new InvalidDataException("WCM too large");
        }

        using var r = new BinaryReader(new MemoryStream(File.ReadAllBytes(path), false));
        if (r.ReadUInt32() != 0x314D_4357u)
        {
            throw new InvalidDataException("WCM1 header");
        }

        // owned collects every Unity object created, so a failure part-way can destroy them all;
        // textures deduplicates PNGs only within this one file.
        List<UnityEngine.Object> owned = [];
        List<Glow> glows = [];
        Dictionary<string, Texture2D> textures = [];

        // Reads a length-prefixed PNG; a zero length means no texture and yields null.
        Texture2D Texture()
        {
            var count = Count(r.ReadInt32(), 0, 67_108_864);
            if (count == 0)
            {
                return null!;
            }
            var bytes = r.ReadBytes(count);
            int Dim(int at) => Count(BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(at, 4)), 1, 8192);
            // ReadBytes returns fewer bytes at end of stream, so the length check catches
            // truncation; 24 bytes are needed to reach the width and height fields.
            if (bytes.Length != count || count < 24 || bytes[0] != 137 || bytes[1] != 80)
            {
                throw new InvalidDataException("Truncated PNG");
            }
            // In PNG the big-endian width and height sit at offsets 16 and 20; 8192 by 4096 is
            // exactly 33,554,432 pixels and passes, while 8192 by 8192 throws.
            if ((long)Dim(16) * Dim(20) > 33_554_432L)
            {
                throw new InvalidDataException("PNG dimensions");
            }
            // Identical PNG bytes give the same SHA-256, so a repeated image reuses the first
            // Texture2D.
            var hash = Convert.ToHexString(SHA256.HashData(bytes));
            if (textures.TryGetValue(hash, out var shared))
            {
                return shared;
            }
            // LoadImage replaces the 2x2 size; the texture joins owned before loading so it is
            // destroyed if Unity rejects the data.
            var t = new Texture2D(2, 2, TextureFormat.RGBA32, true);
            owned.Add(t);
            // The third argument marks whale textures non-readable after upload, while gpu
            // textures stay readable.
            if (!ImageConversion.LoadImage(t, bytes, name != "gpu"))
            {
                throw new InvalidDataException("Unity rejected PNG");
            }
            t.name = name + "." + hash[..8];
            t.filterMode = FilterMode.Trilinear;
            t.anisoLevel = 2;
            return textures[hash] = t;
        }

        // Every float in the file passes through here, so a NaN or infinity anywhere aborts the
        // whole load.
        float F()
        {
            var v = r.ReadSingle();
            if (!float.IsFinite(v))
            {
                throw new InvalidDataException("Nonfinite WCM float");
            }
            return v;
        }

        try
        {
            var standard = Shader.Find("Standard");
            if (standard == null || !standard.isSupported)
            {
                throw new NotSupportedException("Standard shader unavailable");
            }
            // Each material is read in this fixed order: main texture, RGBA colour, emissive gain,
            // emissive texture, transparency mode.
            var materials = new Material[Count(r.ReadInt32(), 1, 1024)];
            for (var i = 0; i < materials.Length; i++)
            {
                var mainTexture = Texture();
                var color = new Color(F(), F(), F(), F());
                var emissive = F();
                var emissiveTexture = Texture();
                // 0 keeps the opaque defaults, 1 makes an alpha-tested cutout and 2 an
                // alpha-blended material.
                var transparency = Count(r.ReadInt32(), 0, 2);
                var m = new Material(standard);
                owned.Add(m);
                materials[i] = m;
                m.name = $"WCS.{name}.{i}";
                m.mainTexture = mainTexture;
                m.color = color;
                m.SetFloat("_Glossiness", 0.18f);
                m.SetFloat("_Metallic", 0);
                if (transparency == 1)
                {
                    m.SetFloat("_Mode", 1); m.SetFloat("_Cutoff", 0.45f); m.EnableKeyword("_ALPHATEST_ON");
                    m.SetOverrideTag("RenderType", "TransparentCutout"); m.renderQueue = 2450;
                }
                if (transparency == 2)
                {
                    m.SetFloat("_Mode", 2); m.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
                    m.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha); m.SetInt("_ZWrite", 0); m.EnableKeyword("_ALPHABLEND_ON");
                    m.SetOverrideTag("RenderType", "Transparent"); m.renderQueue = 3000;
                }
                // Only materials with positive gain are tracked, and the load fails if none are.
                if (emissive > 0)
                {
                    m.EnableKeyword("_EMISSION");
                    m.SetTexture("_EmissionMap", emissiveTexture ?? mainTexture);
                    m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
                    // The first three whale materials are tracked at gain 0, so SetEmission keeps
                    // the black colour set below.
                    var glow = new Glow(m, name == "whale" && i <= 2 ? 0 : emissive);
                    Apply(glow);
                    glows.Add(glow);
                }
                // These whale materials get emission enabled even when their gain is zero or
                // negative.
                if (name == "whale" && i <= 2)
                {
                    m.SetTexture("_EmissionMap", mainTexture);
                    m.SetColor("_EmissionColor", Color.black);
                    m.EnableKeyword("_EMISSION");
                    m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
                }
            }
            var parts = new Part[Count(r.ReadInt32(), 1, 2048)];
            for (var part = 0; part < parts.Length; part++)
            {
                // Each part names a material by index, checked against the materials already read.
                var material = materials[Count(r.ReadInt32(), 0, materials.Length - 1)];
                var vertexCount = Count(r.ReadInt32(), 3, 2_000_000);
                // Each vertex takes eight four-byte floats, 32 bytes, so 1,000 vertices need
                // 32,000 remaining bytes; the check runs before the arrays are allocated.
                if ((long)vertexCount * 32 > r.BaseStream.Length - r.BaseStream.Position)
                {
                    throw new EndOfStreamException();
                }
                var vertices = new Vector3[vertexCount];
                var normals = new Vector3[vertexCount];
                var uv = new Vector2[vertexCount];
                for (var v = 0; v < vertexCount; v++)
                {
                    vertices[v] = new(F(), F(), F());
                    normals[v] = new(F(), F(), F());
                    uv[v] = new(F(), F());
                }
                // This is an index count: 36 indices form 12 triangles and need 144 bytes, and a
                // count that is not a multiple of three is rejected.
                var triangleCount = Count(r.ReadInt32(), 3, 6_000_000);
                if (triangleCount % 3 != 0 || (long)triangleCount * 4 > r.BaseStream.Length - r.BaseStream.Position)
                {
                    throw new InvalidDataException("Triangle list");
                }
                var triangles = new int[triangleCount];
                for (var t = 0; t < triangleCount; t++)
                {
                    // Every index must point inside this part's own vertex array.
                    triangles[t] = Count(r.ReadInt32(), 0, vertexCount - 1);
                }
                var mesh = new Mesh();
                owned.Add(mesh);
                mesh.name = $"WCS.{name}.{part}";
                // The default 16-bit index format cannot address vertices past 65535, so larger
                // meshes switch to 32-bit indices.
                if (vertexCount > 65535)
                {
                    mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                }
                mesh.vertices = vertices;
                mesh.normals = normals;
                mesh.uv = uv;
                mesh.triangles = triangles;
                mesh.RecalculateBounds();
                parts[part] = new Part(mesh, material);
            }
            // Bytes left after the last part, or a file with no emissive material, make the file
            // invalid.
            if (r.BaseStream.Position != r.BaseStream.Length || glows.Count == 0)
            {
                throw new InvalidDataException("Trailing data or no glow");
            }
            foreach (var u in owned)
            {
                // Keeps the cached assets from being freed by Unity's unused-asset cleanup while
                // no object references them.
                u.hideFlags = HideFlags.DontUnloadUnusedAsset;
            }
            // Glows are added only after every check passes, so a failed load leaves no tracked
            // materials behind.
            Glows.AddRange(glows);
            Plugin.LogSource.LogInfo($"Loaded {name}: {parts.Length} parts, {textures.Count} unique textures, {glows.Count} emissive materials");
            return parts;
        }
        catch
        {
            // Destroys every created texture, material and mesh, and Cache stays null for this
            // kind.
            foreach (var u in owned)
            {
                UnityEngine.Object.Destroy(u);
            }
            throw;
        }
    }

    private sealed record Part(Mesh Mesh, Material Material);

    /// <summary>
    /// Gain scales white emission while Emitting is true.
    /// </summary>
    private sealed record Glow(Material Material, float Gain);
}
