/*
 * Builds replacement materials for the first-person generator cell. Applies recognises the cell by
 * its three-level hierarchy names and by a stock material that has the FPS-support property. Build
 * then clones that stock material once per skin slot, and Configure rewrites each clone's albedo,
 * normal, surface and emissive inputs from the skin. Albedo, tint and matte textures are generated
 * on demand and kept in static caches keyed by source texture instance or packed colour, so
 * repeated builds reuse them. SyncProjection later copies the stock material's FPS-rendering float
 * and keyword state onto the built set.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace WhaleCellSkins;

internal static class FpChildMaterial
{
    /// <summary>
    /// Shader property and keyword names shared by Applies, Build, SyncProjection and Describe;
    /// Supports is the marker both Applies and Build require on the stock material.
    /// </summary>
    internal const string Supports = "_SupportsFPSRendering";
    internal const string Enable = "_EnableFPSRendering";
    internal const string Keyword = "ENABLE_FPS_RENDERING";

    /// <summary>
    /// Tint textures keyed by packed RGBA32 value from TintOf; an entry whose texture was destroyed
    /// compares equal to null and is rebuilt.
    /// </summary>
    private static readonly Dictionary<int, Texture2D> Tints = new();
    /// <summary>
    /// Darkened albedo copies keyed by the source texture's instance id; destroyed entries are
    /// rebuilt the same way.
    /// </summary>
    private static readonly Dictionary<int, Texture2D> prints = new();

    /// <summary>
    /// Strips a trailing "(Clone)" and any spaces before it, so "g_Generator_Cell (Clone)" compares
    /// as "g_Generator_Cell"; other names pass unchanged.
    /// </summary>
    private static string Bare(string name) =>
        name.EndsWith("(Clone)", StringComparison.Ordinal) ? name[..^7].TrimEnd() : name;

    /// <summary>
    /// True only when body, its parent and its grandparent carry the three expected names, ignoring
    /// clone suffixes, and the source's shared material exposes Supports; a null body or a missing
    /// ancestor yields false.
    /// </summary>
    internal static bool Applies(Transform body, MeshRenderer? source)
    {
        Transform? rig = body != null ? body.parent : null;
        Transform? root = rig != null ? rig.parent : null;
        if (root == null || source == null) return false;
        if (Bare(body.name) != "g_Generator_Cell") return false;
        if (Bare(rig.name) != "Generator_Cell") return false;
        if (Bare(root.name) != "Generator_Cell_FirstPerson") return false;
        Material? stock = source.sharedMaterial;
        return stock != null && stock.HasProperty(Supports);
    }

    internal static Material[]? Build(MeshRenderer source, Material[] skin, out string? note)
    {
        note = null;
        // Null or empty input leaves note null and returns null, so the caller keeps its stock
        // materials.
        if (source == null || skin == null || skin.Length == 0)
            return null;
        Material template = source.sharedMaterial;
        if (template == null || !template.HasProperty(Supports))
        {
            return null;
        }
        // One clone per skin slot, index-aligned with skin; each clone starts from the stock
        // material's shader and FPS settings, and only skin-driven inputs are overwritten.
        var bound = new Material[skin.Length];
        try
        {
            int tinted = 0;
            for (int i = 0; i < skin.Length; i++)
            {
                bound[i] = new Material(template);
                // tinted counts slots whose skin had no albedo texture and so received a flat
                // colour instead.
                if (Configure(bound[i], skin[i], i)) tinted++;
            }
            // The note describes only the first clone, plus the tinted count over all slots.
            note = Describe(template, bound[0], tinted, bound.Length);
            return bound;
        }
        catch (Exception exception)
        {
            // Clones made before the failure are released and destroyed; slots never reached are
            // still null and are skipped.
            foreach (Material material in bound)
            {
                if (material != null)
                {
                    Assets.Release(material);
                    UnityEngine.Object.Destroy(material);
                }
            }
            note = "fp material kept original: " + exception.Message;
            return null;
        }
    }

    /// <summary>
    /// Returns a darkened copy of the skin's albedo, or a 1x1 tint when it has none. Each channel
    /// is scaled by 145/255 with rounding, so 255 becomes 145 and 200 becomes 114; alpha is kept.
    /// </summary>
    internal static Texture AlbedoFor(Material skin)
    {
        Texture? texture = skin.HasProperty("_MainTex")
            ? skin.GetTexture("_MainTex") : skin.mainTexture;
        if (texture == null)
        {
            // With no texture, the colour is scaled by 0.3 with alpha kept: grey 0.5 gives 0.15,
            // which TintOf stores as byte 38.
            Color color = skin.color;
            return TintOf(new Color(color.r * 0.3f, color.g * 0.3f, color.b * 0.3f, color.a));
        }
        Texture2D source = texture.Cast<Texture2D>();
        int key = source.GetInstanceID();
        if (prints.TryGetValue(key, out Texture2D? existingPrint) && existingPrint != null)
            return existingPrint;

        var pixels = source.GetPixels32();
        for (int i = 0; i < pixels.Length; i++)
        {
            Color32 c = pixels[i];
            pixels[i] = new Color32(
                (byte)((c.r * 145 + 127) / 255),
                (byte)((c.g * 145 + 127) / 255),
                (byte)((c.b * 145 + 127) / 255),
                c.a);
        }
        // Mipmapped RGBA32 copy that carries over the source's wrap, filter and anisotropy
        // settings.
        var print = new Texture2D(source.width, source.height, TextureFormat.RGBA32, true)
        {
            name = "WCS.fp.print." + source.name,
            wrapMode = source.wrapMode,
            filterMode = source.filterMode,
            anisoLevel = source.anisoLevel
        };
        try
        {
            print.SetPixels32(pixels);
            // Uploads with mipmaps and drops the print's CPU copy; the source is then re-uploaded
            // and made non-readable as well.
            print.Apply(updateMipmaps: true, makeNoLongerReadable: true);
            source.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            // DontUnloadUnusedAsset keeps the cached print alive through unused-asset unloads.
            print.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return prints[key] = print;
        }
        catch
        {
            // A failed upload destroys the half-built print so it never enters the cache, then
            // rethrows into Build's catch.
            UnityEngine.Object.Destroy(print);
            throw;
        }
    }

    /// <summary>
    /// Emission strength for first-person clones: 30% of the skin's gain, capped at 0.6. Gain 1
    /// gives 0.3; gain 3 gives 0.6.
    /// </summary>
    internal static float FpGain(float gain)
        => Math.Min(0.6f, gain * 0.3f);

    /// <summary>
    /// Prefers the skin's emission map, then its main texture, and last a 1x1 texture of its full,
    /// undarkened colour.
    /// </summary>
    internal static Texture EmissionFor(Material skin)
    {
        Texture? glow = skin.HasProperty("_EmissionMap")
            ? skin.GetTexture("_EmissionMap") : null;
        if (glow != null) return glow;
        return skin.mainTexture != null ? skin.mainTexture : TintOf(skin.color);
    }

    /// <summary>
    /// Colours are quantised to bytes first, so colours that round to the same RGBA32 share one
    /// texture. Red (1,0,0,1) packs to key FF0000FF, which also becomes part of the texture's name.
    /// </summary>
    internal static Texture2D TintOf(Color color)
    {
        var c = new Color32(B(color.r), B(color.g), B(color.b), B(color.a));
        int key = (c.r << 24) | (c.g << 16) | (c.b << 8) | c.a;
        if (Tints.TryGetValue(key, out Texture2D? cached) && cached != null) return cached;
        var texture = Pixel(c, "WCS.fp.tint." + key.ToString("X8"));
        Tints[key] = texture;
        return texture;
    }

    /// <summary>
    /// Fully transparent black 1x1, created on first use and shared by every clone's metallic-gloss
    /// slot.
    /// </summary>
    internal static Texture2D MatteSurface => matteSurface ??= Pixel(new Color32(0, 0, 0, 0), "WCS.fp.matte");
    private static Texture2D? matteSurface;

    /// <summary>
    /// Clamps to 0..1, then rounds to a byte: 0.15 gives 38, and 1.2 gives 255.
    /// </summary>
    private static byte B(float v) => (byte)Mathf.RoundToInt(Mathf.Clamp01(v) * 255f);

    /// <summary>
    /// 1x1 linear RGBA32 texture with no mipmaps, point-filtered and clamped so sampling anywhere
    /// returns c. It stays readable and survives unused-asset unloads.
    /// </summary>
    private static Texture2D Pixel(Color32 c, string name)
    {
        var texture = new Texture2D(1, 1, TextureFormat.RGBA32, false, true);
        texture.name = name;
        texture.filterMode = FilterMode.Point;
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.SetPixels32(new[] { c });
        texture.Apply(updateMipmaps: false, makeNoLongerReadable: false);
        texture.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return texture;
    }

    /// <summary>
    /// Rewrites one clone from its skin slot: generated albedo, no normal map, the matte surface,
    /// and emission switched by the skin's gain. Returns true when the skin had no albedo texture,
    /// which Build counts as tinted.
    /// </summary>
    private static bool Configure(Material m, Material skin, int index)
    {
        m.name = "WCS.fp." + index + "." + skin.name;
        Texture? stockAlbedo = skin.HasProperty("_MainTex")
            ? skin.GetTexture("_MainTex") : skin.mainTexture;

        if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", AlbedoFor(skin));
        if (m.HasProperty("_BumpMap")) m.SetTexture("_BumpMap", null);
        m.DisableKeyword("_NORMALMAP");
        if (m.HasProperty("_MetallicGlossMap"))
            m.SetTexture("_MetallicGlossMap", MatteSurface);
        m.EnableKeyword("_METALLICGLOSSMAP");

        // Emission is turned on only when Assets.GainOf yields a positive gain; the clone is then
        // passed to Assets.Track with the reduced FpGain value.
        if (Assets.GainOf(skin, out float gain) && gain > 0)
        {
            if (m.HasProperty("_EmissiveMap")) m.SetTexture("_EmissiveMap", EmissionFor(skin));
            if (m.HasProperty("_EnableEmissive")) m.SetFloat("_EnableEmissive", 1f);
            m.EnableKeyword("ENABLE_EMISSIVE");
            Assets.Track(m, FpGain(gain));
        }
        else
        {
            // Otherwise every emissive input is cleared, so the clone cannot glow from emissive
            // values copied from the template.
            if (m.HasProperty("_EmissiveMap")) m.SetTexture("_EmissiveMap", null);
            if (m.HasProperty("_EmissiveColor")) m.SetColor("_EmissiveColor", Color.black);
            if (m.HasProperty("_EnableEmissive")) m.SetFloat("_EnableEmissive", 0f);
            m.DisableKeyword("ENABLE_EMISSIVE");
        }
        return stockAlbedo == null;
    }

    /// <summary>
    /// Copies the template's Enable float onto each bound clone, writing only where the values
    /// differ, and sets Keyword to match enabled. Only keyword changes are counted in the return
    /// value.
    /// </summary>
    internal static int SyncProjection(Material template, Material[] bound,
        bool enabled)
    {
        float value = template.GetFloat(Enable);
        int changed = 0;
        foreach (Material material in bound)
        {
            if (material.GetFloat(Enable) != value) material.SetFloat(Enable, value);
            if (material.IsKeywordEnabled(Keyword) != enabled)
            {
                if (enabled) material.EnableKeyword(Keyword);
                else material.DisableKeyword(Keyword);
                changed++;
            }
        }
        return changed;
    }

    /// <summary>
    /// Diagnostic line for Build's note. Missing float properties print "-", and present ones print
    /// with no decimals in invariant culture.
    /// </summary>
    private static string Describe(Material template, Material clone, int tinted, int slots)
    {
        string f(Material m, string p) =>
            m.HasProperty(p) ? m.GetFloat(p).ToString("F0", System.Globalization.CultureInfo.InvariantCulture) : "-";
        Texture? albedo = clone.HasProperty("_MainTex") ? clone.GetTexture("_MainTex") : null;
        Texture? surface = clone.HasProperty("_MetallicGlossMap")
            ? clone.GetTexture("_MetallicGlossMap") : null;
        return "shader=" + (clone.shader != null ? clone.shader.name : "?")
            + " template=" + (template.shader != null ? template.shader.name : "?")
            + " supports=" + f(clone, Supports)
            + " enable=" + f(clone, Enable)
            + " keyword=" + clone.IsKeywordEnabled(Keyword)
            + " emissive=" + clone.IsKeywordEnabled("ENABLE_EMISSIVE")
            + " mainTex=" + (albedo != null ? albedo.name : "none")
            + " tinted=" + tinted + "/" + slots
            + " surface=" + (surface != null ? surface.name : "none")
            + " shading=" + f(clone, "_ShadingType");
    }
}
