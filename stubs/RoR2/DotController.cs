// Stand-in for the game's RoR2 assembly (no registry serves it): DotController — bleed and burn stacks ticking real damage.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    // One per victim: each stack deals its damage every interval of its dot until its duration runs out.
    public partial class DotController : NetworkBehaviour
    {
        /// <summary>
        /// Only bleed and burn exist in this stub, while the game's DotIndex lists more dots, such
        /// as poison, blight and helfire. Here any index past burn gets a null def, and AddDot
        /// ignores it.
        /// </summary>
        public enum DotIndex { None = -1, Bleed = 0, Burn = 1, Count = 2 }

        public partial class DotDef
        {
            public float interval, damageCoefficient;
            public BuffDef associatedBuff;
        }

        public partial class DotStack
        {
            public DotIndex dotIndex;
            public DotDef dotDef;
            public GameObject attackerObject;
            public float timer, damage;
        }

        static DotDef[] dotDefs;
        public static DotDef GetDotDef(DotIndex dotIndex)
        {
            if (dotDefs == null) dotDefs = new[]
            {
                new DotDef { interval = 0.25f, damageCoefficient = 0.2f, associatedBuff = RoR2Content.Buffs.Bleeding },
                new DotDef { interval = 0.2f, damageCoefficient = 0.1f, associatedBuff = RoR2Content.Buffs.OnFire },
            };
            return dotIndex >= 0 && dotIndex < DotIndex.Count ? dotDefs[(int)dotIndex] : null;
        }

        static readonly List<DotController> instances = new List<DotController>();

        public GameObject victimObject;
        public CharacterBody victimBody;
        public HealthComponent victimHealthComponent;
        public List<DotStack> dotStackList = new List<DotStack>();
        public float[] dotTimers = new float[(int)DotIndex.Count];

        protected void Awake()
        {
            dotStackList = new List<DotStack>();
            dotTimers = new float[(int)DotIndex.Count];
        }
        protected void OnEnable() { instances.Add(this); }
        protected void OnDisable() { instances.Remove(this); }

        public static DotController FindDotController(GameObject victimObject)
        {
            foreach (var dc in instances)
                if (dc && dc.victimObject == victimObject && victimObject) return dc;
            return null;
        }

        public static void InflictDot(GameObject victimObject, GameObject attackerObject, DotIndex dotIndex, float duration = 8f, float damageMultiplier = 1f)
            => InflictDot(victimObject, attackerObject, null, dotIndex, duration, damageMultiplier);

        public static void InflictDot(GameObject victimObject, GameObject attackerObject, HurtBox hitHurtBox, DotIndex dotIndex, float duration = 8f, float damageMultiplier = 1f)
        {
            if (!NetworkServer.active || !victimObject || !attackerObject) return;
            var health = victimObject.GetComponent<HealthComponent>();
            if (!health || !health.alive) return;
            var dc = FindDotController(victimObject);
            if (!dc)
            {
                // This stub builds a bare object carrying the component, where the game
                // instantiates its networked DotController prefab.
                var go = new GameObject("DotController");
                go.transform.position = victimObject.transform.position;
                dc = go.AddComponent<DotController>();
                dc.victimObject = victimObject;
                dc.victimBody = victimObject.GetComponent<CharacterBody>();
                dc.victimHealthComponent = health;
                NetworkServer.Spawn(go);
            }
            dc.AddDot(attackerObject, duration, dotIndex, damageMultiplier);
        }

        public void AddDot(GameObject attackerObject, float duration, DotIndex dotIndex, float damageMultiplier)
        {
            var def = GetDotDef(dotIndex);
            if (def == null || duration <= 0f) return;
            var attackerBody = attackerObject.GetComponent<CharacterBody>();
            if (!HasDotActive(dotIndex)) dotTimers[(int)dotIndex] = def.interval;
            dotStackList.Add(new DotStack
            {
                dotIndex = dotIndex, dotDef = def, attackerObject = attackerObject, timer = duration,
                damage = (attackerBody ? attackerBody.damage : 0f) * def.damageCoefficient * damageMultiplier
            });
            UpdateBuffs();
        }

        public bool HasDotActive(DotIndex dotIndex)
        {
            foreach (var s in dotStackList) if (s.dotIndex == dotIndex) return true;
            return false;
        }

        protected void FixedUpdate()
        {
            if (!NetworkServer.active) return;
            if (!victimObject || !victimHealthComponent || !victimHealthComponent.alive) { Destroy(gameObject); return; }
            transform.position = victimBody ? victimBody.corePosition : victimObject.transform.position;
            bool changed = false;
            for (int i = 0; i < (int)DotIndex.Count; i++)
            {
                var index = (DotIndex)i;
                if (!HasDotActive(index)) continue;
                dotTimers[i] -= Time.fixedDeltaTime;
                if (dotTimers[i] > 0f) continue;
                var def = GetDotDef(index);
                dotTimers[i] += def.interval;
                foreach (var s in dotStackList.ToArray())
                {
                    if (s.dotIndex != index) continue;
                    s.timer -= def.interval;
                    if (victimHealthComponent.alive)
                        victimHealthComponent.TakeDamage(new DamageInfo
                        {
                            damage = s.damage, attacker = s.attackerObject, inflictor = gameObject, crit = false, procCoefficient = 0f,
                            position = transform.position, dotIndex = index,
                            damageType = new DamageTypeCombo(DamageType.DoT, DamageTypeExtended.Generic, DamageSource.DOT)
                        });
                    if (s.timer <= 0.0001f) { dotStackList.Remove(s); changed = true; }
                }
            }
            if (changed) UpdateBuffs();
            if (dotStackList.Count == 0) Destroy(gameObject);
        }

        // The victim carries one stack of each dot's buff per live stack of that dot.
        void UpdateBuffs()
        {
            if (!victimBody) return;
            for (int i = 0; i < (int)DotIndex.Count; i++)
            {
                var def = GetDotDef((DotIndex)i);
                if (!def.associatedBuff) continue;
                int count = 0;
                foreach (var s in dotStackList) if (s.dotIndex == (DotIndex)i) count++;
                victimBody.SetBuffCount(def.associatedBuff.buffIndex, count);
            }
        }

        protected void OnDestroy()
        {
            dotStackList.Clear();
            if (victimBody) UpdateBuffs();
        }
    }
}
