// Stand-in for the game's RoR2 assembly (no registry serves it): RoR2.UI (HUD buff icons, loadout panel rows, text and tooltips) and the lobby mannequins.
using System.Collections.Generic;
using RoR2.Skills;
using TMPro;
using UnityEngine;

namespace RoR2.UI
{
    public partial class HUD : MonoBehaviour
    {
        public LocalUser localUserViewer;
        public CharacterMaster targetMaster;
        public BuffDisplay buffDisplay;

        void Update()
        {
            if (localUserViewer != null) targetMaster = localUserViewer.cachedMaster;
            CharacterBody body = targetMaster ? targetMaster.GetBody() : null;
            if (buffDisplay && buffDisplay.source != body) buffDisplay.SetSource(body);
        }
    }

    public partial class BuffDisplay : MonoBehaviour
    {
        public CharacterBody source { get; private set; }
        public readonly List<BuffIcon> buffIcons = new List<BuffIcon>();

        static readonly On.RoR2.UI.BuffDisplay.orig_SetSource origSetSource = (self, body) => self.source = body;
        public void SetSource(CharacterBody newSource) => On.RoR2.UI.BuffDisplay.Run_SetSource(origSetSource, this, newSource);

        void Update() { UpdateLayout(); }

        // One icon per buff the source has, in catalog order; icons are reused and the extra ones removed.
        void UpdateLayout()
        {
            int shown = 0;
            if (source)
                for (int i = 0; i < BuffCatalog.buffCount; i++)
                {
                    BuffDef def = BuffCatalog.GetBuffDef((BuffIndex)i);
                    int count = source.GetBuffCount(def);
                    if (count <= 0 || def.isHidden) continue;
                    if (shown == buffIcons.Count) buffIcons.Add(BuffIcon.Create(transform));
                    BuffIcon icon = buffIcons[shown++];
                    icon.buffDef = def;
                    icon.buffCount = count;
                    icon.UpdateIcon();
                }
            while (buffIcons.Count > shown)
            {
                BuffIcon extra = buffIcons[buffIcons.Count - 1];
                buffIcons.RemoveAt(buffIcons.Count - 1);
                if (extra) Destroy(extra.gameObject);
            }
        }
    }

    public partial class BuffIcon : MonoBehaviour
    {
        static TMP_FontAsset stackCountFont;
        public BuffDef buffDef;
        public int buffCount;
        public TextMeshProUGUI stackCount;

        static readonly On.RoR2.UI.BuffIcon.orig_UpdateIcon origUpdateIcon = self => self.UpdateIconOrig();
        public void UpdateIcon() => On.RoR2.UI.BuffIcon.Run_UpdateIcon(origUpdateIcon, this);

        /// <summary>
        /// This stub only updates the stack-count label. The game's BuffIcon also sets its icon
        /// image to the buff's sprite and color.
        /// </summary>
        void UpdateIconOrig()
        {
            if (!stackCount) return;
            bool stacked = buffDef && buffDef.canStack && buffCount > 1;
            stackCount.enabled = stacked;
            stackCount.text = stacked ? "x" + buffCount : "";
        }

        internal static BuffIcon Create(Transform parent)
        {
            if (!stackCountFont) { stackCountFont = ScriptableObject.CreateInstance<TMP_FontAsset>(); stackCountFont.name = "StackCountFont"; }
            var go = new GameObject("BuffIcon", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var label = new GameObject("StackCount", typeof(RectTransform));
            label.transform.SetParent(go.transform, false);
            var text = label.AddComponent<TextMeshProUGUI>();
            text.font = stackCountFont;
            var icon = go.AddComponent<BuffIcon>();
            icon.stackCount = text;
            return icon;
        }
    }

    public partial class LanguageTextMeshController : MonoBehaviour
    {
        string tokenValue;
        /// <summary>
        /// Here the resolved string is only stored in text. The game's controller also writes it
        /// into the text label component on the same object.
        /// </summary>
        public string token { get => tokenValue; set { tokenValue = value; text = Language.GetString(value); } }
        public string text { get; private set; }
    }

    public partial class TooltipProvider : MonoBehaviour
    {
        public string titleToken = "";
        public string overrideTitleText = "";
    }

    // The lobby's character select: keeps the loadout panel showing the local user's profile and chosen body.
    public partial class CharacterSelectController : MonoBehaviour
    {
        public NetworkUser networkUser;
        public LoadoutPanelController loadoutPanel;

        void Update()
        {
            if (!networkUser || !loadoutPanel || networkUser.localUser == null) return;
            loadoutPanel.SetDisplayData(new LoadoutPanelController.DisplayData { userProfile = networkUser.localUser.userProfile, bodyIndex = networkUser.bodyIndexPreference });
        }
    }

