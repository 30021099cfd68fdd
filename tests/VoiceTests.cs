/*
 * Audio checks work off the AkSoundEngine lists of posted and stopped events. Each test notes how
 * long a list is before it acts, and then reads only the entries added after that.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using DordaLio;
using Example;
using RoR2;
using Xunit;

namespace Tests
{
    // Sounds, the Voices row and language, voice lines, the profile migration. Each test signs in its own profile;
    // afterwards a fresh one is signed in, so later tests start with the default (Japanese) voices.
    public class VoiceTests : IDisposable
    {
        /// <summary>
        /// xUnit disposes the class instance after each test, so a new profile is signed in every
        /// time.
        /// </summary>
        public void Dispose() => LocalUserManager.AddMainUser(UserProfile.CreateProfile("Player"));

        /// <summary>
        /// Loads the plugin before counting, so events posted during loading fall before the mark.
        /// </summary>
        static int Mark() { World.Load(); return AkSoundEngine.Posted.Count; }
        /// <summary>
        /// Event names posted since the mark, in posting order.
        /// </summary>
        static string[] Heard(int from) => AkSoundEngine.Posted.Skip(from).Select(p => p.eventName).ToArray();
        static string Play(string commands) => World.Play(commands.Split(' '));
        static void Run(string commands) => Host.Run(commands.Split(' '));
        static BodyIndex Asuma => BodyCatalog.FindBodyIndex("GarvedexAsumaBody");

        [Fact]
        public void SkillsPostTheirRolesEventsOnTheBody()
        {
            int from = Mark();
            Play("signin Ann press special wait 0.5 enemy 2 hold primary 1");
            // Role events must be posted on the player's object; BladeContact is looked for among
            // all events.
            var onBody = AkSoundEngine.Posted.Skip(from).Where(p => p.objectName == Host.Player.name).Select(p => p.eventName).ToArray();
            Assert.Contains("Play_Asuma_Awakening", onBody);
            Assert.Contains("Play_Asuma_JP_AwakeningVoice", onBody);
            Assert.Contains("Play_Asuma_BladeSwing", onBody);
            Assert.Contains("Play_Asuma_BladeContact", Heard(from));
        }

        [Fact]
        public void VoicesRowFollowsSkinAndItsChoiceSetsTheLanguage()
        {
            int from = Mark();
            string output = Play("signin Ann lobby choose Voices English press special wait 2");
            // The first three lines beginning with "row " are the lobby's loadout rows, in order.
            var rows = output.Split('\n').Where(l => l.StartsWith("row ")).Take(3).Select(l => l.Trim()).ToArray();
            Assert.Equal(new[] { "row Skin: Default, Reanimated (Edo Tensei)", "row Voices: Japanese, English", "row Primary: Chakra Blade" }, rows);
            Assert.Equal(VoiceLoadout.Lang.English, VoiceLoadout.Get(Host.Player));
            var heard = Heard(from);
            // The Japanese selection line plays first, then the English one once English is
            // chosen.
            Assert.Equal(new[] { "Play_Asuma_JP_SelectionVoice", "Play_Asuma_EN_SelectionVoice" }, heard.Where(e => e.Contains("Selection")));
            Assert.Contains("Play_Asuma_EN_AwakeningVoice", heard);
            Assert.Contains("Play_ASUL_VE_Stage_1", heard);
            // After choosing English, no Japanese awakening line or Japanese stage, kill,
            // low-health or death line is posted.
            Assert.DoesNotContain(heard, e => e.Contains("_JP_AwakeningVoice") || e.StartsWith("Play_ASUL_J_"));
        }

        [Fact]
        public void StageKillLowHealthAndDeathLinesPlay()
        {
            int from = Mark();
            Play("signin Ann enemy 2 wait 2");
            // Marking the enemy as a champion makes its kill post the boss-kill line.
            Host.Enemies[0].isChampion = true;
            Run("hold primary 3");
            // Health at 20% of full brings the low-health line; the later kill brings the death
            // line.
            Host.Player.healthComponent.health = Host.Player.healthComponent.fullHealth * .2f;
            Run("wait 1 kill wait 1");
            Assert.Equal(new[] { "Play_ASUL_J_Stage_1", "Play_ASUL_J_KillBoss_1", "Play_ASUL_J_LowHp_1", "Play_ASUL_J_Death_1" },
                Heard(from).Where(e => e.StartsWith("Play_ASUL_")));
        }

        [Fact]
        public void OldEnglishSkinProfileSpeaksEnglishWithSkinZero()
        {
            int from = Mark();
            var profile = UserProfile.CreateProfile("Old");
            // A profile with skin 1 chosen signs in directly; after sign-in its skin reads 0 and
            // English lines play.
            profile.loadout.bodyLoadoutManager.SetSkinIndex(Asuma, 1);
            LocalUserManager.AddMainUser(profile);
            Play("wait 2");
            Assert.Equal(0u, profile.loadout.bodyLoadoutManager.GetSkinIndex(Asuma));
            Assert.Contains("Play_ASUL_VE_Stage_1", Heard(from));
        }

        // Non-voice groups keep two live sounds; voice lines lock, a few queue (each once, two at most), WaveVoice
        // has its own 2.5 s gap, and a dead body silences its sounds and drops its queue.
        [Fact]
        public void AudioCapsGroupsAndQueuesVoiceLines()
        {
            Play("signin Ann wait 0.1");
            var p = Host.Player;
            int from = AkSoundEngine.Posted.Count, stopFrom = AkSoundEngine.Stopped.Count;
            // Four posts but one stop: the third BladeSwing stops the first, while BladeContact
            // stops nothing.
            Media.Event(p, "BladeSwing"); Media.Event(p, "BladeSwing"); Media.Event(p, "BladeContact"); Media.Event(p, "BladeSwing");
            var swings = AkSoundEngine.Posted.Skip(from).ToArray();
            Assert.Equal(4, swings.Length);
            Assert.Equal(new[] { swings[0].playingId }, AkSoundEngine.Stopped.Skip(stopFrom).Select(s => s.playingId));

            from = AkSoundEngine.Posted.Count;
            Media.Event(p, "PrimaryVoiceA"); Media.Event(p, "PrimaryVoiceB");
            Media.Event(p, "AshVoice"); Media.Event(p, "AshVoice"); Media.Event(p, "StraightLineVoice"); Media.Event(p, "AwakeningVoice");
            Run("wait 3.1");
            var lines = AkSoundEngine.Posted.Skip(from).Where(e => e.eventName.Contains("Voice")).ToArray();
            // Of six requests, only PrimaryVoiceA, one AshVoice and StraightLineVoice play; the
            // other three never play.
            Assert.Equal(new[] { "Play_Asuma_JP_PrimaryVoiceA", "Play_Asuma_JP_AshVoice", "Play_Asuma_JP_StraightLineVoice" }, lines.Select(e => e.eventName));
            // Each played line starts at least 0.99 s after the one before.
            Assert.True(lines[1].time - lines[0].time >= .99f && lines[2].time - lines[1].time >= .99f);

            from = AkSoundEngine.Posted.Count;
            Media.Event(p, "WaveVoice"); Run("wait 1.2");
            Media.Event(p, "WaveVoice"); Run("wait 1.5");
            Media.Event(p, "WaveVoice");
            // The requests come at 0 s, 1.2 s and 2.7 s; only two play.
            Assert.Equal(2, Heard(from).Count(e => e.EndsWith("WaveVoice")));

            Run("wait 1.1");
            from = AkSoundEngine.Posted.Count; stopFrom = AkSoundEngine.Stopped.Count;
            Media.Event(p, "PrimaryVoiceA"); Media.Event(p, "AshVoice");
            // The last posted event is PrimaryVoiceA, since AshVoice is still waiting and has not
            // been posted.
            uint line = AkSoundEngine.Posted.Last().playingId;
            Run("kill wait 1.2");
            Assert.DoesNotContain("Play_Asuma_JP_AshVoice", Heard(from));
            // Death stops the playing line, and the waiting AshVoice never plays.
            Assert.Contains(AkSoundEngine.Stopped.Skip(stopFrom), s => s.playingId == line);
        }

        // The migration runs once per profile: the profile is recorded under the config path, and its later choices
        // survive the next sign-in.
        [Fact]
        public void MigrationMovesSkinToVoicesOncePerProfile()
        {
            Play("signin Twice");
            int slot = VoiceLoadout.SlotIndex(Asuma);
            var profile = LocalUserManager.GetFirstLocalUser().userProfile;
            var loadout = profile.loadout.bodyLoadoutManager;
            // The migration record is a list of profile file names kept under the config path.
            string list = Path.Combine(Paths.ConfigPath, "Tellanix.Asuma.VoiceRowMigrated.txt");
            Assert.Contains(profile.fileName, File.ReadAllLines(list));

            // New choices made after the migration: skin 1 and voice variant 0.
            loadout.SetSkinIndex(Asuma, 1); loadout.SetSkillVariant(Asuma, slot, 0);
            // Switching to another profile and back signs the same profile in again.
            Run("signin Other signin Twice");
            Assert.Same(profile, LocalUserManager.GetFirstLocalUser().userProfile);
            // Both choices survive, so the migration did not run a second time.
            Assert.Equal((1u, 0u), (loadout.GetSkinIndex(Asuma), loadout.GetSkillVariant(Asuma, slot)));
            // The record holds this profile's name exactly once.
            Assert.Single(File.ReadAllLines(list), profile.fileName);
        }
    }
}
