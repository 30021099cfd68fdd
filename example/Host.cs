// The host's part of the game for the example and the tests: loads the plugin as BepInEx would,
// runs content loading, raises RoR2Application.onLoad, then plays the commands in a stand-in run
// with the survivor as the local player. The commands stand for the keyboard, the lobby and the HUD.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Bootstrap;
using DordaLio;
using RoR2;
using RoR2.ContentManagement;
using RoR2.UI;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Example
{
    /// <summary>
    /// Drives the plugin through a scripted session. Start loads the plugin, loads content and
    /// raises onLoad, and it does this once. Run reads a flat argument array as commands followed
    /// by their operands, and helpers turn each command into input flags, spawned objects or
    /// loadout choices. Player, Enemies, aim, profiles and the input persist across Run calls until
    /// Reset clears them. Commands that need a body call EnsureRun first. Status prints a report
    /// and moves heard forward, so each report lists only the sounds posted since the last one.
    /// </summary>
    public static class Host
    {
        /// <summary>
        /// Every printed line goes through Out, so assigning another writer redirects all output.
        /// </summary>
        public static TextWriter Out = System.Console.Out;
        public static CharacterBody Player;
        public static readonly List<CharacterBody> Enemies = new List<CharacterBody>();
        /// <summary>
        /// Every button, move and aim write goes to this one shared input object.
        /// </summary>
        static PlayerCharacterMasterController.StandInInput Input => PlayerCharacterMasterController.input;
        /// <summary>
        /// Starts as forward and changes only through turn, which rotates it about the vertical
        /// axis; move, enemy and wall all measure from it.
        /// </summary>
        static Vector3 aim = Vector3.forward;
        /// <summary>
        /// Counts the posted sounds that Status has already printed; Reset leaves it unchanged.
        /// </summary>
        static int heard;
        /// <summary>
        /// Keyed by the signin name, so repeating a name reuses its profile instead of creating a
        /// second one.
        /// </summary>
        static readonly Dictionary<string, UserProfile> profiles = new Dictionary<string, UserProfile>();
        static bool started;
        static readonly CultureInfo IC = CultureInfo.InvariantCulture;

        // The game's start-up: the plugin's Awake, content loading, then onLoad.
        public static void Start()
        {
            // Run and RunQA both call Start, and this guard keeps the plugin from being loaded
            // twice.
            if (started) return;
            started = true;
            Chainloader.Load(typeof(Plugin));
            ContentManager.StandInLoad();
            foreach (var pack in ContentManager.allLoadedContentPacks.Where(p => p.identifier == Plugin.Id))
            {
                Out.WriteLine("survivor: " + string.Join(", ", pack.survivorDefs.Select(s => s.cachedName)));
                Out.WriteLine("body: " + string.Join(", ", pack.bodyPrefabs.Select(o => o.name)));
                Out.WriteLine("display: " + (Plugin.Display ? Plugin.Display.name : "-"));
                Out.WriteLine("master: " + string.Join(", ", pack.masterPrefabs.Select(o => o.name)));
                Out.WriteLine("skills: " + string.Join(", ", pack.skillDefs.Select(s => s.skillName)));
                Out.WriteLine("families: " + string.Join(", ", pack.skillFamilies.Select(f => f.name)));
                Out.WriteLine("buffs: " + string.Join(", ", pack.buffDefs.Select(b => b.name)));
                Out.WriteLine("states: " + string.Join(", ", pack.entityStateTypes.Select(t => t.Name)));
                Out.WriteLine("network sounds: " + string.Join(", ", pack.networkSoundEventDefs.Select(n => n.eventName)));
                Out.WriteLine("networked prefabs: " + string.Join(", ", pack.networkedObjectPrefabs.Select(o => o.name)));
            }
            // Raised only after content loading, so onLoad handlers can find the registered
            // content.
            RoR2Application.StandInRaiseOnLoad();
        }

        // Steps frames until the QA harness quits (or the time limit passes).
        public static bool RunQA(float maxSeconds)
        {
            Start();
            return StandIn.Loop.RunUntil(() => StandIn.Loop.QuitRequested, maxSeconds);
        }

        // Ends the session (run, users' masters, network) so the next command starts a fresh run.
        public static void Reset()
        {
            StandIn.Game.Disconnect();
            // Clearing the buttons here also releases any button left held by a hold with zero
            // seconds.
            Player = null; Enemies.Clear(); profiles.Clear(); aim = Vector3.forward;
            Input.moveVector = Vector3.zero; Input.aimDirection = aim;
            Input.primary = Input.secondary = Input.utility = Input.special = Input.jump = Input.sprint = false;
        }

        static void EnsureRun()
        {
            // Unity's bool conversion treats a destroyed body as absent, so a destroyed Player no
            // longer blocks this check. An existing run still does.
            if (Player || RoR2.Run.instance) return;
            Player = StandIn.Game.StartRun("GarvedexAsumaBody");
            // Steps a tenth of a second so the new body exists before the command acts on it.
            StandIn.Loop.Run(0.1f);
        }

        public static void Run(params string[] args)
        {
            Start();
            for (int i = 0; i < args.Length; i++)
            {
                string c = args[i];
                // Reads the k-th argument after the command with the invariant culture, so "0.5"
                // parses the same in any locale. The closure sees the current i, so each case
                // calls it before advancing i. A missing operand throws.
                float F(int k) => float.Parse(args[i + k], IC);
                switch (c)
                {
                    case "signin": // a name already signed in this run signs its own profile in again
                        // Running "signin A signin A" creates one profile and adds it twice.
                        i++; if (!profiles.TryGetValue(args[i], out var profile)) profiles[args[i]] = profile = UserProfile.CreateProfile(args[i]);
                        LocalUserManager.AddMainUser(profile); break;
                    case "lobby": Lobby(); break;
                    case "choose": Choose(args[i + 1], args[i + 2]); i += 2; break;
                    // Down for 0.05 seconds and then up; ++i consumes the button name.
                    case "press": EnsureRun(); Button(args[++i], true); StandIn.Loop.Run(0.05f); Button(args[i], false); break;
                    case "hold": EnsureRun(); Button(args[i + 1], true); StandIn.Loop.Run(F(2)); if (F(2) > 0) Button(args[i + 1], false); i += 2; break; // S = 0: stays down until a later press or hold of B
                    case "move":
                        EnsureRun();
                        // Cross(up, aim) is the direction to the right of aim. With aim (0,0,1),
                        // "move 1 2 0.5" gives (1,0,2), applied for half a second and then zeroed.
                        Input.moveVector = Vector3.Cross(Vector3.up, aim) * F(1) + aim * F(2);
                        StandIn.Loop.Run(F(3)); Input.moveVector = Vector3.zero; i += 3; break;
                    // With Euler(0,90,0), the forward aim (0,0,1) becomes (1,0,0); positive
                    // degrees turn clockwise seen from above.
                    case "turn": EnsureRun(); aim = Quaternion.Euler(0, F(1), 0) * aim; Input.aimDirection = aim; i++; break;
                    case "wait": EnsureRun(); StandIn.Loop.Run(F(1)); i++; break;
                    // The monster is rotated to face -aim, back toward the player.
                    case "enemy": EnsureRun(); Enemies.Add(StandIn.Game.SpawnMonster(Front(F(1)), Quaternion.LookRotation(-aim))); i++; break;
                    case "wall": EnsureRun(); Wall(F(1)); i++; break;
                    case "kill": EnsureRun(); Player.healthComponent.Suicide(); break;
                    case "status": EnsureRun(); Status(); break;
                    default: Out.WriteLine("unknown command " + c); break;
                }
            }
        }

        /// <summary>
        /// Drops the body's height, so the point lies on the y=0 plane d metres along aim.
        /// </summary>
        static Vector3 Front(float d) => new Vector3(Player.footPosition.x, 0, Player.footPosition.z) + aim * d;

        static void Button(string name, bool down)
        {
            switch (name)
            {
                case "primary": Input.primary = down; break;
                case "secondary": Input.secondary = down; break;
                case "utility": Input.utility = down; break;
                case "special": Input.special = down; break;
                case "jump": Input.jump = down; break;
                case "sprint": Input.sprint = down; break;
                default: Out.WriteLine("unknown button " + name); break;
            }
        }

        // A wall across the aim, D metres ahead: 12 m wide, 20 m high, 1 m thick, on the world layer.
        static void Wall(float d)
        {
            var wall = new GameObject("Wall");
            wall.layer = LayerIndex.world.intVal;
            // The centre sits at d+0.5 and 10 m up, so the near face is d ahead and the base is at
            // y=0.
            wall.transform.position = Front(d + .5f) + Vector3.up * 10f;
            wall.transform.rotation = Quaternion.LookRotation(aim);
            wall.AddComponent<BoxCollider>().size = new Vector3(12f, 20f, 1f);
        }

        static LoadoutPanelController Panel()
        {
            // Signs in a default user, hosts if no server is running, and selects the survivor, so
            // a loadout panel can appear after one step. FindObjectOfType returns null if none
            // does.
            if (!LocalUserManager.isAnyUserSignedIn) LocalUserManager.AddMainUser(UserProfile.CreateProfile("Player"));
            if (!UnityEngine.Networking.NetworkServer.active) StandIn.Game.Host();
            LocalUserManager.GetFirstLocalUser().currentNetworkUser.SetBodyPreference(BodyCatalog.FindBodyIndex("GarvedexAsumaBody"));
            StandIn.Loop.Step();
            return Object.FindObjectOfType<LoadoutPanelController>();
        }

        static void Lobby()
        {
            foreach (var row in Panel().rows)
                Out.WriteLine("row " + Language.GetString(row.titleToken) + ": " + string.Join(", ", row.choiceTokens.Select(Language.GetString)));
        }

        static void Choose(string title, string choice)
        {
            foreach (var row in Panel().rows)
                if (Language.GetString(row.titleToken) == title)
                {
                    // Compares the displayed strings, so choices are named as shown in the lobby,
                    // not by their tokens.
                    int k = row.choiceTokens.FindIndex(t => Language.GetString(t) == choice);
                    if (k < 0) { Out.WriteLine("no choice " + choice + " in " + title); return; }
                    row.Choose(k);
                    // One step lets the choice take effect before it is reported.
                    StandIn.Loop.Step();
                    Out.WriteLine("chose " + title + " " + choice);
                    return;
                }
            Out.WriteLine("no row " + title);
        }

        /// <summary>
        /// Lists each catalog buff the body has, with its stack count, for example "nameX3".
        /// </summary>
        static string Buffs(CharacterBody b) => string.Join(" ", BuffCatalog.buffDefs.Where(d => b.HasBuff(d)).Select(d => d.name + "x" + b.GetBuffCount(d)));

        public static void Status()
        {
            var b = Player;
            var s = new StringBuilder();
            s.AppendLine("t=" + Time.time.ToString("F2", IC));
            if (b)
            {
                var m = b.characterMotor;
                s.AppendLine("player pos=" + b.footPosition + " grounded=" + m.isGrounded + " jumps=" + m.jumpCount
                    + " health=" + b.healthComponent.health.ToString("F0", IC) + "/" + b.healthComponent.fullHealth.ToString("F0", IC)
                    + " alive=" + b.healthComponent.alive + " speed=" + b.moveSpeed.ToString("F2", IC) + " buffs=" + Buffs(b));
                foreach (var slot in new[] { "primary", "secondary", "utility", "special" })
                {
                    // Reads the public field named after the slot, so the four strings must match
                    // the locator's field names.
                    var g = b.skillLocator.GetType().GetField(slot).GetValue(b.skillLocator) as GenericSkill;
                    s.AppendLine("  " + slot + " " + g.skillDef.skillName + " stock=" + g.stock + "/" + g.maxStock
                        + " cooldown=" + (g.stock < g.maxStock ? (g.finalRechargeInterval - g.rechargeStopwatch).ToString("F2", IC) : "0"));
                }
                // First throws if the body has no state machine named "Weapon".
                var weapon = b.GetComponents<EntityStateMachine>().First(e => e.customName == "Weapon");
                var awake = b.GetComponent<Awakening>();
                var wall = b.GetComponent<WallRun>();
                var visual = b.GetComponentInChildren<Visual>();
                s.AppendLine("  weapon=" + (weapon.state == null ? "-" : weapon.state.GetType().Name)
                    + " awakening=" + (awake && awake.IsActive ? awake.Remaining.ToString("F1", IC) : "-")
                    + " wallrun=" + (wall && wall.Running) + " mounts=" + (wall ? wall.Attached : 0)
                    + " clip=" + (visual ? visual.Current : "-") + " skin=" + (visual ? visual.ShownSkin : -1));
                foreach (var icon in Object.FindObjectsOfType<BuffIcon>())
                    s.AppendLine("  hud " + (icon.buffDef ? icon.buffDef.name : "-") + " " + string.Join(" ", icon.GetComponentsInChildren<TMPro.TextMeshProUGUI>().Select(t => t.text)));
            }
            foreach (var e in Enemies)
                s.AppendLine("enemy " + (e ? "dist=" + Vector3.Distance(e.footPosition, b ? b.footPosition : Vector3.zero).ToString("F1", IC)
                    + " health=" + e.healthComponent.health.ToString("F0", IC) + "/" + e.healthComponent.fullHealth.ToString("F0", IC)
                    + " buffs=" + Buffs(e) + " dots=" + Dots(e) : "gone"));
            // Keeps root objects that hold a component from the plugin's assembly, excluding the
            // prefab holder, the chainloader object, bodies and HUDs. Equal names are grouped, so
            // two such objects print as "name x2".
            var spawned = StandIn.Loop.AllObjects.Where(o => !o.transform.parent && o != StandIn.Prefabs.Holder && o != Chainloader.ManagerObject && o.GetComponentsInChildren<Component>(true).Any(c => c && c.GetType().Assembly == typeof(Plugin).Assembly)
                && !o.GetComponent<CharacterBody>() && !o.GetComponent<RoR2.UI.HUD>()).Select(o => o.name).GroupBy(n => n);
            s.AppendLine("objects: " + string.Join(", ", spawned.Select(g => g.Count() > 1 ? g.Key + " x" + g.Count() : g.Key)));
            s.AppendLine("sounds: " + string.Join(", ", AkSoundEngine.Posted.Skip(heard).Select(p => p.eventName)));
            // Moves the mark to the current total so the next report starts after these sounds.
            heard = AkSoundEngine.Posted.Count;
            Out.Write(s.ToString());
        }

        static string Dots(CharacterBody e)
        {
            var dot = DotController.FindDotController(e.gameObject);
            // Prints each stack as dotIndex:timer; a body with no controller gives an empty
            // string.
            return dot ? string.Join(" ", dot.dotStackList.Select(d => d.dotIndex + ":" + d.timer.ToString("F1", IC))) : "";
        }
    }
}
