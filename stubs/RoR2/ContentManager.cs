// Stand-in for RoR2.ContentManagement (the game's assembly, no registry serves it): content packs, providers and the loading run.
using System;
using System.Collections;
using System.Collections.Generic;
using RoR2.Skills;
using UnityEngine;

namespace RoR2.ContentManagement
{
    public partial class NamedAssetCollection<T> : IEnumerable<T>
    {
        readonly List<T> assets = new List<T>();
        public void Add(T[] newAssets) { assets.AddRange(newAssets); }
        public void Clear() { assets.Clear(); }
        public T[] ToArray() => assets.ToArray();
        public IEnumerator<T> GetEnumerator() => assets.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => assets.GetEnumerator();
    }

    public partial class ContentPack
    {
        public string identifier { get; internal set; }
        public readonly NamedAssetCollection<GameObject> bodyPrefabs = new NamedAssetCollection<GameObject>();
        public readonly NamedAssetCollection<GameObject> masterPrefabs = new NamedAssetCollection<GameObject>();
        public readonly NamedAssetCollection<GameObject> networkedObjectPrefabs = new NamedAssetCollection<GameObject>();
        public readonly NamedAssetCollection<SkillDef> skillDefs = new NamedAssetCollection<SkillDef>();
        public readonly NamedAssetCollection<SkillFamily> skillFamilies = new NamedAssetCollection<SkillFamily>();
        public readonly NamedAssetCollection<SurvivorDef> survivorDefs = new NamedAssetCollection<SurvivorDef>();
        public readonly NamedAssetCollection<BuffDef> buffDefs = new NamedAssetCollection<BuffDef>();
        public readonly NamedAssetCollection<EffectDef> effectDefs = new NamedAssetCollection<EffectDef>();
        public readonly NamedAssetCollection<Type> entityStateTypes = new NamedAssetCollection<Type>();
        public readonly NamedAssetCollection<NetworkSoundEventDef> networkSoundEventDefs = new NamedAssetCollection<NetworkSoundEventDef>();

        public static void Copy(ContentPack src, ContentPack dest)
        {
            dest.identifier = src.identifier;
            Fill(src.bodyPrefabs, dest.bodyPrefabs); Fill(src.masterPrefabs, dest.masterPrefabs);
            Fill(src.networkedObjectPrefabs, dest.networkedObjectPrefabs); Fill(src.skillDefs, dest.skillDefs);
            Fill(src.skillFamilies, dest.skillFamilies); Fill(src.survivorDefs, dest.survivorDefs);
            Fill(src.buffDefs, dest.buffDefs); Fill(src.effectDefs, dest.effectDefs);
            Fill(src.entityStateTypes, dest.entityStateTypes); Fill(src.networkSoundEventDefs, dest.networkSoundEventDefs);
        }
        static void Fill<T>(NamedAssetCollection<T> src, NamedAssetCollection<T> dest) { dest.Clear(); dest.Add(src.ToArray()); }
    }

    public interface IContentPackProvider
    {
        string identifier { get; }
        IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args);
        IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args);
        IEnumerator FinalizeAsync(FinalizeAsyncArgs args);
    }

    public partial class LoadStaticContentAsyncArgs
    {
        public float progress { get; private set; }
        public void ReportProgress(float value) { progress = value; }
    }

    public partial class GetContentPackAsyncArgs
    {
        public readonly ContentPack output = new ContentPack();
        public float progress { get; private set; }
        public void ReportProgress(float value) { progress = value; }
    }

    public partial class FinalizeAsyncArgs
    {
        public float progress { get; private set; }
        public void ReportProgress(float value) { progress = value; }
    }

    public static partial class ContentManager
    {
        public delegate void AddContentPackProviderDelegate(IContentPackProvider contentPackProvider);
        public delegate void CollectContentPackProvidersDelegate(AddContentPackProviderDelegate addContentPackProvider);
        public static event CollectContentPackProvidersDelegate collectContentPackProviders;

        static readonly List<ContentPack> packs = new List<ContentPack>();
        public static IReadOnlyList<ContentPack> allLoadedContentPacks => packs;

        // The game's loading run: the base game's pack plus every collected provider, each step driven to its end,
        // then the catalogs filled from all packs, then each provider's finalize step.
        public static void StandInLoad()
        {
            // Every step runs to its end within this one call, where the game spreads loading over
            // frames and reports progress.
            packs.Clear();
            var providers = new List<IContentPackProvider> { new StandIn.BaseContentProvider() };
            collectContentPackProviders?.Invoke(p => providers.Add(p));
            foreach (IContentPackProvider p in providers) Drive(p.LoadStaticContentAsync(new LoadStaticContentAsyncArgs()));
            foreach (IContentPackProvider p in providers)
            {
                var args = new GetContentPackAsyncArgs();
                Drive(p.GenerateContentPackAsync(args));
                if (string.IsNullOrEmpty(args.output.identifier)) args.output.identifier = p.identifier;
                packs.Add(args.output);
            }
            FillCatalogs();
            foreach (IContentPackProvider p in providers) Drive(p.FinalizeAsync(new FinalizeAsyncArgs()));
        }

        static void Drive(IEnumerator e)
        {
            if (e == null) return;
            while (e.MoveNext()) if (e.Current is IEnumerator inner) Drive(inner);
        }

        static T[] All<T>(Func<ContentPack, NamedAssetCollection<T>> pick)
        {
            var list = new List<T>();
            foreach (ContentPack p in packs) list.AddRange(pick(p));
            return list.ToArray();
        }

        /// <summary>
        /// Only four catalogs are filled; the skill definitions, skill families, effects, entity
        /// states and master prefabs collected in the packs reach no catalog here, unlike in the
        /// game.
        /// </summary>
        static void FillCatalogs()
        {
            BodyCatalog.SetBodyPrefabs(All(p => p.bodyPrefabs));
            BuffCatalog.SetBuffDefs(All(p => p.buffDefs));
            SurvivorCatalog.SetSurvivorDefs(All(p => p.survivorDefs));
            NetworkSoundEventCatalog.SetNetworkSoundEvents(All(p => p.networkSoundEventDefs));
        }
    }
}
