/*
 * Chooses and plays voice clips for Asuma bodies through Wwise. Load builds named pools of clip
 * variants once, from the contract's role bindings and from a tab-separated table. Say and Post
 * then pick a variant different from the body's last pick and choose the language from the body's
 * voiceset. They also keep a per-body speaking record (priority, playing id, end time) that Busy
 * and later posts check. Install adds the sound bank and hooks damage notifications and body
 * spawns; hits by an Asuma body become pending checks that the Runner turns into tiered kill
 * lines, queuing a line for up to four seconds while the body is busy. AsumaMoments drives
 * stage-start, low-health and death lines for each body from its own Update.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace DordaLio {
  // Every in-game voice moment.
  //   * Pools: skill lines, kill by kind (boss / elite / ordinary), low HP,
  //     stage start, death. Each pool holds Japanese and/or English variants.
  //   * Never interrupts a higher-priority line: the body's speaking record is
  //     checked first and the new line is skipped.

  public static class AsumaLines {
    // Line priorities.
    public const int Grunt=0,Move=1,Big=2,Transform=3,Death=4;
    /// <summary>
    /// Guards Load so the pools are filled once; Has and Post call Load themselves, so the first
    /// lookup pays for loading.
    /// </summary>
    private static bool loaded;
    /// <summary>
    /// Posted counts lines that actually started playing; Skipped counts lines refused because a
    /// line that outranks them was still playing.
    /// </summary>
    public static int Posted = 0;
    public static int Skipped = 0;

    // Legacy ids -> contract roles.
    private static readonly Dictionary<string,List<Variant>> pools = new Dictionary<string,List<Variant>>();
    /// <summary>
    /// Each pair is a pool key and a contract role; Load looks the role up in both language lists,
    /// and Route maps the roles back to these keys.
    /// </summary>
    private static readonly string[][] legacy = {
      new[]{"Atk","PrimaryVoiceA"},
      new[]{"Flurry","FlurryVoice"},
      new[]{"Atk2","PrimaryVoiceB"},
      new[]{"Finisher","FinisherVoice"},
      new[]{"StraightLine","StraightLineVoice"},
      new[]{"Ash","AshVoice"},
      new[]{"Awaken","AwakeningVoice"},
      new[]{"Wave","WaveVoice"},
    };
    /// <summary>
    /// Route compares Random.value against this, so at 0.5 roughly half of the primary-role calls
    /// speak.
    /// </summary>
    public static float M1Chance = 0.5f; // each primary may be silent
    /// <summary>
    /// Set by Post only when it refused because a line was still playing; KillLine reads it right
    /// after Post to decide whether to queue.
    /// </summary>
    private static bool lastBusy;
    sealed class Variant { public string jp; public string en; public float lenJp; public float lenEn; }
    /// <summary>
    /// until is the Time.time at which the current line ends; it starts at -1 so a new record never
    /// blocks.
    /// </summary>
    sealed class Speaking { public int prio; public uint id; public string key; public float until = -1f; }
    private static readonly Dictionary<int,Speaking> speaking = new Dictionary<int,Speaking>();
    private static readonly Dictionary<string,float> last = new Dictionary<string,float>();
    private static readonly Dictionary<string,int> lastIndex = new Dictionary<string,int>();
    public static float ChatterGap = 12f;
    /// <summary>
    /// Time of each body's last optional line; Post refuses optional lines within ChatterGap, so
    /// chatter at 30 s blocks further optional lines until 42 s.
    /// </summary>
    private static readonly Dictionary<int,float> chatterAt = new Dictionary<int,float>();
    private static Runner runner;
    private static readonly List<Queued> queued = new List<Queued>();
    private static readonly List<Pending> pending = new List<Pending>();

    // Route a role to its pool. Primary roles may be skipped by M1Chance.
    public static bool Route(CharacterBody b, string role) {
      // A skipped primary still returns true, so the caller treats the role as handled.
      if (role=="PrimaryVoiceA"||role=="PrimaryVoiceB"||role=="FlurryVoice"||role=="FinisherVoice") {
        if (UnityEngine.Random.value>=M1Chance) { Info("ASUMA_LINE m1skip role="+role+" t="+Time.time.ToString("0.00")); return true; }
      }
      // Only WaveVoice passes a gap, so it repeats at most once per 2.5 seconds per body; unknown
      // roles fall through to false.
      switch (role) {
        case "PrimaryVoiceA": Say(b,"Atk",Grunt); return true;
        case "PrimaryVoiceB": Say(b,"Atk2",Grunt); return true;
        case "FlurryVoice": Say(b,"Flurry",Grunt); return true;
        case "FinisherVoice": Say(b,"Finisher",Move); return true;
        case "StraightLineVoice": Say(b,"StraightLine",Big); return true;
        case "AshVoice": Say(b,"Ash",Big); return true;
        case "AwakeningVoice": Say(b,"Awaken",Big); return true;
        case "WaveVoice": Say(b,"Wave",Move,2.5f); return true;
      }
      return false;
    }

    /// <summary>
    /// A missing binding yields length 0, which leaves the body marked free as soon as the line
    /// starts.
    /// </summary>
    private static float Len(VoiceBinding v) { return v == null ? 0 : (v.speechDuration>0 ? v.speechDuration : v.duration); }

    public static void Load() {
      if (loaded) return;
      loaded = true;
      try {
        foreach (var b in legacy) {
          VoiceBinding jp=null, en=null;
          // If a role appears more than once, the last matching binding wins.
          foreach (var v in VoiceVariants.Contract.JP) if (v.role==b[1]) jp=v;
          foreach (var v in VoiceVariants.Contract.EN) if (v.role==b[1]) en=v;
          // A role found in neither language adds nothing, so its pool may not exist and Has
          // reports false.
          if (jp==null && en==null) continue;
          Pool(b[0]).Add(new Variant{ jp= jp!=null? jp.eventName : null,
                                      en= en!=null? en.eventName : null,
                                      lenJp= Len(jp), lenEn= Len(en) });
        }
      } catch (Exception e) { Plugin.Instance.Log.LogError("ASUMA_LINES legacy: "+e.Message); }
      try {
        string table = Path.Combine(Media.Assets,"Audio","AsumaLines07.tsv");
        Dictionary<string,Variant> seen = new Dictionary<string,Variant>();
        // A missing file or an unparsable length throws and ends the table read, but variants
        // added before that row are kept.
        foreach (string ln in File.ReadAllLines(table)) {
          string[] f = ln.Split('\t');
          if (f.Length<2 || !f[0].StartsWith("Play_ASUL_")) continue;
          string evt = f[0];
          bool en = evt.StartsWith("Play_ASUL_VE_");
          string rest = evt.Substring(en?13:12);
          // Splitting at the last underscore gives the pool key and the variant number, so a
          // remainder of Stage_3 yields key Stage and number 3.
          int cut = rest.LastIndexOf('_');
          if (cut<0) continue;
          string key = rest.Substring(0,cut), n = rest.Substring(cut+1);
          float len = float.Parse(f[1], CultureInfo.InvariantCulture);
          Variant v;
          // Rows with the same key and number merge into one Variant, one per language; the pool
          // gets it on first sight, so pool order follows the table.
          if (!seen.TryGetValue(key+"#"+n, out v)) { v = new Variant(); seen[key+"#"+n]=v; Pool(key).Add(v); }
          if (en) { v.en = evt; v.lenEn = len; } else { v.jp = evt; v.lenJp = len; }
        }
      } catch (Exception e) { Plugin.Instance.Log.LogError("ASUMA_LINES table: "+e.Message); }
      // Counts every variant across all pools, whichever source added it.
      int total=0; foreach (var kv in pools) total += kv.Value.Count;
      Plugin.Instance.Log.LogInfo("ASUMA_LINES loaded pools="+pools.Count+" variants="+total);
    }
    private static List<Variant> Pool(string key) {
      List<Variant> p; if (!pools.TryGetValue(key,out p)) pools[key]=p=new List<Variant>(); return p;
    }
    /// <summary>
    /// An existing but empty pool also counts as absent.
    /// </summary>
    public static bool Has(string key) { Load(); List<Variant> p; return pools.TryGetValue(key,out p) && p.Count>0; }

    /// <summary>
    /// Used only in Post's log line.
    /// </summary>
    static bool Local(CharacterBody b) { return b && b.isPlayerControlled && Util.HasEffectiveAuthority(b.gameObject); }

    private static void Info(string s) { Plugin.Instance.Log.LogInfo(s); }

    // Post a moment line at prio and say it. chance<1 may stay silent and counts as chatter.
    public static uint Say(CharacterBody b, string key, int prio=Move, float gap=0f, float chance=1f, GameObject emitter=null) {
      // The chance roll happens before any other check, and any line rolled with chance below 1 is
      // posted as optional, so ChatterGap then applies to it.
      if (chance<1f && UnityEngine.Random.value>chance) return 0;
      return Post(b, key, prio, gap, chance<1f, emitter);
    }

    private static uint Post(CharacterBody b, string key, int prio, float gap, bool optional, GameObject emitter) {
      // Reset first so lastBusy only ever describes this call.
      lastBusy=false;
      if (!b || !NetworkClient.active) return 0;
      Load();
      // An unknown key returns 0 with lastBusy false, so KillLine will not queue it.
      if (!Has(key)) return 0;
      int id=b.GetInstanceID();
      string orderKey = key+id;
      float now=Time.time, t;
      // Example: a line with gap 2.5 last posted at 10.0 and asked again at 11.0 gives 1.0 < 2.5
      // and returns 0; these refusals leave lastBusy false.
      if (gap>0 && last.TryGetValue(orderKey,out t) && now-t<gap) return 0;
      if (optional && chatterAt.TryGetValue(id,out t) && now-t<ChatterGap) return 0;
      // A body's record is created on its first post and is compared only while now is before its
      // until.
      Speaking s; if (!speaking.TryGetValue(id,out s)) speaking[id]=s=new Speaking();
      // Never cut a higher-priority line; equal priorities below Big don't cut each other.
      if (Busy(b, prio)) {
        // Example: a prio 1 line plays until 5.0; at 4.0 a prio 2 line cuts it, another prio 1
        // line is skipped, and two prio 2 lines may replace each other.
        Skipped++; lastBusy=true;
        Info("ASUMA_LINE skip "+key+" busy="+s.key+" prio="+s.prio+" t="+now.ToString("0.00")); return 0;
      }
      List<Variant> pool = pools[key];
      int lastPick;
      // Keyed per pool and per body, so each body avoids its own last variant.
      if (!lastIndex.TryGetValue(key+id, out lastPick)) lastPick=-1;
      // Never repeat the previous variant when the pool has more than one.
      int pick = (pool.Count==1 || lastPick<0) ? UnityEngine.Random.Range(0,pool.Count)
                                               : UnityEngine.Random.Range(0,pool.Count-1);
      // Example: three variants, last pick 1; Range(0,2) gives 0 or 1, and 1 shifts to 2, so the
      // result is 0 or 2 and never 1.
      if (pool.Count>1 && lastPick>=0 && pick>=lastPick) pick++;
      Variant v = pool[pick];
      // The body's voiceset picks the language; a variant lacking it falls back to the other.
      bool english = VoiceLoadout.Get(b)==VoiceLoadout.Lang.English;
      string eventName = english ? v.en : v.jp; float len = english ? v.lenEn : v.lenJp;
      if (eventName==null) { eventName = english ? v.jp : v.en; len = english ? v.lenJp : v.lenEn; }  // a one-language pressing still says its moments
      // Emit from the given emitter or the body itself, making sure it has an AkGameObj.
      GameObject speaker = emitter ? emitter : b.gameObject;
      // Wwise needs an AkGameObj on the object an event is posted to.
      if (!speaker.GetComponent<AkGameObj>()) speaker.AddComponent<AkGameObj>();
      uint playingId = AkSoundEngine.PostEvent(eventName, speaker);
      // Returns before any state changes, so a failed post neither blocks the body nor counts as
      // posted.
      if (playingId==0) { Info("ASUMA_LINE not in a loaded bank: "+eventName); return 0; }
      // Reached only when the new line passed the priority check, so a line still playing is
      // stopped with an 80 ms fade.
      if (now<s.until && s.id!=0) AkSoundEngine.StopPlayingID(s.id, 80);  // drop the lower line
      // The new line's length sets how long it blocks lower or equal lines below Big.
      s.until = now + len; s.prio = prio; s.id=playingId; s.key=key;
      last[orderKey]=now; lastIndex[key+id]=pick; if (optional) chatterAt[id]=now; Posted++;
      Info("ASUMA_LINE post key="+key+" v="+pick+"/"+pool.Count+" ev="+eventName+" prio="+prio+" len="+len.ToString("0.00")+" body="+id+" local="+Local(b)+" t="+now.ToString("0.00"));
      return playingId;
    }

    /// <summary>
    /// The refusal rule Post applies, so callers can ask whether a line at prio would be skipped
    /// right now.
    /// </summary>
    public static bool Busy(CharacterBody b, int prio) {
      Speaking s; return b && speaking.TryGetValue(b.GetInstanceID(), out s) && Time.time < s.until
          && (prio<s.prio || (prio==s.prio && prio<Big));
    }

    // --- kill lines ---
    // Mid-line kills queue and say their line when the body is free;
    // the gaps are what keep it talkative without being a recital.
    public static bool IsAsuma(CharacterBody b) { return b && b.GetComponent<Awakening>(); }

    /// <summary>
    /// A hit waiting up to half a second to see whether its victim dies.
    /// </summary>
    sealed class Pending { public CharacterBody me; public HealthComponent hc; public float until; }
    /// <summary>
    /// Victims already credited with a kill, with the time of death, so later hits on them start no
    /// new check.
    /// </summary>
    private static readonly Dictionary<HealthComponent,float> counted=new Dictionary<HealthComponent,float>();

    sealed class Queued { public CharacterBody me; public string key; public int prio; public float gap; public bool optional; public float until; }
    private static void KillLine(CharacterBody me,string key,int prio,float gap,float chance,bool chatter) {
      if (chance<1f && UnityEngine.Random.value>chance) return;
      // Skip if a higher-priority line is already queued for this body.
      if (queued.Exists(q=>q.me==me && q.prio>prio)) return;
      // Queues only when Post refused because of a playing line; refusals from gaps, chatter gap,
      // a missing pool or a failed event are simply dropped.
      if (Post(me,key,prio,gap,chatter,null)==0 && lastBusy) {
        Speaking s;
        // Don't queue a kill line behind another kill line.
        if (speaking.TryGetValue(me.GetInstanceID(), out s) && s.key!=null && s.key.StartsWith("Kill")) return;
        // At most one queued line per body, and it expires after four seconds.
        queued.RemoveAll(q=>q.me==me); queued.Add(new Queued{me=me,key=key,prio=prio,gap=gap,optional=chatter,until=Time.time+4f});
        Info("ASUMA_LINE queue "+key+" t="+Time.time.ToString("0.00"));
      }
    }

    // --- registration ---
    public static void Install() {
      // Load the line bank eagerly, so every body can post.
      string bank = Path.Combine(Media.Assets,"Audio","AsumaLines07.bnk");
      if (File.Exists(bank)) R2API.SoundAPI.SoundBanks.Add(File.ReadAllBytes(bank));
      else Media.Missing("AsumaLines07.bnk");
      // Kill confirmations: Asuma's hit is noted, and if the victim dies shortly after, the line is said.
      GlobalEventManager.onClientDamageNotified += OnDamageNotified;
      // Moment lines attach to every Asuma body on spawn.
      CharacterBody.onBodyStartGlobal += delegate(CharacterBody b) {
        if (!IsAsuma(b)) return;
        // Adds at most one AsumaMoments per body.
        if (!b.GetComponent<AsumaMoments>()) b.gameObject.AddComponent<AsumaMoments>();
      };
    }

    private static void OnDamageNotified(DamageDealtMessage m) {
      if (m==null || !m.attacker || !m.victim) return;
      CharacterBody me = m.attacker.GetComponent<CharacterBody>();
      if (!IsAsuma(me)) return;
      HealthComponent hc = m.victim.GetComponent<HealthComponent>();
      // Victims without a body are ignored, and already counted victims give no second line.
      if (!hc || !hc.body || counted.ContainsKey(hc)) return;
      foreach (var q in pending) if (q.hc==hc) return;  // several hitboxes, one line
      // The runner watches this entry and credits the kill if health ends within the window.
      pending.Add(new Pending{ me=me, hc=hc, until=Time.time+0.5f });  // the kill may land shortly after
      // Created on the first hit, kept across scene loads, and drives both the pending and queued
      // lists.
      if (!runner) {
        var go = new GameObject("AsumaLines"); UnityEngine.Object.DontDestroyOnLoad(go);
        runner = go.AddComponent<Runner>();  // kill check + queued lines
      }
    }

    sealed class Runner : MonoBehaviour {
      void Update() {
        // Walks backward so RemoveAt leaves the unvisited indices valid.
        for (int i=pending.Count-1;i>=0;i--) {
          Pending q=pending[i];
          if (!q.hc || !q.me) { pending.RemoveAt(i); continue; }
          if (!q.hc.alive) {
            pending.RemoveAt(i); counted[q.hc]=Time.time;
            // Once over 64 entries, drops destroyed components and those counted more than 10
            // seconds ago.
            if (counted.Count>64) {
              var drop=new List<HealthComponent>();
              foreach (var kv in counted) if (!kv.Key || Time.time-kv.Value>10f) drop.Add(kv.Key);
              foreach (var k in drop) counted.Remove(k);
            }
            CharacterBody vb = q.hc.body;
            // Boss kills always try a prio 2 line with a 10 s gap; elite kills speak half the time
            // at prio 1; other kills speak 7% of the time as chatter.
            Info("ASUMA_LINE kill victim="+(vb?vb.name:"?")+" elite="+(vb&&vb.isElite)+" boss="+(vb&&(vb.isBoss||vb.isChampion))+" t="+Time.time.ToString("0.00"));
            // Tiers: boss kill line > elite kill pool > grunt.
            if (vb && (vb.isBoss||vb.isChampion)) KillLine(q.me, "KillBoss", Big, 10f, 1f, false);
            else if (vb && vb.isElite) KillLine(q.me, Has("KillElite")?"KillElite":"Kill", Move, 20f, 0.5f, false);
            // Post() drops grunt kills under the chatter gap.
            else KillLine(q.me, "Kill", Grunt, 20f, 0.07f, true);
          }
          else if (Time.time>q.until) pending.RemoveAt(i);
        }
        // A queued line is posted once the body is free and removed whether or not Post succeeds.
        for (int i=queued.Count-1;i>=0;i--) {
          Queued q=queued[i];
          if (!q.me || Time.time>q.until) { queued.RemoveAt(i); continue; }
          if (!Busy(q.me,q.prio)) { Post(q.me,q.key,q.prio,q.gap,q.optional,null); queued.RemoveAt(i); }
        }
      }
    }
  }

  // One companion per Asuma body. Fight-start, low-HP and death lines; the kill line
  // lives in AsumaLines (damage-notify accuracy).
  public sealed class AsumaMoments : MonoBehaviour {
    CharacterBody body;
    float born;
    bool lowArmed=true, stageSaid, deathSaid;
    /// <summary>
    /// lowAt is when the last low-health line played; lowSeen is when the current low-health wait
    /// began, or -1 when none is waiting.
    /// </summary>
    float lowAt=-999f, lowSeen=-1f;
    void Awake() { body=GetComponent<CharacterBody>(); born=Time.time; }
    void Update() {
      if (!body || !body.healthComponent || !NetworkClient.active) return;
      if (!body.healthComponent.alive) {
        // Said only once, and only for player-controlled bodies.
        if (!deathSaid && body.isPlayerControlled) {
          deathSaid=true;
          // The line comes from a separate object at the body's core position, which is destroyed
          // after six seconds.
          var go=new GameObject("Asuma death voice"); go.transform.position=body.corePosition; go.AddComponent<AkGameObj>();
          AsumaLines.Say(body,"Death",AsumaLines.Death, 0,1, go); UnityEngine.Object.Destroy(go,6f);
        }
        return;
      }
      // Only player-controlled bodies get the stage and low-health lines.
      if (!body.isPlayerControlled) return;
      // Fight start: one beat in, and only if nothing else is already saying something.
      if (!stageSaid && Time.time-born>1.6f) {
        // After 1.6 s it waits for a line at priority 1 or higher to finish, but from 4.6 s it
        // tries anyway; stageSaid is set first, so a refusal is never retried.
        if (!AsumaLines.Busy(body,AsumaLines.Move) || Time.time-born>4.6f) { stageSaid=true; AsumaLines.Say(body,"Stage"); }
      }
      float hp=body.healthComponent.combinedHealthFraction;
      // Example: health drops to 0.25 at 100 s while a prio 2 line plays; lowSeen becomes 100 and
      // the line waits until the body is free or 103 s passes, then LowHp plays.
      if (lowArmed && (hp<0.3f || lowSeen>=0f)) {
        // Low-health lines are at least 45 seconds apart.
        if (Time.time-lowAt>45f) {
          if (lowSeen<0) lowSeen=Time.time;
          if (AsumaLines.Busy(body,AsumaLines.Move) && Time.time-lowSeen<=3f) return;  // hold for a beat
          lowArmed=false; lowAt=Time.time; lowSeen=-1f;
          AsumaLines.Say(body,"LowHp");
          return;
        }
      }
      // Rearms only above half health, so hovering around 0.3 cannot repeat the line.
      if (hp>0.5f) { lowArmed=true; lowSeen=-1f; }
    }
  }
}
