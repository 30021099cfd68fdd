/*
 * Registers the playable character when the plugin loads. Awake binds tuning, loads media,
 * installs the global hooks, then builds the body, lobby display, monster master, skills and buff
 * into static fields. The content pack provider only copies those fields and lists, so Build must
 * finish before the game asks for content. Awakening is a networked component on the body. For a
 * timed window it swaps the secondary for the wind-slash skill and holds the special empty. It
 * sends only its end time to clients, and each client rebuilds the override from that time.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using EntityStates;
using R2API;
using R2API.Utils;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Networking;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace DordaLio
{
    /// <summary>
    /// The compatibility attribute makes R2API require this exact mod version on every connected
    /// player, so host and clients register the same body, skills, buffs and networked prefabs.
    /// </summary>
    [BepInPlugin(Id, "Asuma Sarutobi", Version)]
    [BepInDependency(R2API.PrefabAPI.PluginGUID, BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency(R2API.LanguageAPI.PluginGUID, BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency(R2API.SoundAPI.PluginGUID, BepInDependency.DependencyFlags.HardDependency)]
    [R2API.Utils.NetworkCompatibility(R2API.Utils.CompatibilityLevel.EveryoneMustHaveMod, R2API.Utils.VersionStrictness.EveryoneNeedSameModVersion)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// The GUID in the attribute above; it also becomes the content pack identifier.
        /// </summary>
        public const string Id = "garvedex.AsumaSarutobi";
        public const string Version = "0.7.2";
        public static Plugin Instance;
        public ManualLogSource Log => Logger;
        /// <summary>
        /// These are null until Build runs inside Awake, and the provider reads them directly.
        /// </summary>
        public static GameObject Body, Display, MonsterMaster;
        public static SurvivorDef Survivor;
        public static BuffDef AwakenedBuff;
        /// <summary>
        /// These lists are copied into the content pack as they stand when static content loading
        /// starts, so entries added after that point are not registered.
        /// </summary>
        public static readonly List<SkillDef> Skills = new List<SkillDef>();
        public static readonly List<SkillFamily> Families = new List<SkillFamily>();
        public static readonly List<GameObject> NetworkPrefabs = new List<GameObject>();
        public static readonly List<EffectDef> Effects = new List<EffectDef>();
        private void Awake()
        {
            Instance = this;
            // Must come before Build, because SkillSetup.Make reads cooldowns and recharge times
            // from these entries, which are null until bound.
            Tuning.Init(Config);
            // Build and SkillSetup fetch icons through Media.Icon, so media has to be loaded
            // first.
            Media.Load();
            WallRun.Install();
            MovementStats.Install();
            WindWound.Install();
            FlyingSwallowCountdown.Install();
            WindWound.InstallVisualTamer();
            Build();
            VoiceMigration04.Install();
            AsumaLines.Install();
            // The game calls this callback later during content loading, after Awake has filled
            // every static field the provider copies.
            ContentManager.collectContentPackProviders += add => add(new Provider());
            Playtest.Init();
            Log.LogInfo("ASUMA_BUILD " + Version + " path=" + Info.Location);
        }
        private static void Build()
        {
            LanguageAPI.Add("ASUMA_NAME", "Asuma Sarutobi");
            LanguageAPI.Add("ASUMA_SUBTITLE", "Guardian of the King");
            LanguageAPI.Add("ASUMA_DESCRIPTION",
                "A determined frontline shinobi who combines powerful boxing " +
                "with wind-infused chakra blades. Ignite the battlefield with " +
                "Burning Ash, then awaken Flying Swallow to unleash long blades " +
                "and piercing wind crescents. Double jump and run along walls to " +
                "stay on the attack.");
            // The clone inherits the existing survivor's state machines, motor, model and skill
            // slots, and the lines below edit it in place.
            Body = PrefabAPI.InstantiateClone(
                LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/CommandoBody"),
                "GarvedexAsumaBody");
            var b = Body.GetComponent<CharacterBody>();
            b.baseNameToken = "ASUMA_NAME";
            b.subtitleNameToken = "ASUMA_SUBTITLE";
            // Per-level values add once for each level above the first, so at level 5 base health
            // is 140 + 4 × 42 = 308 before items.
            b.baseMaxHealth = 140f; b.levelMaxHealth = 42f;
            b.baseRegen = 1f; b.levelRegen = .2f;
            b.baseArmor = 15f; b.baseDamage = 12f; b.levelDamage = 2.4f;
            b.baseMoveSpeed = 7f; b.sprintingSpeedMultiplier = 1.45f;
            b.baseAcceleration = 80f; b.baseJumpPower = 15f;
            // Two base jumps give the double jump; items that add jumps stack on top.
            b.baseJumpCount = 2;
            b.bodyColor = new Color(.4f, .65f, .55f);
            // Media.Icon may return null; the null-conditional then leaves the portrait unset
            // instead of throwing.
            b.portraitIcon = Media.Icon("portrait")?.texture;
            Body.GetComponent<CharacterMotor>().airControl = .8f;
            Body.AddComponent<Awakening>();
            Body.AddComponent<WallRun>();
            Body.AddComponent<AsumaRemoteMotion>();
            // Only the machine named "Body" gets the custom main state; skills run on the "Weapon"
            // machine named in Make.
            foreach (var sm in Body.GetComponents<EntityStateMachine>())
                if (sm.customName == "Body") sm.mainStateType = new SerializableEntityStateType(typeof(AsumaMain));
            // With this death state, awakening and wall running are torn down before the death
            // visuals start.
            Body.GetComponent<CharacterDeathBehavior>().deathState = new SerializableEntityStateType(typeof(AsumaDeath));
            var model = Body.GetComponent<ModelLocator>().modelTransform.gameObject;
            Visual.Build(model);
            // With no rule set, no item displays are attached to this model.
            model.GetComponent<CharacterModel>().itemDisplayRuleSet = null;
            var animator = model.GetComponent<Animator>();
            // The inherited animator is switched off, so it does not drive the model's bones.
            if (animator) animator.enabled = false;
            SkillSetup.Build(Body);
            AwakenedBuff = ScriptableObject.CreateInstance<BuffDef>();
            AwakenedBuff.name = "AsumaFlyingSwallowBuff"; AwakenedBuff.buffColor = new Color(.55f,.9f,.9f);
            AwakenedBuff.iconSprite = Media.Icon("special"); AwakenedBuff.canStack = false;
            // The final false skips network registration, so this lobby display stays a local-only
            // prefab.
            Display = PrefabAPI.InstantiateClone(
                LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterDisplays/CommandoDisplay"),
                "AsumaDisplay", false);
            Visual.Build(Display);
            // The search includes inactive children, and clearing the controller keeps an animator
            // re-enabled later from playing inherited clips.
            foreach (var ani in Display.GetComponentsInChildren<Animator>(true)) { ani.enabled = false; ani.runtimeAnimatorController = null; }
            // Components are matched by type name, so every child component with one of these
            // three names is destroyed, inactive ones included, and the display plays no inherited
            // sound.
            foreach (var component in Display.GetComponentsInChildren<Component>(true))
                if (component && (component.GetType().Name == "AkEvent" || component.GetType().Name == "AkAmbient" || component.GetType().Name == "PlaySoundOnEvent")) Object.DestroyImmediate(component);
            var visualSkin = Display.GetComponent<ModelSkinController>();
            // With the skin controller gone, no inherited skin is applied over the built display
            // model.
            if (visualSkin) Object.DestroyImmediate(visualSkin);
            Survivor = ScriptableObject.CreateInstance<SurvivorDef>();
            Survivor.name = "AsumaSarutobiSurvivor"; Survivor.cachedName = "AsumaSarutobi";
            Survivor.bodyPrefab = Body; Survivor.displayPrefab = Display;
            Survivor.displayNameToken = "ASUMA_NAME"; Survivor.descriptionToken = "ASUMA_DESCRIPTION";
            Survivor.primaryColor = b.bodyColor; Survivor.desiredSortPosition = 108f;
            // AI-controlled copies spawned from this master use the new body, because bodyPrefab
            // is repointed below.
            MonsterMaster = PrefabAPI.InstantiateClone(
                LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/MercMonsterMaster"),
                "AsumaMonsterMaster");
            MonsterMaster.GetComponent<CharacterMaster>().bodyPrefab = Body;
            AshVolume.BuildPrefab();
            WindWave.BuildPrefab();
        }
        /// <summary>
        /// Every method finishes in one step and reports full progress; the static lists are read
        /// only in LoadStaticContentAsync.
        /// </summary>
        private sealed class Provider : IContentPackProvider
        {
            readonly ContentPack pack = new ContentPack();
            public string identifier => Id;
            public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
            {
                // ContentPack.identifier has a non-public setter, so reflection fetches it with
                // GetSetMethod(true) and sets it to Id.
                typeof(ContentPack).GetProperty("identifier").GetSetMethod(true).Invoke(pack, new object[] { Id });
                pack.bodyPrefabs.Add(new[] { Body });
                pack.survivorDefs.Add(new[] { Survivor });
                pack.masterPrefabs.Add(new[] { MonsterMaster });
                pack.skillDefs.Add(Skills.ToArray());
                pack.skillFamilies.Add(Families.ToArray());
                pack.buffDefs.Add(new[] { AwakenedBuff, WindWound.Buff });
                pack.effectDefs.Add(Effects.ToArray());
                // Copying into a list first lets this accept whatever enumerable
                // Media.NetworkSounds is.
                pack.networkSoundEventDefs.Add(new List<NetworkSoundEventDef>(Media.NetworkSounds).ToArray());
                pack.networkedObjectPrefabs.Add(NetworkPrefabs.ToArray());
                // Every custom entity state is listed here so the game can resolve these types by
                // index when states are serialized over the network.
                pack.entityStateTypes.Add(new[] { typeof(AsumaMain), typeof(AsumaDeath),
                    typeof(BladeCombo), typeof(StraightLine), typeof(BurningAsh),
                    typeof(FlyingSwallow), typeof(WaveSlash) });
                args.ReportProgress(1); yield break;
            }
            public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args)
            { ContentPack.Copy(pack, args.output); args.ReportProgress(1); yield break; }
            public IEnumerator FinalizeAsync(FinalizeAsyncArgs args) { args.ReportProgress(1); yield break; }
        }
    }
    public sealed class AsumaDeath : GenericCharacterDeath
    {
        /// <summary>
        /// The base death animation is not called. Ending awakening first removes the skill
        /// override and buff before the body's visuals begin dying.
        /// </summary>
        public override void PlayDeathAnimation(float duration)
        {
            GetComponent<Awakening>()?.End("death");
            GetComponent<WallRun>()?.Detach(false);
            Visual.Find(characterBody)?.BeginDeath();
        }
    }
    /// <summary>
    /// Each fixed step moves the object on an oscillation around origin: ±2.5 m on x with a period
    /// of about 7 s (2π/0.9), and ±1.1 m on y with a period of about 10.5 s. Any rigidbody velocity
    /// is zeroed each step, so physics cannot add drift. If origin is never set, the motion centres
    /// on world zero.
    /// </summary>
    public sealed class RevisionBossMotion : MonoBehaviour
    { public Vector3 origin; private float t; void FixedUpdate() { t += Time.fixedDeltaTime; transform.position = origin + new Vector3(Mathf.Sin(t*.9f)*2.5f, Mathf.Sin(t*.6f)*1.1f, 0); var rb = GetComponent<Rigidbody>(); if (rb) rb.velocity = Vector3.zero; } }
    public static class SkillSetup
    {
        /// <summary>
        /// Filled by Build; Awakening reads AwakenedSecondary for the override and compares the
        /// special slot against Special.
        /// </summary>
        public static SkillDef Primary, Secondary, Utility, Special, AwakenedSecondary;
        public static void Build(GameObject prefab)
        {
            Primary = Make("Primary", "Chakra Blade",
                "Strike with punches and a forward flurry, then finish with a sweeping chakra-blade cross slash. Hold to chain attacks.",
                typeof(BladeCombo), 0f, 1, false);
            // With zero stock consumed and no key-press requirement, holding the button keeps
            // starting the combo with no cooldown.
            Primary.stockToConsume = 0;
            Secondary = Make("Secondary", "Chakra Blade: Straight Line",
                "Unleash a powerful horizontal chakra-blade cut through enemies in front of you. Inflicts Cutting Wounds.",
                typeof(StraightLine), Tuning.StraightCooldown.Value, 1, true);
            Utility = Make("Utility", "Fire Style: Burning Ash",
                "Exhale a cloud of ash and ignite it in a fiery explosion. Enemies caught in the blast burn.",
                typeof(BurningAsh), Tuning.AshCooldown.Value, 1, true);
            Special = Make("Special", "Wind Release: Flying Swallow",
                "Extend your chakra blades and move faster. Replace Straight Line with a stock of piercing Wind Slashes. Recovery begins when Flying Swallow ends.",
                typeof(FlyingSwallow), Tuning.AwakeCooldown.Value, 1, true, true);
            // Six stocks, each refilling after the WaveRecharge interval.
            AwakenedSecondary = Make("WindWave", "Flying Swallow: Wind Slash",
                "Launch a piercing crescent of wind. Inflicts Cutting Wounds. Charges recover over time; press again for each slash.",
                typeof(WaveSlash), Tuning.WaveRecharge.Value, 6, true);
            // With these three settings, stocks recharge while slashes are still being fired, the
            // slot refills to full each time the override is assigned, and using a stock does not
            // reset a recharge that is in progress.
            AwakenedSecondary.beginSkillCooldownOnSkillEnd = false;
            AwakenedSecondary.fullRestockOnAssign = true;
            AwakenedSecondary.resetCooldownTimerOnUse = false;
            var locator = prefab.GetComponent<SkillLocator>();
            // The passive slot only shows text and an icon in the loadout; it does not run a
            // state.
            locator.passiveSkill.enabled = true;
            locator.passiveSkill.skillNameToken = "ASUMA_WALL";
            locator.passiveSkill.skillDescriptionToken = "ASUMA_WALL_DESC";
            locator.passiveSkill.icon = Media.Icon("passive");
            LanguageAPI.Add("ASUMA_WALL", "Wind Release: Cutting Wounds");
            LanguageAPI.Add("ASUMA_WALL_DESC", "Straight Line, Wind Slash and awakened melee inflict stacking Bleed and briefly prevent healing. Repeated hits renew the wounds.");
            // The order must match the vanilla array below, because index i pairs each slot with
            // its skill.
            GenericSkill[] slots = { locator.primary, locator.secondary,
                locator.utility, locator.special };
            SkillDef[] vanilla = { Primary, Secondary, Utility, Special };
            for (int i = 0; i < slots.Length; i++)
            {
                var family = ScriptableObject.CreateInstance<SkillFamily>();
                family.name = "AsumaFamily" + i;
                family.variants = new[] {
                    new SkillFamily.Variant { skillDef = vanilla[i],
                        viewableNode = new ViewablesCatalog.Node(vanilla[i].skillName, false, null) } };
                // GenericSkill keeps its family in a non-public field. If no field has this name,
                // GetField returns null and SetValue throws a NullReferenceException.
                typeof(GenericSkill).GetField("_skillFamily",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                    .SetValue(slots[i], family);
                Plugin.Families.Add(family);
            }
            // VoiceLoadout reports the families and skill defs it creates through these callbacks,
            // so they land in the same lists the provider registers.
            VoiceLoadout.Register(prefab, "ASUMA", Media.Icon("voice_jp"), Media.Icon("voice_en"), f => Plugin.Families.Add(f), d => Plugin.Skills.Add(d), VoiceLoadout.Lang.Japanese);
        }
        /// <summary>
        /// Builds every name from key. For example, "WindWave" gives skillName "AsumaWindWave",
        /// token "ASUMA_WINDWAVE", description token "ASUMA_WINDWAVE_DESC" and icon key "windwave".
        /// The def is added to Plugin.Skills before it is returned.
        /// </summary>
        static SkillDef Make(string key, string title, string description,
            System.Type state, float cooldown, int stocks, bool press,
            bool special = false)
        {
            var d = special
                ? ScriptableObject.CreateInstance<AwakeningSkillDef>()
                : ScriptableObject.CreateInstance<SkillDef>();
            d.skillName = "Asuma" + key; d.name = d.skillName;
            d.skillNameToken = "ASUMA_" + key.ToUpperInvariant();
            d.skillDescriptionToken = d.skillNameToken + "_DESC";
            d.icon = Media.Icon(key.ToLowerInvariant());
            d.activationState = new SerializableEntityStateType(state);
            // All four skills run on the same "Weapon" machine, so only one of them can be in its
            // state at a time, subject to interrupt priority.
            d.activationStateMachineName = "Weapon";
            d.baseRechargeInterval = cooldown; d.baseMaxStock = stocks;
            d.rechargeStock = 1; d.requiredStock = 1; d.stockToConsume = 1;
            d.fullRestockOnAssign = false; d.resetCooldownTimerOnUse = false;
            // With this default, the cooldown starts only when the skill's state exits, not when
            // the skill is pressed.
            d.beginSkillCooldownOnSkillEnd = true;
            d.isCombatSkill = true; d.mustKeyPress = press;
            d.interruptPriority = InterruptPriority.Skill;
            // Sprinting neither cancels these skills nor is cancelled by them.
            d.canceledFromSprinting = false; d.cancelSprintingOnActivation = false;
            LanguageAPI.Add(d.skillNameToken, title);
            LanguageAPI.Add(d.skillDescriptionToken, description);
            Plugin.Skills.Add(d);
            return d;
        }
    }
    /// <summary>
    /// While awakening is active the special can neither execute nor show as ready. Removing the
    /// skill from its slot ends any awakening that is running.
    /// </summary>
    public sealed class AwakeningSkillDef : SkillDef
    {
        public override bool CanExecute(GenericSkill slot) => !Awakening.Active(slot.characterBody) && base.CanExecute(slot);
        public override bool IsReady(GenericSkill slot) => !Awakening.Active(slot.characterBody) && base.IsReady(slot);
        public override void OnUnassigned(GenericSkill slot) { slot.GetComponent<Awakening>()?.End("special-unassigned"); base.OnUnassigned(slot); }
    }
    /// <summary>
    /// Sits on the master, not the body, so the special's stock and recharge survive a body being
    /// replaced. OnDisable writes it, and the next body's Start reads it once, guarded by pending.
    /// </summary>
    public sealed class AwakeningCarry : MonoBehaviour { public int stock; public float recharge; public bool pending; }
    public sealed class Awakening : NetworkBehaviour
    {
        /// <summary>
        /// ownsOverride is true while this component holds the secondary override. saved is true
        /// while a snapshot of the normal secondary waits to be restored.
        /// </summary>
        CharacterBody body; GenericSkill secondary, special; bool ownsOverride; bool saved;
        /// <summary>
        /// Snapshot of the normal secondary taken when the override starts; RestoreSecondary uses
        /// it to credit the recharge time that passed.
        /// </summary>
        int normalStock; float normalRecharge, normalInterval, overrideAt;
        public float EndAt { get; private set; }
        /// <summary>
        /// An EndAt of 0 means inactive. Being active also requires a live body, so a dead body
        /// reads as inactive before End runs.
        /// </summary>
        public bool IsActive => EndAt > Now && body && body.healthComponent && body.healthComponent.alive;
        /// <summary>
        /// Uses the server's fixed time when that network manager is present, so host and clients
        /// compare the synced EndAt against the same clock.
        /// </summary>
        public static float Now => NetworkManager.singleton is NetworkManagerSystem system ? system.serverFixedTime : Time.fixedTime;
        public static bool Active(CharacterBody b) => b && b.GetComponent<Awakening>() && b.GetComponent<Awakening>().IsActive;
        public float Remaining => Mathf.Max(0, EndAt - Now);
        public int NextWaveVariant { get; private set; }
        /// <summary>
        /// The variant flips only when the caller commits the current one. From 0, committing 0
        /// gives 1; committing 0 again changes nothing.
        /// </summary>
        public void CommitWaveVariant(int variant) { if (IsActive && NextWaveVariant == variant) NextWaveVariant = 1 - variant; }
        void Awake() { body = GetComponent<CharacterBody>(); }
        /// <summary>
        /// On the server, restores the special state carried over from a previous body. Taking the
        /// minimum means the carried stock never raises the slot above what it already has.
        /// </summary>
        void Start()
        {
            secondary = body.skillLocator.secondary; special = body.skillLocator.special;
            if (NetworkServer.active && body.master)
            {
                var carry = body.master.GetComponent<AwakeningCarry>();
                if (carry && carry.pending)
                {
                    special.stock = Mathf.Min(special.stock, carry.stock);
                    special.rechargeStopwatch = carry.recharge;
                    carry.pending = false;
                }
            }
        }
        /// <summary>
        /// Runs on the server only and does nothing while already active or dead. The dirty bit
        /// sends the new EndAt to clients, and RecalculateStats applies the buff at once.
        /// </summary>
        public void Begin()
        {
            if (!NetworkServer.active || IsActive || !body.healthComponent.alive) return;
            EndAt = Now + Tuning.AwakeDuration.Value;
            ApplyOverride(); body.AddBuff(Plugin.AwakenedBuff); SetDirtyBit(1u); body.RecalculateStats(); Media.Event(body, "Awakening");
            Plugin.Instance.Log.LogInfo("ASUMA_AWAKE begin end=" + EndAt);
        }
        /// <summary>
        /// The ownsOverride guard means a second call, such as a client receiving EndAt again,
        /// neither re-snapshots nor stacks overrides.
        /// </summary>
        void ApplyOverride()
        {
            if (ownsOverride || !body || !body.skillLocator) return;
            NextWaveVariant = 0;
            secondary = body.skillLocator.secondary; special = body.skillLocator.special;
            normalStock = secondary.stock; normalRecharge = secondary.rechargeStopwatch;
            normalInterval = secondary.finalRechargeInterval; overrideAt = Now; saved = true;
            secondary.SetSkillOverride(this, SkillSetup.AwakenedSecondary, GenericSkill.SkillOverridePriority.Contextual);
            // Filled explicitly, so the wind slashes start with full charges even if the slot's
            // restock on assign did not fill them.
            secondary.stock = secondary.maxStock; secondary.rechargeStopwatch = 0f; ownsOverride = true;
        }
        /// <summary>
        /// Credits the normal secondary with the time spent under the override. Example: stock 0 of
        /// max 3, stopwatch 2, interval 6, 9 s elapsed gives recharge 11, one stock gained and
        /// stopwatch 11 − 6 = 5. A full slot gets stopwatch 0.
        /// </summary>
        void RestoreSecondary()
        {
            if (!ownsOverride || !secondary) return;
            secondary.UnsetSkillOverride(this, SkillSetup.AwakenedSecondary, GenericSkill.SkillOverridePriority.Contextual);
            ownsOverride = false;
            if (saved)
            {
                float elapsed = Mathf.Max(0f, Now - overrideAt);
                float recharge = normalRecharge + elapsed;
                // A zero interval counts as fully recharged, which avoids dividing by zero.
                int gained = normalInterval > 0 ? Mathf.FloorToInt(recharge / normalInterval) : secondary.maxStock;
                secondary.stock = Mathf.Min(secondary.maxStock, normalStock + gained);
                secondary.rechargeStopwatch = secondary.stock >= secondary.maxStock ? 0 : recharge - gained * normalInterval;
                saved = false;
            }
        }
        /// <summary>
        /// The server ends the form on expiry, on death, or when another skill def replaces the
        /// special. While EndAt is set, the special is held at zero stock with a frozen stopwatch,
        /// so its cooldown only starts after reversion. A client drops its override once its synced
        /// end time passes.
        /// </summary>
        void FixedUpdate()
        {
            if (!body) return;
            if (NetworkServer.active && EndAt > 0f && (Now >= EndAt || !body.healthComponent.alive || body.skillLocator.special.skillDef != SkillSetup.Special)) End("expiry-or-death-or-replaced");
            if (EndAt > 0f && special) { special.stock = 0; special.rechargeStopwatch = 0f; }
            if (!NetworkServer.active && ownsOverride && !IsActive) RestoreSecondary();
        }
        /// <summary>
        /// Returns at once when nothing is active or held, so repeated calls (death, then disable)
        /// have no further effect. The reversion sound plays only for the natural expiry path with
        /// a living body. Resetting the special's stopwatch makes its whole cooldown run from this
        /// moment.
        /// </summary>
        public void End(string reason)
        {
            if (EndAt == 0f && !ownsOverride) return;
            if (body && body.healthComponent && body.healthComponent.alive && reason=="expiry-or-death-or-replaced") Media.Event(body, "Reversion");
            EndAt = 0f; RestoreSecondary();
            if (body) body.RecalculateStats();
            if (special) special.rechargeStopwatch = 0f;
            if (NetworkServer.active)
            {
                if (body && body.HasBuff(Plugin.AwakenedBuff)) body.RemoveBuff(Plugin.AwakenedBuff);
                SetDirtyBit(1u);
            }
            Visual.Find(body)?.RefreshForm();
            Plugin.Instance.Log.LogInfo("ASUMA_AWAKE end reason=" + reason);
        }
        /// <summary>
        /// Ends the form, then on the server saves the special's stock onto the master. If
        /// awakening was running, the saved recharge is 0, so the next body starts the cooldown
        /// from the beginning.
        /// </summary>
        void OnDisable() { bool wasActive = EndAt>0f; End("disabled"); if (NetworkServer.active && body && body.master && special) { var carry = body.master.GetComponent<AwakeningCarry>() ?? body.master.gameObject.AddComponent<AwakeningCarry>(); carry.stock = special.stock; carry.recharge = wasActive ? 0 : special.rechargeStopwatch; carry.pending = true; } }
        /// <summary>
        /// Writes EndAt on every sync, whether or not it is the initial one; it is the only synced
        /// state.
        /// </summary>
        public override bool OnSerialize(NetworkWriter w, bool initialState)
        { w.Write(EndAt); return true; }
        /// <summary>
        /// On clients, a future end time applies the override, and a past one restores the
        /// secondary. Sounds play only on a change from 0 to active or from active to inactive.
        /// </summary>
        public override void OnDeserialize(NetworkReader r, bool initialState)
        {
            float old = EndAt; EndAt = r.ReadSingle();
            if (body) body.RecalculateStats();
            if (EndAt > Now) { ApplyOverride(); if (old == 0f) Media.Event(body, "Awakening"); }
            else { RestoreSecondary(); if (old > 0f && body && body.healthComponent.alive) Media.Event(body, "Reversion"); }
        }
    }
}
