// Stand-in for the game's RoR2 assembly (no registry serves it): Language, RoR2Application, Console and its ConVars.
using System;
using System.Collections.Generic;
using R2API;
using UnityEngine;

namespace RoR2
{
    public partial class Language
    {
        // The few strings of the game's own language file that the stand-in's lobby and bodies show.
        static readonly Dictionary<string, string> gameStrings = new Dictionary<string, string>
        {
            { "LOADOUT_SKIN", "Skin" }, { "LOADOUT_SKILL_PRIMARY", "Primary" }, { "LOADOUT_SKILL_SECONDARY", "Secondary" },
            { "LOADOUT_SKILL_UTILITY", "Utility" }, { "LOADOUT_SKILL_SPECIAL", "Special" }, { "LOADOUT_SKILL_MISC", "Misc" },
            { "DEFAULT_SKIN", "Default" }, { "COMMANDO_BODY_NAME", "Commando" }, { "MERC_BODY_NAME", "Mercenary" },
            { "LEMURIAN_BODY_NAME", "Lemurian" }, { "BEETLE_BODY_NAME", "Beetle" }, { "VAGRANT_BODY_NAME", "Wandering Vagrant" },
            { "VULTUREEGG_BODY_NAME", "Alloy Vulture Egg" },
        };

        public static string GetString(string token)
        {
            if (token == null) return null;
            if (LanguageAPI.Tokens.TryGetValue(token, out string s)) return s;
            // Only tokens added through LanguageAPI and the short table above resolve; any other
            // token comes back unchanged.
            return gameStrings.TryGetValue(token, out s) ? s : token;
        }
    }

    public partial class RoR2Application : MonoBehaviour
    {
        public static event Action onLoad;

        // The end of the game's start-up: raised once content is loaded.
        public static void StandInRaiseOnLoad() { onLoad?.Invoke(); }
    }

    public partial class Console
    {
        static Console console;
        public static Console instance => console ??= new Console();

        public void SubmitCmd(NetworkUser sender, string cmd, bool recordSubmit = false)
        {
            // sender and recordSubmit are ignored. The only commands known are host, disconnect
            // and registered convars, unlike the game, which also runs its console commands.
            string[] args = cmd.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (args.Length == 0) return;
            if (args[0] == "host") { StandIn.Game.Host(); return; }
            if (args[0] == "disconnect") { StandIn.Game.Disconnect(); return; }
            if (ConVar.BaseConVar.all.TryGetValue(args[0], out ConVar.BaseConVar cv))
            {
                if (args.Length > 1) cv.SetString(string.Join(" ", args, 1, args.Length - 1));
                else Debug.Log(cv.name + " = " + cv.GetString());
                return;
            }
            Debug.Log("Command \"" + args[0] + "\" not found.");
        }
    }
}

namespace RoR2.ConVar
{
    public abstract partial class BaseConVar
    {
        public static readonly Dictionary<string, BaseConVar> all = new Dictionary<string, BaseConVar>();
        public readonly string name, helpText;
        protected BaseConVar(string name, string helpText) { this.name = name; this.helpText = helpText; all[name] = this; }
        public abstract void SetString(string newValue);
        public abstract string GetString();
    }

    public partial class StringConVar : BaseConVar
    {
        public string value { get; protected set; }
        public StringConVar(string name, string helpText, string defaultValue) : base(name, helpText) { value = defaultValue; }
        public override void SetString(string newValue) { value = newValue; }
        public override string GetString() => value;
    }
}
