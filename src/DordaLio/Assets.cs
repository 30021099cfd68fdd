/*
 * Serializable containers for a model stored as flat arrays. Each bone points to a parent index
 * and has a rest pose. Each mesh holds vertex, normal, UV and weight arrays plus triangle indices.
 * Each clip holds one pose per bone for every frame.
 */
using R2API;
using UnityEngine;
using UnityEngine.Networking;

namespace DordaLio
{
    [System.Serializable] public class PoseData { public float[] p, q, s; }
    /// <summary>
    /// parent is an index into the same bones array.
    /// </summary>
    [System.Serializable] public class BoneData { public string name; public int parent; public PoseData rest; }
    [System.Serializable] public class MeshData
    { public string name, texture; public float[] color, v, n, uv, bw;
      public int[] bi, tri; }
    [System.Serializable] public class FrameData { public PoseData[] bones; }
    [System.Serializable] public class ClipData
    { public string name; public float duration; public bool loop; public FrameData[] frames; }
    [System.Serializable] public class ModelData
    { public BoneData[] bones; public MeshData[] meshes; public ClipData[] clips; }
}
