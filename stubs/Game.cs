// Stand-in for the game: the types that the plug-in patches and reads, with the plain behaviour
// that the plug-in relies on, and Prefabs, which builds the game's stock models (names, meshes,
// bounds and grip point as the game ships them) for the example and the tests.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using LevelGeneration;
using UnityEngine;
using UnityEngine.Rendering;

public class Item : MonoBehaviour
{
    public Item(IntPtr pointer) : base(pointer) { }
}

/// <summary>The cell lying in the level.</summary>
public class CarryItemPickup_Core : Item
{
    public CarryItemPickup_Core(IntPtr pointer) : base(pointer) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup() => gameObject.SetActive(true);
}

/// <summary>A wielded item, in third person as the other players see it.</summary>
public class ItemEquippable : Item
{
    public ItemEquippable(IntPtr pointer) : base(pointer) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnWield() => gameObject.SetActive(true);
}

/// <summary>The local player's first-person cell.</summary>
public class CarryItemEquippableFirstPerson : ItemEquippable
{
    public CarryItemEquippableFirstPerson(IntPtr pointer) : base(pointer) { }

    /// <summary>The camera that draws first-person items.</summary>
    public Camera ItemCamera;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnWield() => gameObject.SetActive(true);

    /// <summary>Switches first-person rendering on the stock cell material.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetFPSRendering(bool enabled)
    {
        var material = transform.Find("Generator_Cell/g_Generator_Cell").GetComponent<MeshRenderer>().sharedMaterial;
        material.SetFloat("_EnableFPSRendering", enabled ? 1f : 0f);
        if (enabled) material.EnableKeyword("ENABLE_FPS_RENDERING");
        else material.DisableKeyword("ENABLE_FPS_RENDERING");
    }
}

/// <summary>Draws an enemy into the shadow-enemy depth texture while it should render.</summary>
public sealed class ShadowEnemyRenderer : MonoBehaviour
{
    public static List<ShadowEnemyRenderer> Instances = new();

    public ShadowEnemyRenderer(IntPtr pointer) : base(pointer) { }

    public Component MovingCuller;
    public Renderer Renderer => GetComponent<Renderer>();

    /// <summary>Reads its renderer, so a copy without one throws, as the game's getter does.</summary>
    public bool ShouldRender
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => Renderer.enabled && !Renderer.forceRenderingOff && gameObject.activeInHierarchy;
    }

    private void OnEnable() => Instances.Add(this);
    private void OnDisable() => Instances.Remove(this);
}

/// <summary>The game's render pipe: before each camera culls, it gathers the shadow-enemy draws.</summary>
public static class RenderPipe
{
    public sealed class CameraData
    {
        public RenderingPath renderingPath;
        public bool usesShadowEnemyDepthTexture;
        public int cmdsAdded;
        public int frameCount;
    }

    public static Dictionary<Camera, CameraData> s_cameraData = new();
    public static List<Renderer> s_shadowEnemyDepthCMD;
    public static Material s_shadowEnemyDepthMaterial;

