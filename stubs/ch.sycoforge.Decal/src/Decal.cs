// Stand-in for the Easy Decal library that the game ships (ch.sycoforge.Decal; not available here): the decal mesh buffers.
using System.Collections.Generic;
using ch.sycoforge.Decal.Projectors.Geometry;
using UnityEngine;

namespace ch.sycoforge.Decal
{
    // The eight corners of the unit cube a decal projects through, worked out once.
    public static class MeshUtil
    {
        public static readonly Vector3[] Corners;

        static MeshUtil()
        {
            Corners = new Vector3[8];
            for (int i = 0; i < 8; i++) Corners[i] = new Vector3((i & 1) - 0.5f, ((i >> 1) & 1) - 0.5f, ((i >> 2) & 1) - 0.5f);
        }
    }

    // Keeps the decal meshes made so far.
    public static class EasyDecalManager
    {
        public static readonly List<DynamicMesh> Meshes;

        static EasyDecalManager() { Meshes = new List<DynamicMesh>(); }
    }

    // A decal in the world (a bullet hole, say): its mesh is built when it wakes.
    public class EasyDecal : MonoBehaviour
    {
        public DynamicMesh Mesh;

        private void Awake() { Mesh = new DynamicMesh(); }
    }
}

namespace ch.sycoforge.Decal.Projectors.Geometry
{
    // A decal's mesh while it is built: each list starts with room for 4048 entries.
    public class DynamicMesh
    {
        public readonly List<Vector3> Vertices;
        public readonly List<Vector3> Normals;
        public readonly List<int> Triangles;

        public DynamicMesh()
        {
            Vertices = new List<Vector3>(4048);
            Normals = new List<Vector3>(4048);
            Triangles = new List<int>(4048);
            EasyDecalManager.Meshes.Add(this);
        }
    }
}
