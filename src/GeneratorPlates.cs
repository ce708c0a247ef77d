/*
 * Hides the stock generator's slot, lid and power-indicator renderers, detaches up to three
 * shadow-only cube meshes, and drives the skin's emissive slots from a powered flag through
 * per-slot property blocks. Apply validates the three stock pieces, adds the component on first
 * install and records each renderer's prior forceRenderingOff. It then sets power, strips shadows
 * once and calls LateUpdate itself so hiding starts immediately. The recorded flags and detached
 * meshes are what OnDestroy puts back.
 */
using System;
using BepInEx.Unity.IL2CPP.Utils;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Rendering;

namespace WhaleCellSkins;

/// <summary>
/// The stock cell's slot, lid, and power-indicator meshes (114, 20, and 8 verts)
/// are force-hidden in a late pass; the power indicator only once the skin's
/// power state was applied. Everything is restored when the component goes.
/// </summary>
public sealed class GeneratorPlates : MonoBehaviour
{
    /// <summary>
    /// Stock renderers returned by Plate. display is assigned last, so Apply treats a missing
    /// display as a missing install.
    /// </summary>
    private MeshRenderer? slot;
    private MeshRenderer? lid;
    private MeshRenderer? display;
    /// <summary>
    /// Index-aligned with the three shadow node names, and unmatched entries stay null; a null
    /// array means shadows were never processed.
    /// </summary>
    private MeshFilter[]? shadowFilters;
    private Mesh[]? originalShadowMeshes;
    /// <summary>
    /// forceRenderingOff values seen before this component hid anything. They are recorded only
    /// during install, so later Apply calls never capture the hidden state.
    /// </summary>
    private bool slotWasOff;
    private bool lidWasOff;
    private bool displayWasOff;
    /// <summary>
    /// Set only after SetPower succeeds; until then LateUpdate leaves the indicator alone.
    /// </summary>
    private bool showingPower;
    /// <summary>
    /// Reused across slots and calls; GetPropertyBlock refills it for each slot before any edits.
    /// </summary>
    private MaterialPropertyBlock? block;

    public GeneratorPlates(IntPtr pointer) : base(pointer) { }

    internal static void Apply(Transform model, GameObject slotObject, GameObject lidObject,
        MeshRenderer skin, bool powered)
    {
        var plates = model.GetComponent<GeneratorPlates>();
        // All three Plate checks run before the component is added, so an unexpected model throws
        // with nothing changed. A destroyed display also triggers a reinstall.
        if (plates == null || plates.display == null)
        {
            MeshRenderer slotPlate = Plate(slotObject, "g_slot", 114);
            MeshRenderer lidPlate = Plate(lidObject, "g_lid", 20);
            MeshRenderer indicator = Plate(
                model.Find("display_powerindicator").gameObject, "display_powerindicator", 8);
            plates ??= model.gameObject.AddComponent<GeneratorPlates>();
            plates.slot = slotPlate;
            plates.lid = lidPlate;
            plates.slotWasOff = slotPlate.forceRenderingOff;
            plates.lidWasOff = lidPlate.forceRenderingOff;
            plates.displayWasOff = indicator.forceRenderingOff;
            plates.display = indicator;
        }
        // On failure the indicator returns to its recorded state and stops being hidden, while
        // slot and lid stay under this component's per-frame hiding.
        try
        {
            plates.SetPower(skin, powered);
            plates.showingPower = true;
        }
        catch
        {
            plates.showingPower = false;
            plates.display.forceRenderingOff = plates.displayWasOff;
            throw;
        }
        // Shadows are detached at most once per component; the array's presence marks that it has
        // been done.
        if (plates.shadowFilters == null) plates.RemoveStockShadows(model);
        // Called directly so the pieces are hidden before this component's first scheduled
        // LateUpdate.
        plates.LateUpdate();
        Plugin.LogSource.LogInfo(
            $"WCS_GEN_POWER generator={model.GetInstanceID()} powered={powered} emission={powered && Assets.Emitting} indicatorHidden={plates.display.forceRenderingOff}");
    }