    /// <summary>Stand-in only: the game sets a camera up for its pipe.</summary>
    public static void Serve(Camera camera)
    {
        s_shadowEnemyDepthCMD ??= new List<Renderer>();
        s_shadowEnemyDepthMaterial ??= new Material(Shader.Find("Standard")) { name = "ShadowEnemyDepth" };
        s_cameraData[camera] = new CameraData { renderingPath = camera.actualRenderingPath, usesShadowEnemyDepthTexture = true };
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void OnCameraPreCull(Camera camera)
    {
        if (!s_cameraData.TryGetValue(camera, out var data)) return;
        data.frameCount = Host.Frames;
        GatherCommands(data);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void GatherCommands(CameraData data)
    {
        s_shadowEnemyDepthCMD.Clear();
        data.cmdsAdded = 0;
        for (int i = 0; i < ShadowEnemyRenderer.Instances.Count; i++)
        {
            var entry = ShadowEnemyRenderer.Instances[i];
            if (!entry.ShouldRender) continue;
            s_shadowEnemyDepthCMD.Add(entry.Renderer);
            data.cmdsAdded++;
        }
    }
}

namespace LevelGeneration
{
    public enum ePowerGeneratorStatus { Powered, UnPowered }

    public struct pPowerGeneratorState
    {
        public ePowerGeneratorStatus status;
    }

    public sealed class LG_PowerGenerator_Core : MonoBehaviour
    {
        public LG_PowerGenerator_Core(IntPtr pointer) : base(pointer) { }

        public pPowerGeneratorState CurrentState;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Setup() => CurrentState = new pPowerGeneratorState { status = ePowerGeneratorStatus.UnPowered };

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SyncStatusChanged(pPowerGeneratorState state, bool isDropinState) => CurrentState = state;
    }
}

/// <summary>Stand-in only: the game's stock models, built as its prefabs are.</summary>
public static class Prefabs
{
    private static readonly Shader ItemShader = new("Custom/ItemStandard", "_MainTex", "_BumpMap", "_MetallicGlossMap",
        "_EmissiveMap", "_EmissiveColor", "_EnableEmissive", "_SupportsFPSRendering", "_EnableFPSRendering", "_ShadingType");

    // The stock cell body, long along x.
    public static readonly Vector3 CellMin = new(-0.46431506f, -0.10027259f, -0.07f);
    public static readonly Vector3 CellMax = new(0.74831506f, -0.10027259f + 0.23052958f, 0.23f);
    // The left-hand grip in the cell body's space.
    public static readonly Vector3 LeftHand = new(0.084919f, -0.14354299f, 0.077723f);

    /// <summary>A generator: its model holds the body, slot, lid, power indicator and three shadow cubes.</summary>
    public static LG_PowerGenerator_Core PowerGenerator()
    {
        var root = new GameObject("PowerGenerator(Clone)");
        var model = Child(root.transform, "Generator");
        Piece(model, "g_Generator", "g_Generator", new(-0.5f, 0f, -0.4f), new(0.5f, 1.2f, 0.4f), 8, StockMaterial());
        Piece(model, "g_slot", "g_slot", new(-0.2f, 0.9f, -0.42f), new(0.2f, 1.1f, -0.4f), 114, StockMaterial());
        Piece(model, "g_lid", "g_lid", new(-0.25f, 1.2f, -0.3f), new(0.25f, 1.22f, 0.3f), 20, StockMaterial());
        Piece(model, "display_powerindicator", "display_powerindicator", new(-0.1f, 0.7f, -0.42f), new(0.1f, 0.8f, -0.4f), 8, StockMaterial());
        for (int i = 0; i < 3; i++)
        {
            var shadow = Piece(model, "Generator_Slot_shadow_1" + (i == 0 ? "" : $" ({i})"), "Cube",
                new(-0.2f + 0.15f * i, 0.9f, -0.4f), new(-0.1f + 0.15f * i, 1.1f, -0.3f), 24, StockMaterial());
            shadow.GetComponent<MeshRenderer>().shadowCastingMode = ShadowCastingMode.ShadowsOnly;
        }
        return root.AddComponent<LG_PowerGenerator_Core>();
    }

    /// <summary>The cell lying in the level: its body g_Generator_Cell under the pickup.</summary>
    public static CarryItemPickup_Core CellPickup()
    {
        var root = new GameObject("Generator_Cell_Pickup(Clone)");
        CellBody(root.transform);
        return root.AddComponent<CarryItemPickup_Core>();
    }

    /// <summary>The cell as other players see it carried.</summary>
    public static ItemEquippable CellThirdPerson()
    {
        var root = new GameObject("Generator_Cell_ThirdPerson(Clone)");
        CellBody(root.transform);
        return root.AddComponent<ItemEquippable>();
    }

    /// <summary>
    /// The first-person cell: Generator_Cell_FirstPerson(Clone) → Generator_Cell →
    /// g_Generator_Cell (scaled 0.8, raised 0.08021809), with the left-hand grip beside it.
    /// </summary>
    public static CarryItemEquippableFirstPerson CellFirstPerson()
    {
        var root = new GameObject("Generator_Cell_FirstPerson(Clone)");
        var rig = Child(root.transform, "Generator_Cell");
        var body = CellBody(rig);
        body.localPosition = new Vector3(0f, 0.08021809f, 0f);
        body.localScale = Vector3.one * 0.8f;
        var grip = Child(Child(rig, "Generator_Cell_GripAlign"), "LeftHand");
        grip.localPosition = body.localPosition + LeftHand * 0.8f;
        var camera = new GameObject("FPItemCamera").AddComponent<Camera>();
        camera.transform.SetParent(root.transform, false);
        camera.transform.localPosition = new Vector3(0.1f, 0.3f, -0.6f);
        camera.fieldOfView = 50f;
        root.SetActive(false);
        var item = root.AddComponent<CarryItemEquippableFirstPerson>();
        item.ItemCamera = camera;
        return item;
    }

    private static Transform CellBody(Transform parent)
    {
        var material = new Material(ItemShader) { name = "Generator_Cell" };
        material.SetFloat("_SupportsFPSRendering", 1f);
        material.SetFloat("_EnableFPSRendering", 1f);
        material.EnableKeyword("ENABLE_FPS_RENDERING");
        return Piece(parent, "g_Generator_Cell", "g_Generator_Cell", CellMin, CellMax, 24, material);
    }

    private static Material StockMaterial() => new(ItemShader) { name = "Generator" };

    private static Transform Child(Transform parent, string name)
    {
        var child = new GameObject(name).transform;
        child.SetParent(parent, false);
        return child;
    }

    private static Transform Piece(Transform parent, string name, string meshName, Vector3 min, Vector3 max, int vertices, Material material)
    {
        var node = Child(parent, name);
        node.gameObject.AddComponent<MeshFilter>().sharedMesh = Box(meshName, min, max, vertices);
        node.gameObject.AddComponent<MeshRenderer>().sharedMaterial = material;
        return node;
    }

    /// <summary>A closed box of 12 outward triangles; extra vertices repeat a corner.</summary>
    private static Mesh Box(string name, Vector3 min, Vector3 max, int vertexCount)
    {
        var corners = Enumerable.Range(0, 8).Select(i => new Vector3(
            (i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z)).ToList();
        var center = (min + max) * 0.5f;
        var vertices = corners.Concat(Enumerable.Repeat(corners[0], vertexCount - 8)).ToArray();
        var mesh = new Mesh { name = name };
        mesh.vertices = vertices;
        mesh.normals = vertices.Select(v => (v - center).normalized).ToArray();
        mesh.uv = new Vector2[vertexCount];
        mesh.triangles = new[]
        {
            0, 2, 3, 0, 3, 1, 4, 5, 7, 4, 7, 6, 0, 4, 6, 0, 6, 2,
            1, 3, 7, 1, 7, 5, 0, 1, 5, 0, 5, 4, 2, 6, 7, 2, 7, 3,
        };
        return mesh;
    }
}
