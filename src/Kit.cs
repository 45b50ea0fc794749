using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Wendigo;

/// <summary>
/// Materials, the model file's parts and the joint hierarchy built from ModelLayout.
/// </summary>
internal static class Kit
{
    /// Indexed by PrefabBuilder's M_ constants.
    internal static Material[] Materials;
    private static Shader shader;

    internal static void Init() => shader = Shader.Find("Standard");

    /// Emission only when not black; see-through when alpha is under 1.
    internal static Material Mat(string name, float smoothness, float metallic, Color emission, float alpha)
    {
        var m = new Material(shader) { name = "Wendigo " + name, color = new Color(1f, 1f, 1f, alpha) };
        m.SetFloat("_Glossiness", smoothness);
        m.SetFloat("_Metallic", metallic);
        if (emission != Color.black)
        {
            m.EnableKeyword("_EMISSION");
            m.SetColor("_EmissionColor", emission);
        }
        if (alpha < 1f)
        {
            m.SetFloat("_Mode", 3f);
            m.EnableKeyword("_ALPHAPREMULTIPLY_ON");
            m.renderQueue = 3000;
        }
        return m;
    }

    /// The model file: part count, then for each part its name, vertex count and vertices
    /// (x, y, z around its pivot), submesh count, and for each submesh its material id, index
    /// count and triangle indices.
    internal static Dictionary<string, Part> LoadMeshes(byte[] bytes)
    {
        var parts = new Dictionary<string, Part>();
        using var r = new BinaryReader(new MemoryStream(bytes));
        for (int n = r.ReadInt32(), i = 0; i < n; i++)
        {
            var mesh = new Mesh { name = r.ReadString() };
            var vertices = new Vector3[r.ReadInt32()];
            for (var v = 0; v < vertices.Length; v++) vertices[v] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            mesh.vertices = vertices;
            var ids = new int[r.ReadInt32()];
            mesh.subMeshCount = ids.Length;
            for (var s = 0; s < ids.Length; s++)
            {
                ids[s] = r.ReadInt32();
                var tris = new int[r.ReadInt32()];
                for (var t = 0; t < tris.Length; t++) tris[t] = r.ReadInt32();
                mesh.SetTriangles(tris, s);
            }
            parts[mesh.name] = new Part { Mesh = mesh, MatIds = ids };
        }
        return parts;
    }

    /// A joint per attached part at its pivot under its parent's joint, showing the part's mesh.
    /// Every part is recorded in built; the joints are returned by name.
    internal static Dictionary<string, Transform> Build(Transform model, Dictionary<string, Part> parts, Dictionary<string, Part> built)
    {
        var joints = new Dictionary<string, Transform>();
        for (var i = 0; i < ModelLayout.Parts.Length; i++)
        {
            var name = ModelLayout.Parts[i];
            var part = parts[name];
            built[name] = part;
            if (Array.IndexOf(ModelLayout.Detached, name) >= 0) continue;
            var parent = ModelLayout.Parents[i];
            var joint = new GameObject(name).transform;
            joint.SetParent(parent == "" ? model : joints[parent], false);
            joint.localPosition = ModelLayout.Pivots[i] - (parent == "" ? Vector3.zero : ModelLayout.Pivots[Array.IndexOf(ModelLayout.Parts, parent)]);
            Show(joint.gameObject, part);
            joints[name] = joint;
        }
        return joints;
    }

    /// A new object showing the part there.
    internal static GameObject Prop(string name, Part part, Vector3 position, Quaternion rotation, float scale)
    {
        var go = new GameObject(name);
        go.transform.SetPositionAndRotation(position, rotation);
        go.transform.localScale = Vector3.one * scale;
        Show(go, part);
        return go;
    }

    private static void Show(GameObject go, Part part)
    {
        go.AddComponent<MeshFilter>().sharedMesh = part.Mesh;
        var materials = new Material[part.MatIds.Length];
        for (var i = 0; i < materials.Length; i++) materials[i] = Materials[part.MatIds[i]];
        go.AddComponent<MeshRenderer>().sharedMaterials = materials;
    }
}
