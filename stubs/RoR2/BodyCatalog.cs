// Stand-in for the game's RoR2 assembly (no registry serves it): BodyIndex, BodyCatalog, Loadout (+BodyLoadoutManager), SurvivorDef, SurvivorIndex, SurvivorCatalog.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public enum BodyIndex { None = -1 }

    public static partial class BodyCatalog
    {
        static GameObject[] bodyPrefabs = new GameObject[0];

        // Called by the content loading: index i is the i-th prefab; each prefab's CharacterBody learns its index.
        public static void SetBodyPrefabs(GameObject[] prefabs)
        {
            bodyPrefabs = prefabs ?? new GameObject[0];
            for (int i = 0; i < bodyPrefabs.Length; i++)
            {
                CharacterBody body = bodyPrefabs[i] ? bodyPrefabs[i].GetComponent<CharacterBody>() : null;
                if (body) body.bodyIndex = (BodyIndex)i;
            }
        }

        public static BodyIndex FindBodyIndex(string bodyName)
        {
            for (int i = 0; i < bodyPrefabs.Length; i++)
                if (bodyPrefabs[i] && bodyPrefabs[i].name == bodyName) return (BodyIndex)i;
            return BodyIndex.None;
        }

        public static BodyIndex FindBodyIndex(GameObject bodyObject)
        {
            CharacterBody body = bodyObject ? bodyObject.GetComponent<CharacterBody>() : null;
            return body ? body.bodyIndex : BodyIndex.None;
        }

        public static GameObject GetBodyPrefab(BodyIndex bodyIndex)
            => bodyIndex >= 0 && (int)bodyIndex < bodyPrefabs.Length ? bodyPrefabs[(int)bodyIndex] : null;

        public static GameObject FindBodyPrefab(string bodyName) => GetBodyPrefab(FindBodyIndex(bodyName));

        public static GenericSkill[] GetBodyPrefabSkillSlots(BodyIndex bodyIndex)
        {
            GameObject prefab = GetBodyPrefab(bodyIndex);
            return prefab ? prefab.GetComponents<GenericSkill>() : new GenericSkill[0];
        }
    }

    public partial class Loadout
    {
        public BodyLoadoutManager bodyLoadoutManager = new BodyLoadoutManager();

        public void Copy(Loadout target) => bodyLoadoutManager.Copy(target.bodyLoadoutManager);

        // Per body: the chosen variant of each skill slot and the skin. A slot never chosen reads its family's default variant.
        public partial class BodyLoadoutManager
        {
            sealed class BodyLoadout
            {
                public uint skinIndex;
                public readonly Dictionary<int, uint> skillVariants = new Dictionary<int, uint>();
            }

            readonly Dictionary<BodyIndex, BodyLoadout> bodies = new Dictionary<BodyIndex, BodyLoadout>();

            BodyLoadout For(BodyIndex bodyIndex)
            {
                if (!bodies.TryGetValue(bodyIndex, out BodyLoadout entry)) bodies[bodyIndex] = entry = new BodyLoadout();
                return entry;
            }

            public uint GetSkillVariant(BodyIndex bodyIndex, int skillSlot)
            {
                if (bodies.TryGetValue(bodyIndex, out BodyLoadout entry) && entry.skillVariants.TryGetValue(skillSlot, out uint variant)) return variant;
                GenericSkill[] slots = BodyCatalog.GetBodyPrefabSkillSlots(bodyIndex);
                return skillSlot >= 0 && skillSlot < slots.Length && slots[skillSlot] && slots[skillSlot].skillFamily
                    ? slots[skillSlot].skillFamily.defaultVariantIndex : 0u;
            }

            public void SetSkillVariant(BodyIndex bodyIndex, int skillSlot, uint skillVariant) => For(bodyIndex).skillVariants[skillSlot] = skillVariant;

            public uint GetSkinIndex(BodyIndex bodyIndex) => bodies.TryGetValue(bodyIndex, out BodyLoadout entry) ? entry.skinIndex : 0u;

            public void SetSkinIndex(BodyIndex bodyIndex, uint skinIndex) => For(bodyIndex).skinIndex = skinIndex;

            public void Copy(BodyLoadoutManager target)
            {
                target.bodies.Clear();
                foreach (var pair in bodies)
                {
                    BodyLoadout copy = target.For(pair.Key);
                    copy.skinIndex = pair.Value.skinIndex;
                    foreach (var slot in pair.Value.skillVariants) copy.skillVariants[slot.Key] = slot.Value;
                }
            }
        }
    }

    public enum SurvivorIndex { None = -1 }

    public partial class SurvivorDef : ScriptableObject
    {
        public GameObject bodyPrefab, displayPrefab;
        public string cachedName, displayNameToken, descriptionToken;
        public Color primaryColor;
        public float desiredSortPosition;
        public SurvivorIndex survivorIndex = SurvivorIndex.None;
    }

    public static partial class SurvivorCatalog
    {
        static SurvivorDef[] survivorDefs = new SurvivorDef[0];

        public static IEnumerable<SurvivorDef> allSurvivorDefs => survivorDefs;

        // Called by the content loading: index i is the i-th def.
        public static void SetSurvivorDefs(SurvivorDef[] defs)
        {
            survivorDefs = defs ?? new SurvivorDef[0];
            for (int i = 0; i < survivorDefs.Length; i++) if (survivorDefs[i]) survivorDefs[i].survivorIndex = (SurvivorIndex)i;
        }

        public static SurvivorDef FindSurvivorDefFromBody(GameObject bodyPrefab)
        {
            if (!bodyPrefab) return null;
            foreach (SurvivorDef def in survivorDefs) if (def && def.bodyPrefab == bodyPrefab) return def;
            return null;
        }
    }
}
