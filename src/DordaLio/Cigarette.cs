using UnityEngine;

namespace DordaLio
{
    // A lit cigarette at the corner of the mouth. A child of the mouth socket
    // so it follows the head, with a glowing ember and a thin plume of smoke.
    public sealed class Cigarette : MonoBehaviour
    {
        Material ember;
        float born;

        public static void Attach(Transform mouth)
        {
            if (mouth.Find("Asuma cigarette"))
                return;
            var pivot = new GameObject("Asuma cigarette");
            pivot.transform.SetParent(mouth, false);
            // Just outside the lips, angled slightly down and to the side.
            pivot.transform.localPosition = new Vector3(0.017f, -0.005f, 0);
            pivot.transform.localRotation = Quaternion.Euler(8, -8, 0);
            pivot.AddComponent<Cigarette>().Build();
        }

        // A lit shader, so the cigarette catches the scene lights like the
        // rest of the model. Only the ember is emissive.
        Material Solid(Color color, bool glow = false)
        {
            var material = new Material(Shader.Find("Hopoo Games/Deferred/Standard"));
            material.color = color;
            if (glow && material.HasProperty("_EmColor"))
            {
                material.SetColor("_EmColor", color);
                material.SetFloat("_EmPower", 0.5f);
            }
            return material;
        }

        void Segment(string name, float z, float length, float radius, Material material)
        {
            var part = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            part.name = name;
            part.transform.SetParent(transform, false);
            part.transform.localPosition = new Vector3(0, 0, z);
            part.transform.localRotation = Quaternion.Euler(90, 0, 0);
            part.transform.localScale = new Vector3(radius * 2, length * 0.5f, radius * 2);
            var col = part.GetComponent<Collider>();
            col.enabled = false;
            Object.Destroy(col);
            var r = part.GetComponent<Renderer>();
            r.sharedMaterial = material;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        void Build()
        {
            born = Time.time;
            Segment("filter", 0.009f, 0.018f, 0.0035f, Solid(new Color(0.53f, 0.32f, 0.15f)));
            // Pale paper, longer than the filter, with the small ember at its
            // end.
            Segment("paper", 0.045f, 0.054f, 0.0033f, Solid(new Color(0.83f, 0.79f, 0.69f)));
            ember = Solid(new Color(0.65f, 0.13f, 0.025f), true);
            Segment("small ember", 0.073f, 0.003f, 0.0034f, ember);

            // A thin, faint, slow and short-lived plume rising from the tip.
            var plume = new GameObject("occasional cigarette smoke");
            plume.transform.SetParent(transform, false);
            plume.transform.localPosition = Vector3.forward * 0.075f;
            var particles = plume.AddComponent<ParticleSystem>();
            particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = particles.main;
            main.loop = true;
            main.duration = 4;
            main.startLifetime = 0.65f;
            main.startSpeed = 0.02f;
            main.startSize = 0.025f;
            main.startColor = new Color(0.6f, 0.65f, 0.7f, 0.09f);
            main.maxParticles = 4;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            var emission = particles.emission;
            emission.rateOverTime = 1.1f;
            var particleShape = particles.shape;
            particleShape.enabled = false;
            var drift = particles.velocityOverLifetime;
            drift.enabled = true;
            drift.space = ParticleSystemSimulationSpace.World;
            drift.y = 0.09f;
            drift.x = 0.015f;
            var swell = particles.sizeOverLifetime;
            swell.enabled = true;
            swell.size = new ParticleSystem.MinMaxCurve(1, AnimationCurve.Linear(0, 0.4f, 1, 1.6f));
            var fade = particles.colorOverLifetime;
            fade.enabled = true;
            var gradient = new Gradient();
            gradient.SetKeys(
                new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) },
                new[] { new GradientAlphaKey(0, 0), new GradientAlphaKey(1, 0.15f), new GradientAlphaKey(0, 1) });
            fade.color = gradient;
            var particleRenderer = plume.GetComponent<ParticleSystemRenderer>();
            particleRenderer.sharedMaterial = AsumaEffects01.AsumaVfx.SmokeMaterial;
            particleRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            particleRenderer.maxParticleSize = 0.03f;
            particles.Play();
        }

        void Update()
        {
            // The ember breathes: its brightness wanders between dull and
            // bright orange.
            if (ember)
            {
                float life = 0.56f + 0.1f * Mathf.Sin((Time.time - born) * 1.4f);
                ember.color = new Color(life, 0.1f, 0.02f);
            }
        }

        // Destroys the materials this cigarette made, leaving the shared smoke
        // material alone.
        void OnDestroy()
        {
            foreach (var renderer in GetComponentsInChildren<Renderer>())
                if (renderer && renderer.sharedMaterial && renderer.sharedMaterial != AsumaEffects01.AsumaVfx.SmokeMaterial)
                    Object.Destroy(renderer.sharedMaterial);
        }
    }
}
