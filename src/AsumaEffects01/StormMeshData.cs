/*
 * Serializable container: flat float arrays, an int triangle array and texture names.
 */
using System;
using RoR2;
using UnityEngine;

namespace AsumaEffects01
{
    [Serializable]
    public sealed class StormMeshData
    {
        public float[] v, uv, c;
        public int[] tri;
        public string[] textures;
    }
}
