// Part of the engine stand-in (stands in for Unity): camera maths and rendering objects that keep
// their values and draw nothing.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine;

public sealed class Camera : Behaviour
{
    public float fieldOfView { get; set; } = 60f;
    public float nearClipPlane { get; set; } = 0.3f;
    public float farClipPlane { get; set; } = 1000f;
    public float aspect => (float)Screen.width / Screen.height;

    // The enabled camera on the first active object tagged MainCamera.
    public static Camera main
    {
        get
        {
            foreach (GameObject go in Engine.objects)
                if (go.tag == "MainCamera" && go.activeInHierarchy && go.GetComponent<Camera>() is { enabled: true } camera)
                    return camera;
            return null;
        }
    }

    float TanHalfFov => MathF.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);

    // Pixels from the bottom-left corner; z is the depth in front of the camera.
    public Vector3 WorldToScreenPoint(Vector3 position)
    {
        Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
        float x = local.x / (local.z * TanHalfFov * aspect), y = local.y / (local.z * TanHalfFov);
        return new Vector3((x + 1f) * 0.5f * Screen.width, (y + 1f) * 0.5f * Screen.height, local.z);
    }

    public Ray ScreenPointToRay(Vector3 position)
    {
        Vector3 direction = new((position.x / Screen.width * 2f - 1f) * TanHalfFov * aspect,
            (position.y / Screen.height * 2f - 1f) * TanHalfFov, 1f);
        Quaternion rotation = transform.rotation;
        return new Ray(transform.position + rotation * (direction * nearClipPlane), rotation * direction);
    }
}

public class Texture : Object { }

public sealed class Shader : Object
{
    /// <summary>
    /// This stub always returns a new Shader, where Unity returns null for a name it cannot find.
    /// </summary>
    public static Shader Find(string name) => new Shader { name = name };
}

public sealed class Mesh : Object
{
    public Vector3[] vertices { get; set; } = Array.Empty<Vector3>();
    public Vector3[] normals { get; set; } = Array.Empty<Vector3>();
    public int[] triangles { get; set; } = Array.Empty<int>();
    public Bounds bounds { get; set; }

    public void RecalculateBounds()
    {
        Vector3 min = vertices.Length > 0 ? vertices[0] : default, max = min;
        foreach (Vector3 v in vertices)
        {
            min = new(MathF.Min(min.x, v.x), MathF.Min(min.y, v.y), MathF.Min(min.z, v.z));
            max = new(MathF.Max(max.x, v.x), MathF.Max(max.y, v.y), MathF.Max(max.z, v.z));
        }
        Bounds b = default;
        b.SetMinMax(min, max);
        bounds = b;
    }

    public void RecalculateNormals()
    {
        var sum = new Vector3[vertices.Length];
        for (int i = 0; i + 2 < triangles.Length; i += 3)
        {
            int a = triangles[i], b = triangles[i + 1], c = triangles[i + 2];
            Vector3 n = Vector3.Cross(vertices[b] - vertices[a], vertices[c] - vertices[a]);
            sum[a] += n; sum[b] += n; sum[c] += n;
        }
        for (int i = 0; i < sum.Length; i++) sum[i] = sum[i].normalized;
        normals = sum;
    }
}

public class Material : Object
{
    readonly Dictionary<string, object> properties = new();
    readonly HashSet<string> keywords = new();
    readonly Dictionary<string, string> tags = new();
    public Shader shader { get; set; }
    public int renderQueue { get; set; } = 2000;

    public Material(Shader shader) { this.shader = shader; }

    public Material(Material source)
    {
        shader = source.shader;
        name = source.name;
        renderQueue = source.renderQueue;
        foreach (var pair in source.properties) properties[pair.Key] = pair.Value;
        keywords.UnionWith(source.keywords);
        foreach (var pair in source.tags) tags[pair.Key] = pair.Value;
    }

    public void SetColor(string name, Color value) => properties[name] = value;
    public Color GetColor(string name) => properties.TryGetValue(name, out object v) && v is Color c ? c : default;
    public void SetFloat(string name, float value) => properties[name] = value;
    public void SetTexture(string name, Texture value) => properties[name] = value;
    public void EnableKeyword(string keyword) => keywords.Add(keyword);
    public void SetOverrideTag(string tag, string value) => tags[tag] = value;
}

public sealed class MaterialPropertyBlock
{
    internal readonly Dictionary<string, object> values = new();
    public void Clear() => values.Clear();
    public void SetColor(string name, Color value) => values[name] = value;
}

public class Renderer : Component
{
    internal readonly MaterialPropertyBlock block = new();
    public bool enabled { get; set; } = true;
    public Material sharedMaterial { get; set; }
    public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
    public bool receiveShadows { get; set; } = true;

    // The block's values are copied, as the engine does, so the caller may reuse it.
    public void SetPropertyBlock(MaterialPropertyBlock properties)
    {
        block.Clear();
        if (properties != null) foreach (var pair in properties.values) block.values[pair.Key] = pair.Value;
    }
}

public sealed class MeshRenderer : Renderer { }

public sealed class MeshFilter : Component
{
    public Mesh sharedMesh { get; set; }
}

public sealed class LineRenderer : Renderer
{
    Vector3[] positions = Array.Empty<Vector3>();
    public bool useWorldSpace { get; set; } = true;
    public bool loop { get; set; }
    public int numCornerVertices { get; set; }
    public int numCapVertices { get; set; }
    public float widthMultiplier { get; set; } = 1f;
    public AnimationCurve widthCurve { get; set; } = AnimationCurve.Linear(0, 1, 1, 1);

    public int positionCount
    {
        get => positions.Length;
        set => Array.Resize(ref positions, value);
    }

    public void SetPosition(int index, Vector3 position) => positions[index] = position;
    public void SetPositions(Vector3[] values) => Array.Copy(values, positions, Math.Min(values.Length, positions.Length));
}

public sealed class AnimationCurve
{
    internal Vector2 start, end;
    public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
        new() { start = new(timeStart, valueStart), end = new(timeEnd, valueEnd) };
}

public class Collider : Component
{
    public bool enabled { get; set; } = true;
}

public struct RenderParams
{
    public Material material;
    public Bounds worldBounds;
    public ShadowCastingMode shadowCastingMode;
    public bool receiveShadows;
    public Camera camera;
    public RenderParams(Material mat) { this = default; material = mat; }
}

public static class Graphics
{
    // Nothing is drawn.
    public static void RenderMeshInstanced<T>(in RenderParams rparams, Mesh mesh, int submeshIndex, T[] instanceData,
        int instanceCount = -1, int startInstance = 0) where T : unmanaged { }
}
