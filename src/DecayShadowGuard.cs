/*
 * Patches the ShadowEnemyRenderer.ShouldRender getter with a Harmony prefix. For active objects
 * whose names end in _DecayRenderer and that have no Renderer, the prefix reports false without
 * running the native getter. Installed turns true only after the patch is applied, and Skipped
 * exposes how many checks were answered early.
 */
using HarmonyLib;

namespace WhaleCellSkins {
    internal static class DecayShadowGuard {
        static int skipped;
        static float nextLog;
        internal static bool Installed { get; private set; }
        internal static int Skipped { get { return skipped; } }

        internal static void Install(Harmony harmony) {
            var getter = AccessTools.PropertyGetter(
                    typeof(ShadowEnemyRenderer), "ShouldRender");
            // A missing getter throws before patching, which leaves Installed false.
            if (getter == null) {
                throw new System.MissingMethodException(
                        "ShadowEnemyRenderer.get_ShouldRender");
            }

            harmony.Patch(getter,
                    prefix: new HarmonyMethod(typeof(DecayShadowGuard),
                            nameof(Before)));
            Plugin.LogSource.LogInfo(
                    "Render guard: ShadowEnemyRenderer.ShouldRender (renderer-less decay copy only)");
            Installed = true;
        }

        static bool Before(ShadowEnemyRenderer __instance, ref bool __result) {
            // Only answer early for an active renderer-less decay copy;
            // every other path runs the native getter.
            if (__instance == null || __instance.Renderer != null) {
                return true;
            }

            var go = __instance.gameObject;
            if (go == null || !go.activeInHierarchy ||
                    !go.name.EndsWith("_DecayRenderer",
                    System.StringComparison.Ordinal)) {
                return true;
            }

            // Returning false skips the native getter, so this __result becomes the answer.
            __result = false;
            skipped++;
            // Logs at most once every five seconds of unscaled time, with the running total of
            // skipped checks.
            if (UnityEngine.Time.unscaledTime >= nextLog) {
                nextLog = UnityEngine.Time.unscaledTime + 5f;
                Plugin.LogSource.LogInfo(
                        $"WCS_DECAY_SHADOW_SKIP go={go.name} " +
                        $"renderer=none skippedChecks={skipped}");
            }
            return false;
        }
    }
}
