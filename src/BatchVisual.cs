/*
 * Replaces a body's stock mesh renderer with a child renderer that draws a substitute mesh and
 * materials, and hides the stock renderer while the child exists. Attach creates or reuses the
 * child. Follow keeps the child's visibility and layer in step with the stock renderer every
 * LateUpdate, and OnDestroy restores the stock renderer's saved forceRenderingOff. When
 * first-person materials are built, SyncBoundProjection keeps their projection state and property
 * block matched to the stock material. An armed comparison lets a held key chord swap back to the
 * stock look while camera matrices are logged.
 */
using BepInEx.Unity.IL2CPP.Utils.Collections;
using UnityEngine;

namespace WhaleCellSkins {
    public sealed class BatchVisual : MonoBehaviour {
        /// <summary>
        /// original is the stock renderer being replaced and visual is the child's renderer; both
        /// are set only on the first Attach, and armed marks that setup as complete.
        /// </summary>
        MeshRenderer original, visual;
        /// <summary>
        /// First-person materials built and owned by this component; null when the skin materials
        /// are used directly, and Release destroys them.
        /// </summary>
        Material[] fp;
        /// <summary>
        /// savedOff holds the stock renderer's forceRenderingOff from before the takeover and is
        /// the value that OnDestroy and the comparison restore; worldPickup makes Follow hide the
        /// stock renderer again whenever something else shows it.
        /// </summary>
        bool savedOff, armed, worldPickup;
        MaterialPropertyBlock fpBlock;
        Camera compareCam;
        /// <summary>
        /// Unscaled time at which one comparison log is due; a negative value means none is
        /// pending.
        /// </summary>
        float sampleAt;
        /// <summary>
        /// True while the held key chord shows the stock renderer instead of the child.
        /// </summary>
        bool stockShown;

        /// <summary>
        /// Pointer constructor required for a component injected into IL2CPP.
        /// </summary>
        public BatchVisual(System.IntPtr p) : base(p) { }

        /// <summary>
        /// Comparison applies only with first-person materials; the first log is scheduled one
        /// second ahead, so arming at unscaledTime 10 logs in the first LateUpdate at or after 11.
        /// </summary>
        internal void ArmComparison(Camera cam) {
            if (fp == null) {
                return;
            }

            compareCam = cam;
            sampleAt = Time.unscaledTime + 1f;
        }

        internal void SetReference(bool on) {
            if (!armed || fp == null || original == null || visual == null ||
                    on == stockShown) {
                return;
            }

            stockShown = on;
            // Showing stock restores the pre-takeover value rather than forcing the renderer on,
            // so a stock renderer that was already hidden stays hidden; Follow then disables the
            // child while stockShown is set.
            original.forceRenderingOff = on ? savedOff : true;
            Follow();
        }

        [Il2CppInterop.Runtime.Attributes.HideFromIl2CppAttribute]
        static string MatrixText(Matrix4x4 m) {
            return System.FormattableString.Invariant(
                    $"{m.m00:G7},{m.m01:G7},{m.m02:G7},{m.m03:G7};{m.m10:G7},{m.m11:G7},{m.m12:G7},{m.m13:G7};{m.m20:G7},{m.m21:G7},{m.m22:G7},{m.m23:G7};{m.m30:G7},{m.m31:G7},{m.m32:G7},{m.m33:G7}");
        }

        /// <summary>
        /// Returns to the child's look and stops comparison logging when the component is disabled.
        /// </summary>
        void OnDisable() {
            SetReference(false);
            compareCam = null;
        }

        internal static void Attach(Transform body, MeshRenderer source,
                Fit.Product p, bool worldPickup) {
            // A later call on the same body finds the child by this fixed name and reuses it
            // instead of adding a second one.
            var existing = body.Find("WCS.BatchVisual");
            GameObject created = null;
            var first = existing == null;
            try {
                var child = existing;
                if (first) {
                    created = new GameObject("WCS.BatchVisual");
                    // Created inactive so that the components and state are in place before it
                    // first renders.
                    created.SetActive(false);
                    child = created.transform;
                    child.SetParent(body, false);
                    created.AddComponent<MeshFilter>();
                    created.AddComponent<MeshRenderer>();
                    created.AddComponent<BatchVisual>();
                }

                var bv = child.GetComponent<BatchVisual>();
                // A same-named child without this component is left as it is, because only an
                // object created by this call is destroyed on failure.
                if (bv == null) {
                    throw new System.Exception("Foreign child shares WCS name");
                }

                var filter = child.GetComponent<MeshFilter>();
                var renderer = child.GetComponent<MeshRenderer>();
                // Materials are rebuilt only when the mesh changes, and Materials releases any
                // earlier first-person set before building.
                if (filter.sharedMesh != p.Mesh) {
                    renderer.sharedMaterials = bv.Materials(body, source, p.Materials);
                    filter.sharedMesh = p.Mesh;
                }

                if (filter.sharedMesh != p.Mesh ||
                        renderer.sharedMaterials.Length != p.Materials.Length) {
                    throw new System.Exception("Batch child incomplete");
                }

                // Stock state is captured only on the first attach and before the stock renderer
                // is hidden, so savedOff records its prior value and not the forced one.
                if (first) {
                    bv.original = source;
                    bv.visual = renderer;
                    bv.savedOff = source.forceRenderingOff;
                    bv.worldPickup = worldPickup;
                    renderer.shadowCastingMode = source.shadowCastingMode;
                    renderer.receiveShadows = source.receiveShadows;
                    bv.armed = true;
                    bv.Follow();
                    created.SetActive(true);
                    source.forceRenderingOff = true;
                }
                else {
                    bv.Follow();
                }

                if (bv.fp != null) {
                    bv.SyncBoundProjection(source.sharedMaterial
                            .IsKeywordEnabled("ENABLE_FPS_RENDERING"), false);
                }
            }
            catch {
                if (created != null) {
                    Object.Destroy(created);
                }

                throw;
            }
        }

