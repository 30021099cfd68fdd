/*
 * Probes the ground at 1.5 m steps across a line ahead of the origin and leaves a dust puff at
 * each hit. Over 1.5 s, each puff then rises, grows and fades.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AsumaEffects01
{
    /// <summary>
    /// Raycasts down along a line ahead of the sweep and leaves one fading dust
    /// puff wherever the ground is hit.
    /// </summary>
    public sealed class DustLine : TimedFx
    {
        /// <summary>
        /// The three lists are filled together and share indices.
        /// </summary>
        private readonly List<MeshRenderer> puffs = new List<MeshRenderer>();
        private readonly List<Vector3> basePos = new List<Vector3>();
        private readonly List<float> seeds = new List<float>();

        public static void Spawn(Vector3 origin, Vector3 forward, Vector3 right, float depth, float half, int mask)
        {
            var go = new GameObject("Asuma cut dust line");
            var d = go.AddComponent<DustLine>();
            d.life = 1.5f;
            // Samples run from -half up to half. With half 3, x is -3, -1.5, 0, 1.5 and 3. Each
            // ray starts 0.5 m above the line and reaches 3.2 m down, and a miss adds no puff.
            for (float x = -half; x <= half; x += 1.5f)
            {
                if (!Physics.Raycast(origin + forward * depth + right * x + Vector3.up * 0.5f,
                                     Vector3.down, out var hit, 3.2f, mask,
                                     QueryTriggerInteraction.Ignore)) continue;
                var p = FxKit.MeshPart(go.transform, "dust", FxKit.Quad, FxKit.DustMat);
                p.transform.position = hit.point + Vector3.up * 0.25f;
                d.puffs.Add(p);
                d.basePos.Add(hit.point);
                d.seeds.Add(Random.value);
            }
        }

        protected override void Tick(float t)
        {
            var cam = Camera.main;
            for (int i = 0; i < puffs.Count; i++)
            {
                // The seed delays each puff by up to 0.08 s and scales it between 0.8 and 1.2, so
                // neighbouring puffs don't move in step.
                float rise = Mathf.Clamp01((age - seeds[i] * 0.08f) / (life * 0.9f));
                float s = Mathf.Lerp(1f, 2.6f, Mathf.Sqrt(rise)) * (0.8f + 0.4f * seeds[i]);
                puffs[i].transform.position = basePos[i] + Vector3.up * (0.2f + rise * 0.8f);
                puffs[i].transform.localScale = new Vector3(s * 1.4f, s, 1f);
                if (cam) puffs[i].transform.rotation = cam.transform.rotation;
                // Alpha fades in over the first 8% of rise and out with (1 - rise)^1.4, peaking
                // near 0.55.
                FxKit.Paint(puffs[i], new Color(0.66f, 0.6f, 0.52f,
                    Mathf.Clamp01(rise / 0.08f) * Mathf.Pow(1f - rise, 1.4f) * 0.55f),
                    new Vector4(1f, 1f, 0f, 0f));
            }
        }
    }
}
