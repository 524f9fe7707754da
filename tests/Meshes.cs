/*
 * Node and Strip build the fake geometry for the tower and pad tests. Node makes a named child at
 * a local position, and Strip puts a generated mesh with a renderer on such a node.
 */
using UnityEngine;

static class Meshes
{
    public static Transform Node(Transform parent, string name, Vector3 local)
    {
        var t = new GameObject(name).transform;
        t.SetParent(parent, false);
        t.localPosition = local;
        return t;
    }

    // A MeshFilter+MeshRenderer under parent: n triangles zig-zagging from a to b (parent space), x alternating a.x/b.x.
    public static MeshFilter Strip(Transform parent, string name, Vector3 a, Vector3 b, int n)
    {
        var v = new Vector3[n + 2];
        var t = new int[3 * n];
        for (int k = 0; k < n + 2; k++)
            v[k] = new Vector3(k % 2 == 0 ? a.x : b.x, a.y + (b.y - a.y) * k / (n + 1f), a.z + (b.z - a.z) * k / (n + 1f));
        // Triangle j uses vertices j, j+1 and j+2. For example, n 2 gives 0,1,2 and then 1,2,3.
        for (int i = 0; i < 3 * n; i++) t[i] = i / 3 + i % 3;
        var m = new Mesh { name = name, vertices = v };
        m.SetTriangles(t, 0);
        var go = Node(parent, name, Vector3.zero).gameObject;
        go.AddComponent<MeshRenderer>();
        var f = go.AddComponent<MeshFilter>();
        f.sharedMesh = m;
        return f;
    }
}
