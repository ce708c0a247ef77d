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
    internal static void Install(Harmony harmony)
    {
        Postfix(harmony, typeof(LG_PowerGenerator_Core), nameof(LG_PowerGenerator_Core.Setup), nameof(GeneratorSetUp));
        Postfix(harmony, typeof(LG_PowerGenerator_Core), nameof(LG_PowerGenerator_Core.SyncStatusChanged),
            nameof(GeneratorPowerChanged));
    }

    private static void Postfix(Harmony harmony, Type type, string method, string patch) =>
        harmony.Patch(AccessTools.Method(type, method) ?? throw new MissingMethodException(type.Name, method),
            postfix: new HarmonyMethod(typeof(Targets), patch));

    private static void GeneratorSetUp(LG_PowerGenerator_Core __instance) =>
        Guard("generator", __instance, () =>
        {
            var (model, body) = Generator(__instance);
            var mesh = body.GetComponent<MeshFilter>()?.sharedMesh;
            var source = body.GetComponent<MeshRenderer>();
            Fit.Require(mesh != null && source != null, "stock generator body has no mesh renderer");
            var product = Fit.Prepare(mesh!.bounds, Fit.Pose.Housing);
            BatchVisual.Attach(body, source!, product, worldPickup: false);
            Plates(model, body, __instance.CurrentState.status == ePowerGeneratorStatus.Powered);
        });

    /// <summary>Only a generator that wears the whale follows its power.</summary>
    private static void GeneratorPowerChanged(LG_PowerGenerator_Core __instance, pPowerGeneratorState state) =>
        Guard("generator", __instance, () =>
        {
            var (model, body) = Generator(__instance);
            if (body.Find("WCS.BatchVisual") != null)
            {
                Plates(model, body, state.status == ePowerGeneratorStatus.Powered);
            }
        });

    private static (Transform Model, Transform Body) Generator(LG_PowerGenerator_Core generator)
    {
        var model = generator.transform.Find("Generator");
        var body = model != null ? model.Find("g_Generator") : null;
        Fit.Require(body != null, "stock generator model missing");
        return (model!, body!);
    }

    private static void Plates(Transform model, Transform body, bool powered)
    {
        var slot = model.Find("g_slot");
        var lid = model.Find("g_lid");
        Fit.Require(slot != null && lid != null, "stock generator slot or lid missing");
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
            Plugin.LogSource.LogWarning(
                $"WCS kept the stock look of {kind} {target.name} ({target.GetInstanceID()}): {fault.Message}");
        }
    }
}
