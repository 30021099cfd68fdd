/*
 * Registers a Japanese/English skill family on a body so that it serves only as a voice-language
 * choice, and hooks the loadout panel so the family's row sits right after the skin row.
 * VoiceVariants reads a JSON manifest of sound banks and role-to-event bindings and loads the
 * extra banks. It also hooks mannequin loadout application to show the chosen skin and start a
 * local preview line. Resolve picks a body's binding set from the language VoiceLoadout reports,
 * and AsumaSelectionPreview keeps one playing id, stopping it before it plays another.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq; using System.Reflection;
using System.Runtime.Serialization; using BepInEx;
using R2API; using RoR2; using RoR2.Skills; using RoR2.UI; using RoR2.SurvivorMannequins; using UnityEngine; using UnityEngine.Networking;

namespace DordaLio {
 /// <summary>Voices loadout row for registered bodies, placed immediately after the SKIN row.</summary>
 public static class VoiceLoadout {
  /// <summary>
  /// Order matters: each value is cast to a variant index, so Japanese is variant 0 and English is
  /// variant 1, and both defaultVariantIndex and Get rely on that.
  /// </summary>
  public enum Lang { Japanese, English }
  /// <summary>
  /// slot stays -1 until For finds the family among the body's catalog skill slots; it is then
  /// cached for later calls.
  /// </summary>
  private sealed class Entry { public GameObject prefab; public SkillFamily family; public string titleToken; public Lang fallback; public int slot=-1; }
  /// <summary>
  /// Filled only by Register.
  /// </summary>
  private static readonly List<Entry> entries = new List<Entry>();
  /// <summary>
  /// Rows built for a voice family during the current Rebuild; cleared at the start of each one.
  /// </summary>
  private static readonly List<LoadoutPanelController.Row> voiceRows = new List<LoadoutPanelController.Row>();
  /// <summary>
  /// Ensures the panel hooks attach once, however many bodies register.
  /// </summary>
  private static bool hooked;
  private static LoadoutPanelController.Row lastSkinRow; // Rebuild's SKIN row (captured in FromSkin)

  /// <summary>
  /// Adds the tokens, builds the two-variant family, attaches a GenericSkill hidden in character
  /// select, records the entry and installs the hooks on the first call, then returns the new
  /// skill.
  /// </summary>
  public static GenericSkill Register(GameObject bodyPrefab, string tokenPrefix, Sprite japaneseIcon, Sprite englishIcon, Action<SkillFamily> addFamily, Action<SkillDef> addSkillDef, Lang defaultLang=Lang.Japanese) {
   string root=tokenPrefix.ToUpperInvariant()+"_VOICELOADOUT_";
   LanguageAPI.Add(root+"TITLE","Voices"); LanguageAPI.Add(root+"JP_NAME","Japanese"); LanguageAPI.Add(root+"JP_DESC","Japanese voice lines (Storm 4)."); LanguageAPI.Add(root+"EN_NAME","English"); LanguageAPI.Add(root+"EN_DESC","English voice lines (Storm 4).");
   // defaultVariantIndex comes straight from the enum, e.g. English gives variant 1.
   SkillFamily f=ScriptableObject.CreateInstance<SkillFamily>(); f.name=bodyPrefab.name+"VoiceLoadoutFamily"; f.variants=new[]{Variant(Def(bodyPrefab.name+"VoiceJapanese",root+"JP_NAME",root+"JP_DESC",japaneseIcon,addSkillDef)),Variant(Def(bodyPrefab.name+"VoiceEnglish",root+"EN_NAME",root+"EN_DESC",englishIcon,addSkillDef))}; f.defaultVariantIndex=(uint)defaultLang; addFamily(f);
   GenericSkill g=bodyPrefab.AddComponent<GenericSkill>(); g.skillName="VoiceLoadout"; g._skillFamily=f; g.hideInCharacterSelect=true; g.loadoutTitleToken=root+"TITLE";
   entries.Add(new Entry{prefab=bodyPrefab,family=f,titleToken=root+"TITLE",fallback=defaultLang});
   if(!hooked){ hooked=true; On.RoR2.UI.LoadoutPanelController.Row.FromSkin+=FromSkin; On.RoR2.UI.LoadoutPanelController.Row.FromSkillSlot+=FromSkillSlot; On.RoR2.UI.LoadoutPanelController.Rebuild+=Rebuild; }
   return g;
  }
  private static SkillFamily.Variant Variant(SkillDef d) { return new SkillFamily.Variant{skillDef=d,viewableNode=new ViewablesCatalog.Node(d.skillNameToken,false,null)}; }
  private static SkillDef Def(string name,string nameToken,string descToken,Sprite icon,Action<SkillDef> add) {
   // Builds an inert skill that idles on activation: requiredStock of 1000000 against a max stock
   // of 1, with dontAllowPastMaxStocks, keeps stock below the requirement.
   SkillDef d=ScriptableObject.CreateInstance<SkillDef>(); d.skillName=name; d.name=name; d.skillNameToken=nameToken; d.skillDescriptionToken=descToken; d.icon=icon; d.activationState=new EntityStates.SerializableEntityStateType(typeof(EntityStates.Idle)); d.activationStateMachineName="Body"; d.baseMaxStock=1; d.rechargeStock=0; d.baseRechargeInterval=0f; d.requiredStock=1000000; d.stockToConsume=0; d.isCombatSkill=false; d.canceledFromSprinting=false; d.cancelSprintingOnActivation=false; d.fullRestockOnAssign=false; d.dontAllowPastMaxStocks=true; d.mustKeyPress=true; d.beginSkillCooldownOnSkillEnd=false; d.interruptPriority=EntityStates.InterruptPriority.Any; add(d); return d;
  }
  private static Entry For(BodyIndex bodyIndex) {
   if(bodyIndex==BodyIndex.None)return null; GameObject p=BodyCatalog.GetBodyPrefab(bodyIndex); if(!p)return null;
   // Matches either the same prefab object or one with the same name; if several slots use the
   // family, the last one wins, and an unresolved slot is searched again on the next call.
   foreach(var e in entries)if(e.prefab==p||p.name==e.prefab.name){ if(e.slot<0){ var slots=BodyCatalog.GetBodyPrefabSkillSlots(bodyIndex); for(int i=0;i<slots.Length;i++)if(slots[i]&&slots[i].skillFamily==e.family)e.slot=i; } return e; }
   return null;
  }
  public static int SlotIndex(BodyIndex bodyIndex) { var e=For(bodyIndex); return e!=null?e.slot:-1; }
  /// <summary>
  /// An unregistered body gives Japanese; an unresolved slot or a null loadout gives the entry's
  /// fallback; otherwise variant 1 means English and any other value means Japanese.
  /// </summary>
  public static Lang Get(Loadout loadout,BodyIndex bodyIndex) { var e=For(bodyIndex); if(e==null)return Lang.Japanese; if(e.slot<0||loadout==null)return e.fallback; return loadout.bodyLoadoutManager.GetSkillVariant(bodyIndex,e.slot)==(uint)Lang.English?Lang.English:Lang.Japanese; }
  public static Lang Get(CharacterBody body) {
   // Unlike the loadout overload, a null or unregistered body gives English here.
   if(!body)return Lang.English; var e=For(body.bodyIndex); if(e==null)return Lang.English;
   // Bodies with a master read the master's loadout.
   if(body.master&&body.master.loadout!=null&&e.slot>=0)return Get(body.master.loadout,body.bodyIndex);
   // Master-less bodies: match the assigned base skill against the English variant.
   foreach(GenericSkill g in body.GetComponents<GenericSkill>())if(g.skillFamily==e.family&&g.baseSkill)return g.baseSkill==e.family.variants[(int)Lang.English].skillDef?Lang.English:Lang.Japanese;
   // Reached when no master loadout applies and no matching skill has a base skill.
   return e.fallback;
  }

  /// <summary>Remember the SKIN row so Rebuild can place the Voices row immediately after it.</summary>
  private static LoadoutPanelController.Row FromSkin(On.RoR2.UI.LoadoutPanelController.Row.orig_FromSkin orig,LoadoutPanelController owner,BodyIndex bodyIndex){ return lastSkinRow=orig(owner,bodyIndex); }
  private static LoadoutPanelController.Row FromSkillSlot(On.RoR2.UI.LoadoutPanelController.Row.orig_FromSkillSlot orig,LoadoutPanelController owner,BodyIndex bodyIndex,int slotIndex,GenericSkill slot){
   LoadoutPanelController.Row r=orig(owner,bodyIndex,slotIndex,slot);
   foreach(var e in entries){
    // The row is recorded once for each entry whose family this slot uses.
    if(slot&&slot.skillFamily==e.family){ voiceRows.Add(r);
     // Texts in the row that load the generic slot token get the body's Voices title instead.
     try { foreach(var text in r.rowPanelTransform.GetComponentsInChildren<LanguageTextMeshController>(true)) if(text.token!=null&&text.token.StartsWith("LOADOUT_SKILL")) text.token=e.titleToken; } catch {}
    }
   }
   return r;
  }
  /// <summary>
  /// The original rebuild calls FromSkin and FromSkillSlot, which fill lastSkinRow and voiceRows.
  /// Afterwards, for a registered body, this ensures a voice row exists and moves it after the skin
  /// row, both in rows and in sibling order.
  /// </summary>
  private static void Rebuild(On.RoR2.UI.LoadoutPanelController.orig_Rebuild orig,LoadoutPanelController self){
   // Cleared before orig so rows captured for a previously shown body never get moved.
   lastSkinRow=null; voiceRows.Clear(); orig(self);
   try {
    BodyIndex bi=self.currentDisplayData.bodyIndex; var e=For(bi); if(e==null||e.slot<0)return;
    if(voiceRows.Count==0){ // Vanilla skill rows are hidden by hideInCharacterSelect
     // This call also passes through the FromSkillSlot hook, which adds the new row to voiceRows
     // for the lookup below.
     GenericSkill[] slots=BodyCatalog.GetBodyPrefabSkillSlots(bi); LoadoutPanelController.Row row=LoadoutPanelController.Row.FromSkillSlot(self,bi,e.slot,slots[e.slot]); self.rows.Add(row);
    }
    // If several voice rows were built, the last one is moved.
    var r=voiceRows.Count>0?voiceRows[voiceRows.Count-1]:null; if(r==null)return;
    if(lastSkinRow!=null&&self.rows.Contains(lastSkinRow)){ // Immediately below SKIN, not appended below the vanilla Skills row.
     self.rows.Remove(r); self.rows.Insert(self.rows.IndexOf(lastSkinRow)+1,r);
     int skinSide=lastSkinRow.rowPanelTransform.GetSiblingIndex(),rowSide=r.rowPanelTransform.GetSiblingIndex();
     // Moving a row that sits above the skin shifts the skin up by one. With the row at 2 and the
     // skin at 5, index 5 lands it just below the skin. With the row at 8, it goes to 6.
     r.rowPanelTransform.SetSiblingIndex(rowSide<skinSide?skinSide:skinSide+1);
    }
    Plugin.Instance.Log.LogInfo("ASUMA_VOICELOADOUT row placed sibling="+r.rowPanelTransform.GetSiblingIndex()+" skinSibling="+(lastSkinRow!=null?lastSkinRow.rowPanelTransform.GetSiblingIndex():-1)+" rows="+self.rows.Count);
   } catch(Exception ex){ Plugin.Instance.Log.LogError("VoiceLoadout row: "+ex); }
  }
 }
 /// <summary>Voice manifest read from VoiceVariants.json: sound banks and per-language event bindings.</summary>
 [DataContract] public sealed class VoiceBank { [DataMember] public string file; }
 /// <summary>
 /// ActorEvent copies role, event name and both durations; localPreviewEvent is not carried over.
 /// </summary>
 [DataContract] public sealed class VoiceBinding { [DataMember] public string role,eventName,localPreviewEvent; [DataMember] public float duration, speechDuration; public EventBinding ActorEvent() { return new EventBinding { role=role, eventName=eventName, duration=duration, speechDuration=speechDuration }; } }
 /// <summary>
 /// Field names double as the JSON keys, so JP, EN and new_flurry_roles must match the manifest
 /// exactly.
 /// </summary>
 [DataContract] public sealed class VoiceVariantContract { [DataMember] public VoiceBank[] banks; [DataMember] public VoiceBinding[] JP,EN,shared,new_flurry_roles; }
 /// <summary>Loads the voice manifest, shows the selected skin on the mannequin and resolves a body's voice language.</summary>
 public static class VoiceVariants {
  public const string JapaneseSkin = "AsumaDefaultJP", EnglishSkin = "AsumaDefaultEN";
  public static VoiceVariantContract Contract;
  public static void Load() {
   Contract=Media.Read<VoiceVariantContract>(Path.Combine(Media.Assets,"VoiceVariants.json"));
   // Missing arrays count as empty; the flurry roles are merged into shared so Shared finds them.
   Contract.shared=(Contract.shared??new VoiceBinding[0]).Concat(Contract.new_flurry_roles??new VoiceBinding[0]).ToArray();
   // A bank whose file name equals Media.Contract.bank, ignoring case, is skipped; every other
   // bank is read from the assets folder and added.
   foreach(VoiceBank manifestBank in Contract.banks) if(!string.Equals(manifestBank.file,Media.Contract.bank,StringComparison.OrdinalIgnoreCase)) SoundAPI.SoundBanks.Add(File.ReadAllBytes(Path.Combine(Media.Assets,manifestBank.file)));
   FieldInfo slotField=typeof(SurvivorMannequinSlotController).GetField("currentLoadout",BindingFlags.Instance|BindingFlags.NonPublic|BindingFlags.Public);
   // Runs after the original applies the loadout, so the mannequin instance already exists.
   On.RoR2.SurvivorMannequins.SurvivorMannequinSlotController.ApplyLoadoutToMannequinInstance+=(orig,slot)=>{
    orig(slot); var preview=slot.GetComponent<AsumaSelectionPreview>();
    // Any other survivor stops a running preview and skips the skin and voice work.
    if(slot.currentSurvivorDef!=Plugin.Survivor){ if(preview)preview.Clear(); return; }
    Loadout mannequinLoadout=(Loadout)slotField.GetValue(slot); BodyIndex body=BodyCatalog.FindBodyIndex("GarvedexAsumaBody");
    try { // Show the skin the engine selected.
     // Falls back to skin 0 when the slot has no loadout; every Visual under the slot, inactive
     // ones included, is told to show that index.
     int skin=mannequinLoadout!=null?(int)mannequinLoadout.bodyLoadoutManager.GetSkinIndex(body):0;
     foreach(Visual visual in slot.GetComponentsInChildren<Visual>(true)) visual.ShowSkin(skin);
    } catch(Exception ex){ Plugin.Instance.Log.LogError("ASUMA_SKIN mannequin: "+ex); }
    // Only the local player's mannequin plays the preview; remote slots stop theirs.
    if(!slot.networkUser||!slot.networkUser.isLocalPlayer){ if(preview)preview.Clear(); return; }
    if(!preview)preview=slot.gameObject.AddComponent<AsumaSelectionPreview>();
    // Select ignores a repeat of the current language, so reapplying an unchanged loadout does not
    // restart the line.
    preview.Select(VoiceLoadout.Get(mannequinLoadout,body)==VoiceLoadout.Lang.English?"EN":"JP");
   };
  }
  /// <summary>
  /// A null body returns null, which Resolve reports as "unresolved-skin".
  /// </summary>
  public static string Language(CharacterBody body){ return body?VoiceLoadout.Get(body)==VoiceLoadout.Lang.English?"EN":"JP":null; }
  public static EventBinding Resolve(CharacterBody body,string role){
   string language=Language(body); var set=language=="EN"?Contract.EN:language=="JP"?Contract.JP:null;
   // A missing language set or role is reported through Media.Missing, and null is returned.
   var found=set==null?null:set.FirstOrDefault(value=>value.role==role); if(found==null) Media.Missing("voice:"+(language??"unresolved-skin")+":"+role); return found?.ActorEvent();
  }
  /// <summary>
  /// Language-independent lookup; returns null when the role is absent.
  /// </summary>
  public static EventBinding Shared(string role){ return Contract.shared?.FirstOrDefault(value=>value.role==role)?.ActorEvent(); }
 }
 /// <summary>Local selection preview: plays the chosen language's selection line on the mannequin.</summary>
 public sealed class AsumaSelectionPreview : MonoBehaviour {
  /// <summary>
  /// playing is 0 when nothing is sounding; selected holds the language last previewed.
  /// </summary>
  private uint playing; private string selected;
  public void Select(string language){
   // Any language other than "EN" reads the JP set.
   if(language==selected)return; Clear(); selected=language; var source=language=="EN"?VoiceVariants.Contract.EN:VoiceVariants.Contract.JP; var voice=source==null?null:source.FirstOrDefault(value=>value.role=="SelectionVoice");
   if(voice==null||string.IsNullOrEmpty(voice.localPreviewEvent)){ Media.Missing("selection:"+language); return; }
   // Events are posted on this object, so it gets an AkGameObj first.
   if(!GetComponent<AkGameObj>()) gameObject.AddComponent<AkGameObj>();
   playing=AkSoundEngine.PostEvent(voice.localPreviewEvent,gameObject); Plugin.Instance.Log.LogInfo("ASUMA_SELECTION voices="+language+" event="+voice.localPreviewEvent+" playingId="+playing);
  }
  /// <summary>
  /// Stops the current line with an 80 ms transition; resetting selected lets the next Select play
  /// again.
  /// </summary>
  public void Clear(){ if(playing!=0)AkSoundEngine.StopPlayingID(playing,80); playing=0; selected=null; }
  /// <summary>
  /// Stops the preview whenever the mannequin is disabled.
  /// </summary>
  private void OnDisable(){Clear();}
 }
}