    public partial class LoadoutPanelController : MonoBehaviour
    {
        public struct DisplayData
        {
            public UserProfile userProfile;
            public BodyIndex bodyIndex;
        }

        public DisplayData currentDisplayData { get; private set; } = new DisplayData { bodyIndex = BodyIndex.None };
        public readonly List<Row> rows = new List<Row>();

        public void SetDisplayData(DisplayData displayData)
        {
            if (displayData.userProfile == currentDisplayData.userProfile && displayData.bodyIndex == currentDisplayData.bodyIndex) return;
            currentDisplayData = displayData;
            Rebuild();
        }

        static readonly On.RoR2.UI.LoadoutPanelController.orig_Rebuild origRebuild = self => self.RebuildOrig();
        public void Rebuild() => On.RoR2.UI.LoadoutPanelController.Run_Rebuild(origRebuild, this);

        void RebuildOrig()
        {
            foreach (Row row in rows) if (row.rowPanelTransform) DestroyImmediate(row.rowPanelTransform.gameObject);
            rows.Clear();
            BodyIndex bodyIndex = currentDisplayData.bodyIndex;
            if (!BodyCatalog.GetBodyPrefab(bodyIndex)) return;
            rows.Add(Row.FromSkin(this, bodyIndex));
            GenericSkill[] slots = BodyCatalog.GetBodyPrefabSkillSlots(bodyIndex);
            for (int i = 0; i < slots.Length; i++)
                if (slots[i] && !slots[i].hideInCharacterSelect) rows.Add(Row.FromSkillSlot(this, bodyIndex, i, slots[i]));
        }

        // One loadout row: a title and one choice per skin or skill variant; choosing writes the user profile's loadout.
        public partial class Row
        {
            public readonly LoadoutPanelController owner;
            public readonly BodyIndex bodyIndex;
            public readonly int skillSlotIndex;
            public readonly List<string> choiceTokens = new List<string>();
            public readonly RectTransform rowPanelTransform;
            readonly LanguageTextMeshController titleLabel;
            public string titleToken => titleLabel ? titleLabel.token : null;

            Row(LoadoutPanelController owner, BodyIndex bodyIndex, int skillSlotIndex, string titleToken)
            {
                this.owner = owner; this.bodyIndex = bodyIndex; this.skillSlotIndex = skillSlotIndex;
                var panel = new GameObject("Row", typeof(RectTransform));
                panel.transform.SetParent(owner.transform, false);
                rowPanelTransform = (RectTransform)panel.transform;
                var label = new GameObject("SlotLabel", typeof(RectTransform));
                label.transform.SetParent(rowPanelTransform, false);
                titleLabel = label.AddComponent<LanguageTextMeshController>();
                titleLabel.token = titleToken;
            }

            /// <summary>
            /// Each choice here is a bare object carrying a label token and a tooltip token, with
            /// no input wired to Choose. The game's rows build clickable buttons with icons for
            /// their choices.
            /// </summary>
            void AddChoice(string nameToken)
            {
                var button = new GameObject("Choice" + choiceTokens.Count, typeof(RectTransform));
                button.transform.SetParent(rowPanelTransform, false);
                button.AddComponent<LanguageTextMeshController>().token = nameToken;
                button.AddComponent<TooltipProvider>().titleToken = nameToken;
                choiceTokens.Add(nameToken);
            }

            static readonly On.RoR2.UI.LoadoutPanelController.Row.orig_FromSkin origFromSkin = FromSkinOrig;
            public static Row FromSkin(LoadoutPanelController owner, BodyIndex bodyIndex)
                => On.RoR2.UI.LoadoutPanelController.Row.Run_FromSkin(origFromSkin, owner, bodyIndex);

            static Row FromSkinOrig(LoadoutPanelController owner, BodyIndex bodyIndex)
            {
                var row = new Row(owner, bodyIndex, -1, "LOADOUT_SKIN");
                GameObject body = BodyCatalog.GetBodyPrefab(bodyIndex);
                ModelLocator locator = body ? body.GetComponent<ModelLocator>() : null;
                ModelSkinController skins = locator && locator.modelTransform ? locator.modelTransform.GetComponent<ModelSkinController>() : null;
                if (skins) foreach (SkinDef skin in skins.skins) row.AddChoice(skin.nameToken);
                return row;
            }

            static readonly On.RoR2.UI.LoadoutPanelController.Row.orig_FromSkillSlot origFromSkillSlot = FromSkillSlotOrig;
            public static Row FromSkillSlot(LoadoutPanelController owner, BodyIndex bodyIndex, int skillSlotIndex, GenericSkill skillSlot)
                => On.RoR2.UI.LoadoutPanelController.Row.Run_FromSkillSlot(origFromSkillSlot, owner, bodyIndex, skillSlotIndex, skillSlot);

