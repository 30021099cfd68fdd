using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace DordaLio
{
    public static class Combat
    {
        // Optional diagnostics. Set this before gameplay starts; normal play
        // does not build strings or invoke logging.
        public static System.Action<string> Trace;

        static BodyIndex egg = BodyIndex.None;

        // Living enemies of another team are targets. Neutral actors are
        // targets only when they are vulture eggs.
        public static bool Target(HurtBox hurt, CharacterBody attacker)
        {
            if (!hurt || !hurt.healthComponent || !hurt.healthComponent.alive || !attacker || !attacker.teamComponent ||
                hurt.healthComponent == attacker.healthComponent || hurt.teamIndex == attacker.teamComponent.teamIndex)
                return false;
            if (hurt.teamIndex != TeamIndex.Neutral)
                return true;
            if (egg == BodyIndex.None)
                egg = BodyCatalog.FindBodyIndex("VultureEggBody");
            return egg != BodyIndex.None && hurt.healthComponent.body && hurt.healthComponent.body.bodyIndex == egg;
        }

        // Terrain blocks a strike; actors between the origin and the target
        // do not.
        public static bool Visible(Vector3 origin, Vector3 point)
        {
            return !Physics.Linecast(origin, point, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
        }

        public static void Deal(CharacterBody attacker, HurtBox hurt, Vector3 position,
            float damage, float proc, bool crit, Vector3 force, bool burn = false, bool wound = false, float woundScale = 1f)
        {
            if (!NetworkServer.active || !Target(hurt, attacker))
                return;
            var info = new DamageInfo
            {
                attacker = attacker.gameObject,
                inflictor = attacker.gameObject,
                damage = damage,
                crit = crit,
                position = position,
                force = force,
                procCoefficient = proc,
                damageType = DamageType.Generic
            };
            float before = hurt.healthComponent.health;
            hurt.healthComponent.TakeDamage(info);
            // A rejected or lethal hit leaves no wound.
            if (wound && !info.rejected && hurt.healthComponent.alive)
                WindWound.Apply(attacker, hurt, woundScale);
            Trace?.Invoke("DAMAGE victim=" + hurt.healthComponent.GetInstanceID() +
                " name=" + hurt.healthComponent.name +
                " damage=" + damage + " proc=" + proc + " position=" + position +
                " burn=" + burn + " applied=" + (before - hurt.healthComponent.health));
            // Items and on-hit procs are ordinary game behaviour.
            GlobalEventManager.instance.OnHitEnemy(info, hurt.healthComponent.gameObject);
            GlobalEventManager.instance.OnHitAll(info, hurt.healthComponent.gameObject);
            if (burn && Tuning.AshBurn.Value > 0f && hurt.healthComponent.alive)
                DotController.InflictDot(hurt.healthComponent.gameObject, attacker.gameObject, hurt, DotController.DotIndex.Burn, Tuning.AshBurn.Value);
        }

        // Every living, damageable target within a cone around the aim: a
        // range sphere, a slab of halfHeight across the aim, an angular test
        // and line of sight. One crit roll per call. Returns the number of
        // actors struck.
        public static int Cone(CharacterBody attacker, Vector3 origin, Vector3 aim,
            float reach, float degrees, float coefficient, float proc, float force,
            System.Collections.Generic.HashSet<HealthComponent> hit,
            float halfHeight = 2f, bool wound = false, float woundScale = 1f)
        {
            if (!NetworkServer.active)
                return 0;
            bool crit = attacker.RollCrit();
            int struck = 0;
            float cosine = Mathf.Cos(degrees * 0.5f * Mathf.Deg2Rad);
            Vector3 lateral = Vector3.Cross(Vector3.up, aim).normalized;
            if (lateral.sqrMagnitude < 0.01f)
                lateral = Vector3.right;
            Vector3 first = Vector3.Cross(aim, lateral).normalized;
            foreach (var collider in Physics.OverlapSphere(origin, reach, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
            {
                var box = collider.GetComponent<HurtBox>();
                if (!Target(box, attacker) || hit.Contains(box.healthComponent))
                    continue;
                Vector3 point = collider.ClosestPoint(origin);
                Vector3 to = point - origin;
                if (Mathf.Abs(Vector3.Dot(to, first)) > halfHeight)
                    continue;
                if (to.sqrMagnitude > reach * reach)
                    continue;
                if (to.sqrMagnitude > 0.1f && Vector3.Dot(to.normalized, aim) < cosine)
                    continue;
                if (!Visible(origin, point))
                    continue;
                hit.Add(box.healthComponent);
                Deal(attacker, box, point, attacker.damage * coefficient, proc, crit, aim * force, false, wound, woundScale);
                struck++;
            }
            return struck;
        }
    }
}
