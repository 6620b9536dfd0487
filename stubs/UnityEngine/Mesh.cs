// Stand-in for the Unity engine's API, for running the mod outside the game.
using System;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum IndexFormat
    {
        UInt16,
        UInt32
    }

    public enum BlendMode
    {
        SrcAlpha = 5,
        OneMinusSrcAlpha = 10
    }
}

namespace UnityEngine
{
    /// Array properties hand out copies.
    public class Mesh : Object
    {
        Vector3[] _vertices = new Vector3[0];
        Vector3[] _normals = new Vector3[0];
        Vector2[] _uv = new Vector2[0];
        int[] _triangles = new int[0];

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public int subMeshCount { get; private set; }

        public Vector3[] vertices
        {
            get { return (Vector3[])_vertices.Clone(); }
            set { _vertices = (Vector3[])(value ?? new Vector3[0]).Clone(); }
        }

        public Vector3[] normals
        {
            get { return (Vector3[])_normals.Clone(); }
            set { _normals = (Vector3[])(value ?? new Vector3[0]).Clone(); }
        }

        public Vector2[] uv
        {
            get { return (Vector2[])_uv.Clone(); }
            set { _uv = (Vector2[])(value ?? new Vector2[0]).Clone(); }
        }

        public int[] triangles
        {
            get { return (int[])_triangles.Clone(); }
            set
            {
                // Unity rejects triangles whose indices pass the vertex count and logs an error,
                // but this stub stores them unchecked, so a bad index shows up only as an
                // exception in RecalculateNormals.
                _triangles = (int[])(value ?? new int[0]).Clone();
                subMeshCount = 1;
            }
        }

        public int[] GetTriangles(int submesh)
        {
            if (submesh < 0 || submesh >= subMeshCount) throw new ArgumentOutOfRangeException(nameof(submesh));
            return (int[])_triangles.Clone();
        }

        // Nothing here reads the bounds, so there is nothing to compute.
        public void RecalculateBounds()
        {
        }

        // Each vertex gets the normalised sum of its triangles' area-weighted face normals
        // (clockwise winding faces the viewer).
        public void RecalculateNormals()
        {
            var sum = new Vector3[_vertices.Length];
            for (int t = 0; t + 2 < _triangles.Length; t += 3)
            {
                int ia = _triangles[t], ib = _triangles[t + 1], ic = _triangles[t + 2];
                Vector3 e1 = _vertices[ib] - _vertices[ia], e2 = _vertices[ic] - _vertices[ia];
                var n = new Vector3(e1.y * e2.z - e1.z * e2.y, e1.z * e2.x - e1.x * e2.z, e1.x * e2.y - e1.y * e2.x);
                sum[ia] = sum[ia] + n;
                sum[ib] = sum[ib] + n;
                sum[ic] = sum[ic] + n;
            }
            for (int i = 0; i < sum.Length; i++) sum[i] = sum[i].normalized;
            _normals = sum;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class MeshRenderer : Component
    {
        Material[] _shared = new Material[0];
        Material[] _instances;

        public Material[] sharedMaterials
        {
            get { return (Material[])_shared.Clone(); }
            set
            {
                _shared = value == null ? new Material[0] : (Material[])value.Clone();
                _instances = null;
            }
        }

        // Element 0 of sharedMaterials; setting it replaces element 0 only.
        public Material sharedMaterial
        {
            get { return _shared.Length > 0 ? _shared[0] : null; }
            set
            {
                var mats = _shared.Length > 0 ? (Material[])_shared.Clone() : new Material[1];
                mats[0] = value;
                sharedMaterials = mats;
            }
        }

        // This renderer's own copies of the shared materials, made on first read.
        public Material[] materials
        {
            get
            {
                if (_instances == null)
                {
                    // In Unity, reading materials makes the renderer use the copies, so
                    // sharedMaterials then returns them, and the copies are named with "
                    // (Instance)"; here sharedMaterials keeps the originals and the copies keep
                    // the source names.
                    _instances = new Material[_shared.Length];
                    for (int i = 0; i < _shared.Length; i++)
                    {
                        _instances[i] = _shared[i] == null ? null : new Material(_shared[i]);
                    }
                }
                return (Material[])_instances.Clone();
            }
        }

        // A copy keeps the same shared materials but has no instances of its own.
        internal override void OnCloned()
        {
            _shared = (Material[])_shared.Clone();
            _instances = null;
        }
    }
}
