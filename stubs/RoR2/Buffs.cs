// Stand-in for the game's RoR2 assembly (no registry serves it): buffs, items, inventory, RoR2Content, temporary visual effects.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public enum BuffIndex { None = -1 }
    public enum ItemIndex { None = -1 }

    public partial class BuffDef : ScriptableObject
    {
        public Color buffColor = Color.white;
        public Sprite iconSprite;
        public bool canStack, isDebuff, isHidden, isElite;
        public BuffIndex buffIndex { get; set; } = BuffIndex.None;
    }

    public partial class ItemDef : ScriptableObject
    {
        public string nameToken;
        public ItemIndex itemIndex { get; set; } = ItemIndex.None;
    }

    // The game's own content this stand-in carries: the dot buffs and the three stat items.
    public static partial class RoR2Content
    {
        public static partial class Buffs
        {
            public static readonly BuffDef Bleeding = Make("bdBleeding", new Color(0.8f, 0.1f, 0.1f));
            public static readonly BuffDef OnFire = Make("bdOnFire", new Color(1f, 0.45f, 0.1f));
            static BuffDef Make(string name, Color color)
            {
                var def = ScriptableObject.CreateInstance<BuffDef>();
                def.name = name; def.buffColor = color; def.canStack = true; def.isDebuff = true;
                return def;
            }
            /// <summary>
            /// Only two of the game's buffs exist here, each built at type load; the game's
            /// RoR2Content.Buffs holds many more.
            /// </summary>
            public static BuffDef[] All => new[] { Bleeding, OnFire };
        }

        public static partial class Items
        {
            public static readonly ItemDef Feather = Make("Feather", 0);
            public static readonly ItemDef Hoof = Make("Hoof", 1);
            public static readonly ItemDef Syringe = Make("Syringe", 2);
            static ItemDef Make(string name, int index)
            {
                var def = ScriptableObject.CreateInstance<ItemDef>();
                def.name = name; def.nameToken = "ITEM_" + name.ToUpperInvariant() + "_NAME"; def.itemIndex = (ItemIndex)index;
                return def;
            }
            public static ItemDef[] All => new[] { Feather, Hoof, Syringe };
        }
    }

    public static partial class BuffCatalog
    {
        static BuffDef[] defs = Index(RoR2Content.Buffs.All);
        public static BuffDef[] buffDefs => defs;
        public static int buffCount => defs.Length;

        // Registers the content packs' buff defs after the game's own and numbers them all.
        public static void SetBuffDefs(BuffDef[] newBuffDefs)
        {
            var list = new List<BuffDef>(RoR2Content.Buffs.All);
            foreach (var def in newBuffDefs ?? new BuffDef[0]) if (def && !list.Contains(def)) list.Add(def);
            defs = Index(list.ToArray());
        }

        static BuffDef[] Index(BuffDef[] all)
        {
            for (int i = 0; i < all.Length; i++) all[i].buffIndex = (BuffIndex)i;
            return all;
        }

        public static BuffDef GetBuffDef(BuffIndex buffIndex) => buffIndex >= 0 && (int)buffIndex < defs.Length ? defs[(int)buffIndex] : null;
    }

    public static partial class ItemCatalog
    {
        public static ItemDef[] itemDefs => RoR2Content.Items.All;
        public static int itemCount => itemDefs.Length;
    }

    // Item stacks, kept on the master; a change marks the master's body stats dirty.
    public partial class Inventory : NetworkBehaviour
    {
        public int[] itemStacks = new int[0];
        public event Action onInventoryChanged;

        protected void Awake() { itemStacks = new int[ItemCatalog.itemCount]; }

        public int GetItemCount(ItemDef itemDef) => itemDef ? GetItemCount(itemDef.itemIndex) : 0;
        public int GetItemCount(ItemIndex itemIndex) => itemIndex >= 0 && (int)itemIndex < itemStacks.Length ? itemStacks[(int)itemIndex] : 0;
        public int GetTotalItemCount()
        {
            int total = 0;
            foreach (int n in itemStacks) total += n;
            return total;
        }

        public void GiveItem(ItemDef itemDef, int count = 1) { if (itemDef) GiveItem(itemDef.itemIndex, count); }
        public void GiveItem(ItemIndex itemIndex, int count = 1)
        {
            // No server check here; the game's GiveItem is server-only and on a client only logs a
            // warning.
            if (itemIndex < 0 || (int)itemIndex >= ItemCatalog.itemCount || count <= 0) return;
            if (itemStacks.Length < ItemCatalog.itemCount) Array.Resize(ref itemStacks, ItemCatalog.itemCount);
            itemStacks[(int)itemIndex] += count;
            Changed();
        }

        public void RemoveItem(ItemIndex itemIndex, int count = 1)
        {
            if (GetItemCount(itemIndex) <= 0 || count <= 0) return;
            itemStacks[(int)itemIndex] = Mathf.Max(0, itemStacks[(int)itemIndex] - count);
            Changed();
        }

        void Changed()
        {
            onInventoryChanged?.Invoke();
            var master = GetComponent<CharacterMaster>();
            var body = master ? master.GetBody() : null;
            if (body) body.MarkAllStatsDirty();
        }
    }

    // A visual that follows its parent while the owning status lasts; Exit removes it.
    public partial class TemporaryVisualEffect : MonoBehaviour
    {
        public enum VisualState { Enter, Exit }
        public float radius = 1f;
        public Transform parentTransform, visualTransform;
        public VisualState visualState;

        protected void LateUpdate()
        {
            // This stub destroys the object at once on Exit and never applies radius; the game's
            // effect runs its exit components and scales the visual by radius.
            if (visualState == VisualState.Exit || !parentTransform) { Destroy(gameObject); return; }
            transform.position = parentTransform.position;
        }
    }
}
