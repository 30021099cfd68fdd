// Stand-in for the game's RoR2 assembly (no registry serves it): CharacterBody — stats, buffs, positions, component links.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public partial class CharacterBody : NetworkBehaviour
    {
        static readonly List<CharacterBody> instancesList = new List<CharacterBody>();
        public static readonly ReadOnlyCollection<CharacterBody> readOnlyInstancesList = new ReadOnlyCollection<CharacterBody>(instancesList);
        public static event Action<CharacterBody> onBodyStartGlobal;

        public string baseNameToken, subtitleNameToken;
        public Color bodyColor = Color.white;
        public Texture portraitIcon;
        public bool isChampion;
        public Transform coreTransform, aimOriginTransform;
        public GameObject masterObject;
        public BodyIndex bodyIndex { get; set; } = BodyIndex.None;
        public uint skinIndex { get; set; }

        public float baseMaxHealth = 100f, levelMaxHealth;
        public float baseRegen = 1f, levelRegen;
        public float baseMoveSpeed = 7f, levelMoveSpeed;
        public float baseAcceleration = 80f;
        public float baseJumpPower = 15f, levelJumpPower;
        public int baseJumpCount = 1;
        public float baseDamage = 12f, levelDamage;
        public float baseAttackSpeed = 1f, levelAttackSpeed;
        public float baseCrit = 1f, levelCrit;
        public float baseArmor, levelArmor;
        public float sprintingSpeedMultiplier = 1.45f;
        public float level = 1f;

        public float maxHealth { get; protected set; }
        public float regen { get; protected set; }
        public float moveSpeed { get; protected set; }
        public float acceleration { get; protected set; }
        public float jumpPower { get; protected set; }
        public int maxJumpCount { get; protected set; }
        public float damage { get; protected set; }
        public float attackSpeed { get; protected set; }
        public float crit { get; protected set; }
        public float armor { get; protected set; }
        public bool isElite { get; protected set; }
        public bool statsDirty;

        public HealthComponent healthComponent { get; set; }
        public TeamComponent teamComponent { get; set; }
        public CharacterMotor characterMotor { get; set; }
        public CharacterDirection characterDirection { get; set; }
        public InputBankTest inputBank { get; set; }
        public SkillLocator skillLocator { get; set; }
        public ModelLocator modelLocator { get; set; }
        public HurtBoxGroup hurtBoxGroup { get; set; }
        public HurtBox mainHurtBox { get; set; }

        // Bleed visual the body shows while it has RoR2Content.Buffs.Bleeding.
        public TemporaryVisualEffect bleedEffect;

        public int[] buffs = new int[0];
        public BuffIndex[] activeBuffsList = new BuffIndex[0];
        public int activeBuffsListCount;
        public readonly List<TimedBuff> timedBuffs = new List<TimedBuff>();
        public struct TimedBuff { public BuffIndex buffIndex; public float timer; }

        public float aimTimer;
        bool sprinting;
        public bool isSprinting { get => sprinting; set { if (sprinting != value) { sprinting = value; statsDirty = true; } } }
        public bool shouldAim => aimTimer > 0f && !isSprinting;

        public CharacterMaster master => masterObject ? masterObject.GetComponent<CharacterMaster>() : null;
        public Inventory inventory { get { var m = master; return m ? m.inventory : null; } }
        public bool isPlayerControlled { get { var m = master; return m && m.playerCharacterMasterController; } }
        public bool isBoss { get { var m = master; return m && m.isBoss; } }
        public bool hasEffectiveAuthority => Util.HasEffectiveAuthority(gameObject);
        public float radius => characterMotor ? characterMotor.capsuleRadius : 1f;
        public Vector3 corePosition => coreTransform ? coreTransform.position : transform.position;
        public Vector3 aimOrigin => aimOriginTransform ? aimOriginTransform.position : transform.position;
        public Vector3 footPosition
        {
            get { Vector3 p = transform.position; if (characterMotor) p.y -= characterMotor.capsuleHeight * 0.5f; return p; }
        }

        protected void Awake()
        {
            healthComponent = GetComponent<HealthComponent>();
            teamComponent = GetComponent<TeamComponent>();
            characterMotor = GetComponent<CharacterMotor>();
            characterDirection = GetComponent<CharacterDirection>();
            inputBank = GetComponent<InputBankTest>();
            skillLocator = GetComponent<SkillLocator>();
            modelLocator = GetComponent<ModelLocator>();
            hurtBoxGroup = modelLocator && modelLocator.modelTransform ? modelLocator.modelTransform.GetComponent<HurtBoxGroup>() : null;
            if (!hurtBoxGroup) hurtBoxGroup = GetComponentInChildren<HurtBoxGroup>(true);
            if (hurtBoxGroup && !hurtBoxGroup.mainHurtBox) hurtBoxGroup.Collect();
            mainHurtBox = hurtBoxGroup ? hurtBoxGroup.mainHurtBox : null;
            // Per-instance state (a clone would otherwise share the prefab's arrays).
            buffs = new int[BuffCatalog.buffCount];
            activeBuffsList = new BuffIndex[BuffCatalog.buffCount];
            activeBuffsListCount = 0;
            bleedEffect = null;
            maxHealth = 0f;
            RecalculateStats();
            if (healthComponent) healthComponent.health = maxHealth;
        }

        protected void OnEnable() { instancesList.Add(this); }
        protected void OnDisable() { instancesList.Remove(this); }

        protected void Start()
        {
            RecalculateStats();
            onBodyStartGlobal?.Invoke(this);
        }

        protected void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            if (aimTimer > 0f) aimTimer -= dt;
            for (int i = timedBuffs.Count - 1; i >= 0; i--)
            {
                var t = timedBuffs[i];
                t.timer -= dt;
                if (t.timer > 0f) { timedBuffs[i] = t; continue; }
                timedBuffs.RemoveAt(i);
                RemoveBuff(t.buffIndex);
            }
            if (statsDirty) RecalculateStats();
        }

        public void SetAimTimer(float duration) { aimTimer = duration; }
        public void MarkAllStatsDirty() { statsDirty = true; }
        public bool RollCrit() => master ? Util.CheckRoll(crit, master) : Util.CheckRoll(crit);

        // ---- stats ----
        static readonly On.RoR2.CharacterBody.orig_RecalculateStats origRecalculateStats = s => s.RecalculateStatsOrig();
        public void RecalculateStats() => On.RoR2.CharacterBody.Run_RecalculateStats(origRecalculateStats, this);

        void RecalculateStatsOrig()
        {
            statsDirty = false;
            float lv = level - 1f;
            var inv = inventory;
            // Only Feather, Hoof and Syringe counts feed the stats here; the game's own
            // calculation also weighs many other items and buffs.
            int feathers = inv ? inv.GetItemCount(RoR2Content.Items.Feather) : 0;
            int hooves = inv ? inv.GetItemCount(RoR2Content.Items.Hoof) : 0;
            int syringes = inv ? inv.GetItemCount(RoR2Content.Items.Syringe) : 0;
            float oldMaxHealth = maxHealth;
            maxHealth = baseMaxHealth + levelMaxHealth * lv;
            regen = baseRegen + levelRegen * lv;
            moveSpeed = (baseMoveSpeed + levelMoveSpeed * lv) * (1f + 0.14f * hooves);
            if (isSprinting) moveSpeed *= sprintingSpeedMultiplier;
            acceleration = baseMoveSpeed > 0f ? baseAcceleration * moveSpeed / baseMoveSpeed : baseAcceleration;
            jumpPower = baseJumpPower + levelJumpPower * lv;
            maxJumpCount = baseJumpCount + feathers;
            damage = baseDamage + levelDamage * lv;
            attackSpeed = (baseAttackSpeed + levelAttackSpeed * lv) * (1f + 0.15f * syringes);
            crit = baseCrit + levelCrit * lv;
            armor = baseArmor + levelArmor * lv;
            isElite = false;
            for (int i = 0; i < activeBuffsListCount; i++)
            {
                var def = BuffCatalog.GetBuffDef(activeBuffsList[i]);
                if (def && def.isElite) isElite = true;
            }
            // A raised max health heals by the difference; a lowered one clips health.
            if (healthComponent && healthComponent.alive && oldMaxHealth > 0f)
            {
                float delta = maxHealth - oldMaxHealth;
                if (delta > 0f) healthComponent.Heal(delta, default(ProcChainMask), false);
                else if (healthComponent.health > maxHealth) healthComponent.health = maxHealth;
            }
        }

        // ---- buffs ----
        void EnsureBuffArrays()
        {
            int n = BuffCatalog.buffCount;
            if (buffs.Length < n) Array.Resize(ref buffs, n);
            if (activeBuffsList.Length < n) Array.Resize(ref activeBuffsList, n);
        }

        public int GetBuffCount(BuffIndex buffType) => buffType >= 0 && (int)buffType < buffs.Length ? buffs[(int)buffType] : 0;
        public int GetBuffCount(BuffDef buffDef) => buffDef ? GetBuffCount(buffDef.buffIndex) : 0;
        public bool HasBuff(BuffDef buffDef) => GetBuffCount(buffDef) > 0;

        public void AddBuff(BuffDef buffDef) { if (buffDef) AddBuff(buffDef.buffIndex); }
        public void AddBuff(BuffIndex buffType)
        {
            var def = BuffCatalog.GetBuffDef(buffType);
            if (!def) return;
            if (!def.canStack && GetBuffCount(buffType) > 0) return;
            SetBuffCount(buffType, GetBuffCount(buffType) + 1);
        }

        public void RemoveBuff(BuffDef buffDef) { if (buffDef) RemoveBuff(buffDef.buffIndex); }
        public void RemoveBuff(BuffIndex buffType)
        {
            int count = GetBuffCount(buffType);
            if (count > 0) SetBuffCount(buffType, count - 1);
        }

        /// <summary>
        /// Buff counts change wherever this runs; the game's CharacterBody accepts buff changes
        /// only on the server and warns when called on a client.
        /// </summary>
        public void SetBuffCount(BuffIndex buffType, int newCount)
        {
            var def = BuffCatalog.GetBuffDef(buffType);
            if (!def) return;
            EnsureBuffArrays();
            int i = (int)buffType, old = buffs[i];
            newCount = Mathf.Max(0, newCount);
            if (old == newCount) return;
            buffs[i] = newCount;
            activeBuffsListCount = 0;
            for (int b = 0; b < buffs.Length; b++) if (buffs[b] > 0) activeBuffsList[activeBuffsListCount++] = (BuffIndex)b;
            statsDirty = true;
            if (old == 0) OnBuffFirstStackGained(def);
            else if (newCount == 0) OnBuffFinalStackLost(def);
        }

        static readonly On.RoR2.CharacterBody.orig_OnBuffFirstStackGained origFirstStack = (s, d) => s.OnBuffFirstStackGainedOrig(d);
        static readonly On.RoR2.CharacterBody.orig_OnBuffFinalStackLost origFinalStack = (s, d) => s.OnBuffFinalStackLostOrig(d);
        public void OnBuffFirstStackGained(BuffDef buffDef) => On.RoR2.CharacterBody.Run_OnBuffFirstStackGained(origFirstStack, this, buffDef);
        public void OnBuffFinalStackLost(BuffDef buffDef) => On.RoR2.CharacterBody.Run_OnBuffFinalStackLost(origFinalStack, this, buffDef);

        void OnBuffFirstStackGainedOrig(BuffDef buffDef)
        {
            if (buffDef == RoR2Content.Buffs.Bleeding) UpdateSingleTemporaryVisualEffect(ref bleedEffect, "BleedEffect", radius, true);
        }

        void OnBuffFinalStackLostOrig(BuffDef buffDef)
        {
            if (buffDef == RoR2Content.Buffs.Bleeding) UpdateSingleTemporaryVisualEffect(ref bleedEffect, "BleedEffect", radius, false);
        }

        // Spawns the effect object (a particle system under a visual transform) following this body, or sends it out.
        public void UpdateSingleTemporaryVisualEffect(ref TemporaryVisualEffect effect, string effectName, float effectRadius, bool active)
        {
            if (active)
            {
                if (effect) return;
                // The name only labels a new empty object with a bare particle system; the game
                // instead loads the effect prefab that the string names.
                var go = new GameObject(effectName);
                go.transform.position = corePosition;
                effect = go.AddComponent<TemporaryVisualEffect>();
                effect.parentTransform = coreTransform ? coreTransform : transform;
                effect.radius = effectRadius;
                var visual = new GameObject("Visual");
                visual.transform.SetParent(go.transform, false);
                visual.transform.localScale = Vector3.one * effectRadius;
                var ps = visual.AddComponent<ParticleSystem>();
                if (!visual.GetComponent<ParticleSystemRenderer>()) visual.AddComponent<ParticleSystemRenderer>();
                ps.Play(true);
                effect.visualTransform = visual.transform;
            }
            else if (effect)
            {
                effect.visualState = TemporaryVisualEffect.VisualState.Exit;
                effect = null;
            }
        }
    }
}
