/*
 * Hooks six game methods with Harmony postfixes so that generators and power cells get fitted art
 * after the game sets them up or wields them. Each postfix does its work inside Guard, so a
 * failure becomes one logged warning. Cells go through Dress with a pose chosen by the hook.
 * Generators are dressed and then handed to Plates. Power changes and first-person rendering
 * switches act only on objects that already carry the WCS.BatchVisual child that Dress leaves, so
 * the setup and wield hooks must run first.
 */
using System;
using HarmonyLib;
using LevelGeneration;
using UnityEngine;

namespace WhaleCellSkins;

/// <summary>
/// Joins the game to Fit, BatchVisual and GeneratorPlates through Harmony postfixes. A failure is
/// logged as a warning naming the object and the reason; the stock look stays and nothing is
/// thrown back into the game.
/// </summary>
internal static class Targets
{
    /// <summary>
    /// If the game lacks a target method, Postfix throws out of Install. Harmony applies each patch
    /// at once, so the patches made before that one stay in place.
    /// </summary>
    internal static void Install(Harmony harmony)
    {
        Postfix(harmony, typeof(LG_PowerGenerator_Core), nameof(LG_PowerGenerator_Core.Setup), nameof(GeneratorSetUp));
        Postfix(harmony, typeof(LG_PowerGenerator_Core), nameof(LG_PowerGenerator_Core.SyncStatusChanged),
            nameof(GeneratorPowerChanged));
        Postfix(harmony, typeof(CarryItemPickup_Core), nameof(CarryItemPickup_Core.Setup), nameof(CellSetUp));
        Postfix(harmony, typeof(ItemEquippable), nameof(ItemEquippable.OnWield), nameof(CellWielded));
        Postfix(harmony, typeof(CarryItemEquippableFirstPerson), nameof(CarryItemEquippableFirstPerson.OnWield),
            nameof(FirstPersonCellWielded));
        Postfix(harmony, typeof(CarryItemEquippableFirstPerson), nameof(CarryItemEquippableFirstPerson.SetFPSRendering),
            nameof(FirstPersonRenderingSwitched));
    }

    /// <summary>
    /// Harmony fills postfix parameters by name: __instance is the patched object, and state and
    /// enabled must match the original methods' parameter names.
    /// </summary>
    private static void Postfix(Harmony harmony, Type type, string method, string patch) =>
        harmony.Patch(AccessTools.Method(type, method) ?? throw new MissingMethodException(type.Name, method),
            postfix: new HarmonyMethod(typeof(Targets), patch));

    private static void GeneratorSetUp(LG_PowerGenerator_Core __instance) =>
        Guard("generator", __instance, () =>
        {
            var (model, body) = Generator(__instance);
            Dress(body, Fit.Pose.Housing);
            Plates(model, body, __instance.CurrentState.status == ePowerGeneratorStatus.Powered);
        });

    /// <summary>Only a generator that wears the whale follows its power.</summary>
    private static void GeneratorPowerChanged(LG_PowerGenerator_Core __instance, pPowerGeneratorState state) =>
        Guard("generator", __instance, () =>
        {
            var (model, body) = Generator(__instance);
            // Without this check, an undressed generator would reach Plates, fail to find this
            // child and log a warning on every power change.
            if (body.Find("WCS.BatchVisual") != null)
            {
                Plates(model, body, state.status == ePowerGeneratorStatus.Powered);
            }
        });

    /// <summary>
    /// This runs for every carry item; the g_Generator_Cell lookup restricts it to cells, which are
    /// dressed in the one pose that sets worldPickup.
    /// </summary>
    private static void CellSetUp(CarryItemPickup_Core __instance) =>
        Guard("cell", __instance, () => Dress(__instance.transform.Find("g_Generator_Cell"), Fit.Pose.Ground));

    /// <summary>
    /// This fires when any equippable is wielded; the same child lookup picks out cells.
    /// </summary>
    private static void CellWielded(ItemEquippable __instance) =>
        Guard("cell", __instance, () => Dress(__instance.transform.Find("g_Generator_Cell"), Fit.Pose.Carried));

    private static void FirstPersonCellWielded(CarryItemEquippableFirstPerson __instance) =>
        Guard("cell", __instance, () =>
        {
            var graphics = __instance.transform.Find("Generator_Cell");
            var visual = Dress(graphics != null ? graphics.Find("g_Generator_Cell") : null, Fit.Pose.FirstPerson);
            if (visual != null)
            {
                // graphics is non-null here, because visual can only be found through it.
                PalmSeat.Bind(visual.transform.parent, graphics!, __instance, "wield");
                visual.ArmComparison(__instance.ItemCamera);
            }
        });

    private static void FirstPersonRenderingSwitched(CarryItemEquippableFirstPerson __instance, bool enabled) =>
        Guard("cell", __instance, () =>
        {
            // This path resolves only after FirstPersonCellWielded has dressed the item; otherwise
            // the switch is ignored.
            var visual = __instance.transform.Find("Generator_Cell/g_Generator_Cell/WCS.BatchVisual");
            if (visual != null)
            {
                visual.GetComponent<BatchVisual>().SyncBoundProjection(enabled, receipt: true);
            }
        });

    /// <summary>
    /// Draws the pose's fitted art in place of the stock body; an item without a cell body is not a
    /// cell and is left alone.
    /// </summary>
    private static BatchVisual? Dress(Transform? body, Fit.Pose pose)
    {
        if (body == null)
        {
            return null;
        }
        var mesh = body.GetComponent<MeshFilter>()?.sharedMesh;
        var source = body.GetComponent<MeshRenderer>();
        Fit.Require(mesh != null && source != null, "stock body has no mesh renderer");
        // Fitting starts from the stock mesh's bounds, so the art is sized to the body it
        // replaces.
        BatchVisual.Attach(body, source!, Fit.Prepare(mesh!.bounds, pose), worldPickup: pose == Fit.Pose.Ground);
        // The child that Attach leaves is the one that Plates and the power hook look for.
        return body.Find("WCS.BatchVisual").GetComponent<BatchVisual>();
    }

    private static (Transform Model, Transform Body) Generator(LG_PowerGenerator_Core generator)
    {
        var model = generator.transform.Find("Generator");
        var body = model != null ? model.Find("g_Generator") : null;
        // model is non-null whenever body is, because body is only looked up through it.
        Fit.Require(body != null, "stock generator model missing");
        return (model!, body!);
    }

    private static void Plates(Transform model, Transform body, bool powered)
    {
        var slot = model.Find("g_slot");
        var lid = model.Find("g_lid");
        Fit.Require(slot != null && lid != null, "stock generator slot or lid missing");
        // This passes the dressed art's renderer, so Plates must run after Dress.
        GeneratorPlates.Apply(model, slot!.gameObject, lid!.gameObject,
            body.Find("WCS.BatchVisual").GetComponent<MeshRenderer>(), powered);
    }

    private static void Guard(string kind, Component target, Action skin)
    {
        try
        {
            skin();
        }
        catch (Exception fault)
        {
            // The instance ID tells apart objects that share a name.
            Plugin.LogSource.LogWarning(
                $"WCS kept the stock look of {kind} {target.name} ({target.GetInstanceID()}): {fault.Message}");
        }
    }
}
