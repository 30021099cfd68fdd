/*
 * Serializable plain-data classes that describe a model: bones that point to a parent by integer
 * index and carry a rest pose, meshes made of flat float and int arrays with a name, texture and
 * color, and animation clips that hold one pose array per frame.
 */
using System;

namespace DordaLio
{
    [Serializable] public class PoseData { public float[] p, q, s; }
    [Serializable] public class BoneData { public string name; public int parent; public PoseData rest; }
    [Serializable] public class MeshData
    {
        public string name, texture;
        public float[] color;
        public float[] v, n, uv, bw;
        public int[] bi, tri;
    }
    [Serializable] public class FrameData { public PoseData[] bones; }
    [Serializable] public class ClipData { public string name; public float duration; public bool loop; public FrameData[] frames; }
    [Serializable] public class ModelData { public BoneData[] bones; public MeshData[] meshes; public ClipData[] clips; }
}