        internal void SyncBoundProjection(bool enabledFP, bool receipt) {
            if (!armed || fp == null || visual == null || original == null) {
                return;
            }

            Material[] slots = visual.sharedMaterials;
            var clone = original.sharedMaterial;
            if (clone == null || slots.Length != fp.Length || slots.Length == 0) {
                return;
            }
            for (int materialIndex = 0; materialIndex < slots.Length; materialIndex++) {
                var slot = slots[materialIndex];
                // Each slot must be the built material itself, or share its shader and have a name
                // that starts with its name.
                if (slot == null || fp[materialIndex] == null ||
                        (slot != fp[materialIndex] &&
                        (slot.shader != fp[materialIndex].shader ||
                        !slot.name.StartsWith(fp[materialIndex].name,
                        System.StringComparison.Ordinal))))
                    // Preserve a complete foreign row.
                    return;
            }

            // The changed-slot count feeds only the receipt log; copying the stock renderer's
            // property block keeps per-renderer overrides identical on the child.
            int changed = FpChildMaterial.SyncProjection(clone, slots, enabledFP);
            fpBlock ??= new MaterialPropertyBlock();
            original.GetPropertyBlock(fpBlock);
            visual.SetPropertyBlock(fpBlock);
            if (receipt) {
                Plugin.LogSource.LogInfo(
                        $"WCS_FP_SWITCH enabled={enabledFP} " +
                        $"activeSlots={slots.Length} corrected={changed}");
            }
        }

        void LateUpdate() {
            if (!armed || original == null || visual == null) {
                return;
            }

            if (compareCam != null) {
                // Holding Right Control and F9 together shows the stock renderer.
                bool stock = Input.GetKey(KeyCode.RightControl) &&
                        Input.GetKey(KeyCode.F9);
                bool changed = stock != stockShown;
                SetReference(stock);
                // Logs on every switch and once when the scheduled sample comes due; resetting
                // sampleAt stops repeated timed logs.
                if (changed || (sampleAt >= 0f && Time.unscaledTime >= sampleAt)) {
                    sampleAt = -1f;
                    // Body-to-camera matrix: the camera's view matrix times the stock renderer's
                    // local-to-world matrix.
                    var model = compareCam.worldToCameraMatrix *
                            original.transform.localToWorldMatrix;
                    Plugin.LogSource.LogInfo(
                            $"WCS_FP_AB stock={stockShown} itemCamera=" +
                            $"{compareCam.name} fov={compareCam.fieldOfView:F2} " +
                            $"aspect={compareCam.aspect:F4} bodyView={MatrixText(model)} " +
                            $"projection={MatrixText(compareCam.projectionMatrix)}");
                }
            }
            Follow();
        }

        void Follow() {
            // For world pickups, a stock renderer that something else has shown again has its
            // saved state set to visible and is hidden again.
            if (worldPickup && !original.forceRenderingOff) {
                savedOff = false;
                original.forceRenderingOff = true;
            }

            // The child draws only when the stock renderer would have drawn and no stock
            // comparison is being shown.
            bool stock = original.enabled && !savedOff;
            var want = stock && !stockShown;
            if (visual.enabled != want) {
                visual.enabled = want;
            }

            if (worldPickup && want && visual.forceRenderingOff) {
                visual.forceRenderingOff = false;
            }

            // Layer is mirrored so that cameras cull the child exactly like the stock renderer.
            var layer = original.gameObject.layer;
            if (gameObject.layer != layer) {
                gameObject.layer = layer;
            }
        }

        [Il2CppInterop.Runtime.Attributes.HideFromIl2CppAttribute]
        Material[] Materials(Transform body, MeshRenderer source,
                Material[] skin) {
            Release();
            // Without first-person handling, the skin materials are used as they are and fp stays
            // null.
            if (!FpChildMaterial.Applies(body, source)) {
                return skin;
            }

            var mats = FpChildMaterial.Build(source, skin, out var why);
            if (why != null) {
                Plugin.LogSource.LogInfo("WCS FP material " + why);
            }
            // A failed build also falls back to the skin materials.
            if (mats == null) {
                return skin;
            }

            fp = mats;
            return mats;
        }

        void Release() {
            if (fp == null) {
                return;
            }

            var old = fp;
            // fp is cleared first, so the guards in the other methods treat the component as
            // having no first-person materials.
            fp = null;
            foreach (var m in old) {
                if (m != null) {
                    Assets.Release(m);
                    Object.Destroy(m);
                }
            }
        }

        void OnDestroy() {
            Release();
            if (armed && original != null) {
                // Restores the stock renderer to its pre-takeover visibility.
                original.forceRenderingOff = savedOff;
            }
        }
    }
}