    /// <summary>
    /// Checks nodes "Generator_Slot_shadow_1", "... (1)" and "... (2)". A node qualifies only as a
    /// leaf with no collider, a ShadowsOnly renderer and a 24-vertex mesh named "Cube". Its mesh is
    /// unset and remembered for OnDestroy.
    /// </summary>
    private void RemoveStockShadows(Transform model)
    {
        shadowFilters = new MeshFilter[3];
        originalShadowMeshes = new Mesh[3];
        int detached = 0;
        for (int index = 0; index < 3; index++)
        {
            Transform? node = model.Find("Generator_Slot_shadow_1" + (index == 0 ? "" : $" ({index})"));
            if (node == null || node.childCount != 0 || node.GetComponent<Collider>() != null)
                continue;
            MeshRenderer? shadow = node.GetComponent<MeshRenderer>();
            MeshFilter? filter = node.GetComponent<MeshFilter>();
            Mesh? mesh = filter?.sharedMesh;
            if (shadow == null || shadow.shadowCastingMode != ShadowCastingMode.ShadowsOnly
                || mesh == null || mesh.name != "Cube"
                || mesh.vertexCount != 24)
                continue;
            shadowFilters[index] = filter!;
            originalShadowMeshes[index] = mesh;
            filter!.sharedMesh = null;
            detached++;
        }
        Plugin.LogSource.LogInfo(
            $"WCS_GEN_SHADOW generator={model.GetInstanceID()} detached={detached}/3");
    }

    // Name, mesh name, and vertex count identify the exact stock pieces before
    // any renderer state is touched; a mismatch aborts the whole shell install.
    private static MeshRenderer Plate(GameObject node, string name, int vertices)
    {
        var renderer = node.GetComponent<MeshRenderer>();
        Mesh? mesh = node.GetComponent<MeshFilter>()?.sharedMesh;
        if (node.name != name || renderer == null || mesh == null
            || mesh.name != name || mesh.vertexCount != vertices)
            throw new InvalidOperationException("Unexpected generator visual: " + name);
        return renderer;
    }

    /// <summary>
    /// Edits the property block of each slot whose shared material has the _EMISSION keyword.
    /// Powered with Assets.Emitting gives a blue-cyan emission; powered without it tints the base
    /// colour; unpowered gives black emission and the plain colour. The shared materials themselves
    /// are never written.
    /// </summary>
    private void SetPower(MeshRenderer skin, bool powered)
    {
        Il2CppReferenceArray<Material> materials = skin.sharedMaterials;
        int emissive = 0;
        block ??= new MaterialPropertyBlock();
        for (int slot = 0; slot < materials.Length; slot++)
        {
            Material material = materials[slot];
            if (!material.IsKeywordEnabled("_EMISSION")) continue;
            skin.GetPropertyBlock(block, slot);
            // The material named "WCS.whale.0" gets 35% strength, giving emission (0.112, 0.315,
            // 0.5425).
            float scale = material.name == "WCS.whale.0" ? 0.35f : 1f;
            block.SetColor(
                "_EmissionColor",
                powered && Assets.Emitting
                    ? new Color(0.32f * scale, 0.9f * scale, 1.55f * scale, 1f)
                    : Color.black);
            block.SetColor("_Color", powered && !Assets.Emitting
                ? material.color * new Color(0.32f, 0.93f, 1f, 1f)
                : material.color);
            skin.SetPropertyBlock(block, slot);
            emissive++;
        }
        // Fit.Require is given the check that at least one slot was emissive; a throw here lands
        // in Apply's catch.
        Fit.Require(emissive > 0, "no emissive whale slots; leaving stock display alone");
    }

    /// <summary>
    /// Runs after every Update, so a renderer found on again is forced off before rendering; the
    /// indicator is hidden only once power is showing.
    /// </summary>
    private void LateUpdate()
    {
        Hide(slot);
        Hide(lid);
        if (showingPower) Hide(display);
    }

    private static void Hide(MeshRenderer? renderer)
    {
        if (renderer != null && !renderer.forceRenderingOff)
            renderer.forceRenderingOff = true;
    }

    /// <summary>
    /// Puts each shadow mesh back only where the filter is still empty, leaving any mesh assigned
    /// since then untouched, then restores each recorded render flag.
    /// </summary>
    private void OnDestroy()
    {
        if (shadowFilters != null)
            for (int index = 0; index < shadowFilters.Length; index++)
            {
                MeshFilter? filter = shadowFilters[index];
                if (filter != null && filter.sharedMesh == null
                    && originalShadowMeshes![index] != null)
                    filter.sharedMesh = originalShadowMeshes![index];
            }
        if (slot != null) slot.forceRenderingOff = slotWasOff;
        if (lid != null) lid.forceRenderingOff = lidWasOff;
        if (display != null) display.forceRenderingOff = displayWasOff;
    }
}