            static Row FromSkillSlotOrig(LoadoutPanelController owner, BodyIndex bodyIndex, int skillSlotIndex, GenericSkill skillSlot)
            {
                var locator = skillSlot.GetComponent<SkillLocator>();
                string title = !locator ? "LOADOUT_SKILL_MISC"
                    : skillSlot == locator.primary ? "LOADOUT_SKILL_PRIMARY"
                    : skillSlot == locator.secondary ? "LOADOUT_SKILL_SECONDARY"
                    : skillSlot == locator.utility ? "LOADOUT_SKILL_UTILITY"
                    : skillSlot == locator.special ? "LOADOUT_SKILL_SPECIAL" : "LOADOUT_SKILL_MISC";
                var row = new Row(owner, bodyIndex, skillSlotIndex, title);
                if (skillSlot.skillFamily)
                    foreach (SkillFamily.Variant v in skillSlot.skillFamily.variants) row.AddChoice(v.skillDef ? v.skillDef.skillNameToken : "");
                return row;
            }

            public void Choose(int choiceIndex)
            {
                UserProfile profile = owner.currentDisplayData.userProfile;
                if (profile == null || choiceIndex < 0 || choiceIndex >= choiceTokens.Count) return;
                var loadout = new Loadout();
                profile.CopyLoadout(loadout);
                if (skillSlotIndex < 0) loadout.bodyLoadoutManager.SetSkinIndex(bodyIndex, (uint)choiceIndex);
                else loadout.bodyLoadoutManager.SetSkillVariant(bodyIndex, skillSlotIndex, (uint)choiceIndex);
                profile.SetLoadout(loadout);
            }
        }
    }
}

namespace RoR2.SurvivorMannequins
{
    // A lobby slot: shows the display model of the survivor its network user picked, with that user's loadout applied.
    public partial class SurvivorMannequinSlotController : MonoBehaviour
    {
        public NetworkUser networkUser;
        public SurvivorDef currentSurvivorDef;
        public Loadout currentLoadout;
        public Transform mannequinInstanceTransform;
        SurvivorDef instanceSurvivorDef;
        BodyIndex bodyIndex = BodyIndex.None;
        bool loadoutDirty;

        void OnEnable() { NetworkUser.onLoadoutChangedGlobal += OnLoadoutChanged; }
        void OnDisable() { NetworkUser.onLoadoutChangedGlobal -= OnLoadoutChanged; }
        void OnLoadoutChanged(NetworkUser user) { if (user == networkUser) loadoutDirty = true; }

        void Update()
        {
            if (!networkUser) return;
            bodyIndex = networkUser.bodyIndexPreference;
            GameObject body = BodyCatalog.GetBodyPrefab(bodyIndex);
            SurvivorDef survivor = body ? SurvivorCatalog.FindSurvivorDefFromBody(body) : null;
            if (survivor != currentSurvivorDef) { currentSurvivorDef = survivor; loadoutDirty = true; }
            if (!loadoutDirty) return;
            loadoutDirty = false;
            if (currentLoadout == null) currentLoadout = new Loadout();
            networkUser.loadout.Copy(currentLoadout);
            ApplyLoadoutToMannequinInstance();
        }

        static readonly On.RoR2.SurvivorMannequins.SurvivorMannequinSlotController.orig_ApplyLoadoutToMannequinInstance origApply = self => self.ApplyLoadoutOrig();
        public void ApplyLoadoutToMannequinInstance() => On.RoR2.SurvivorMannequins.SurvivorMannequinSlotController.Run_ApplyLoadoutToMannequinInstance(origApply, this);

        void ApplyLoadoutOrig()
        {
            if (instanceSurvivorDef != currentSurvivorDef || !mannequinInstanceTransform)
            {
                if (mannequinInstanceTransform) DestroyImmediate(mannequinInstanceTransform.gameObject);
                mannequinInstanceTransform = null;
                instanceSurvivorDef = currentSurvivorDef;
                if (currentSurvivorDef && currentSurvivorDef.displayPrefab)
                    mannequinInstanceTransform = Instantiate(currentSurvivorDef.displayPrefab, transform.position, transform.rotation, transform).transform;
            }
            if (!mannequinInstanceTransform || currentLoadout == null || !currentSurvivorDef) return;
            ModelSkinController skins = mannequinInstanceTransform.GetComponentInChildren<ModelSkinController>();
            if (skins) skins.ApplySkin((int)currentLoadout.bodyLoadoutManager.GetSkinIndex(bodyIndex));
        }
    }
}
