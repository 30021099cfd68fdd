// The model (issue 9): the rig built from the model pack, its skins and clips, death, the ragdoll and remote motion.
using System;
using System.IO;
using System.Linq;
using System.Text;
using DordaLio;
using Example;
using RoR2;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class ModelTests
    {
        /// <summary>
        /// Finds the rig component for whichever body is currently the player.
        /// </summary>
        static Visual Rig => Visual.Find(Host.Player);

        [Fact]
        public void ClipFollowsIdleWalkAirThenDeathLeavesARagdoll()
        {
            string log = World.Play("status", "move", "0", "1", "1", "status", "press", "jump", "wait", "0.1", "status", "kill", "wait", "1", "status");
            // Each status line prints the clip as " clip=name"; this takes the word after it, in
            // order, with "-" meaning no clip after death.
            Assert.Equal(new[] { "Combat_Idle", "Walk", "Air_Up", "-" },
                log.Split('\n').Where(l => l.Contains(" clip=")).Select(l => l.Split(" clip=")[1].Split(' ')[0]));
            // Only the last object listing, printed after the kill, is checked for the ragdoll.
            Assert.Contains("Asuma cosmetic ragdoll", log.Split('\n').Last(l => l.StartsWith("objects:")));
        }

        [Fact]
        public void BuildMakesTheRigMeshesAndSkinsOnBodyAndDisplay()
        {
            World.Play("wait", "0.1");
            // Loads the pack's data for the model named by the media contract, as the expected
            // values for the built rig.
            ModelData pack = AsumaPack.Model(Media.Contract.model);
            Transform model = Host.Player.modelLocator.modelTransform, rig = Rig.transform.Find("Normal");
            var bones = rig.GetComponentsInChildren<Transform>(true);
            foreach (BoneData b in pack.bones)
            {
                Transform t = bones.Single(x => x.name == b.name);
                // Root bones, those with a negative parent, must hang directly under the rig's
                // Normal node.
                Assert.Equal(b.parent < 0 ? "Normal" : pack.bones[b.parent].name, t.parent.name);
                // The rest pose's first three numbers are the bone's local position.
                Assert.True(Vector3.Distance(new Vector3(b.rest.p[0], b.rest.p[1], b.rest.p[2]), t.localPosition) < 1e-4f);
            }
            // only the rig's mesh is left, skinned to the copy's own bones so that at rest it sits where it was modelled
            var smr = model.GetComponentsInChildren<SkinnedMeshRenderer>(true).Single(r => r.name == pack.meshes[0].name);
            Assert.Equal(pack.meshes[0].tri, smr.sharedMesh.triangles);
            Assert.All(smr.bones, t => Assert.True(t.IsChildOf(rig)));
            Vector3[] verts = smr.sharedMesh.vertices; BoneWeight[] w = smr.sharedMesh.boneWeights;
            // Only each vertex's first weighted bone is checked: the bone's world matrix times its
            // bind pose must place the vertex where the rig's own matrix does, within 1e-4.
            for (int i = 0; i < verts.Length; i++)
                Assert.True(Vector3.Distance(rig.TransformPoint(verts[i]),
                    (smr.bones[w[i].boneIndex0].localToWorldMatrix * smr.sharedMesh.bindposes[w[i].boneIndex0]).MultiplyPoint3x4(verts[i])) < 1e-4f);
            // The character model's renderer list must hold this one renderer and no other.
            Assert.Same(smr, model.GetComponent<CharacterModel>().baseRendererInfos.Single().renderer);
            // the Reanimated outfit from Skins/AsumaSkins.bin is a second SkinDef on a hidden Skin1 that ShowSkin switches to
            SkinDef[] defs = model.GetComponent<ModelSkinController>().skins;
            Assert.Equal(new[] { "AsumaDefault", "AsumaReanimated" }, defs.Select(s => s.name));
            Assert.Equal("Skin1", defs[1].rendererInfos.Single().renderer.transform.parent.name);
            Transform skin0 = rig.Find("Skin0"), skin1 = rig.Find("Skin1");
            // The second skin's holder starts inactive until ShowSkin switches to it.
            Assert.False(skin1.gameObject.activeSelf);
            Rig.ShowSkin(1);
            Assert.Equal((1, false, true), (Rig.ShownSkin, skin0.gameObject.activeSelf, skin1.gameObject.activeSelf));
            Rig.ShowSkin(0);
            Assert.Equal((0, true, false), (Rig.ShownSkin, skin0.gameObject.activeSelf, skin1.gameObject.activeSelf));
            // The model's Animator is expected to stay disabled.
            Assert.False(model.GetComponent<Animator>().enabled);
            // blades on both blade bones, the cigarette in the mouth
            Assert.All(new[] { "Asuma_Blade_L", "Asuma_Blade_R" }, n => Assert.NotNull(bones.Single(x => x.name == n).GetComponentInChildren<AsumaEffects01.BladeAttachment>()));
            Assert.NotNull(bones.Single(x => x.name == "Asuma_Mouth").Find("Asuma cigarette"));

            // the lobby display gets the same rig and plays the selection idle
            World.Play("lobby");
            // One loop step lets the lobby's display model be spawned before it is searched for.
            StandIn.Loop.Step();
            Visual display = UnityEngine.Object.FindObjectOfType<RoR2.SurvivorMannequins.SurvivorMannequinSlotController>().mannequinInstanceTransform.GetComponentInChildren<Visual>();
            Assert.Equal("Selection_Idle", display.Current);
            // Counts the display rig's transforms whose names match pack bones; the count must
            // equal the number of bones in the pack.
            Assert.Equal(pack.bones.Length, display.transform.Find("Normal").GetComponentsInChildren<Transform>(true).Count(t => pack.bones.Any(b => b.name == t.name)));
        }

        [Fact]
        public void PackReadsItsFormatExactlyAndRejectsBadFiles()
        {
            // A unique temporary name keeps concurrent runs apart; the finally block deletes it.
            string file = Path.Combine(Path.GetTempPath(), "asuma-pack-" + Guid.NewGuid().ToString("N") + ".bin");
            // Writes a model count of 2 and then two identical models under different names.
            Action<BinaryWriter> two = w => { w.Write(2); Model(w, "Other"); Model(w, "Asuma"); };
            try
            {
                File.WriteAllBytes(file, Pack(two));
                // Keys come back in the order the models were written.
                Assert.Equal(new[] { "Other", "Asuma" }, AsumaPack.Load(file).Keys);
                // a kept model after a skipped one reads as written: bones, mesh arrays from the pools, clip frames
                ModelData m = AsumaPack.Load(file, "Asuma").Values.Single();
                Assert.Equal(("root", -1, "tip", 0), (m.bones[0].name, m.bones[0].parent, m.bones[1].name, m.bones[1].parent));
                Assert.Equal(new[] { 0f, .5f, 0f }, m.bones[1].rest.p);
                MeshData mesh = m.meshes.Single();
                Assert.Equal(("Body", "tex.png"), (mesh.name, mesh.texture));
                Assert.Equal(new[] { 1f, .5f, 0f }, mesh.color);
                Assert.Equal(V, mesh.v);
                Assert.Equal(new[] { 0, 2, 1 }, mesh.tri);   // stored as differences (stride 1): 0, 2, -1
                ClipData clip = m.clips.Single();
                Assert.Equal(("Walk", .5f, true, 2), (clip.name, clip.duration, clip.loop, clip.frames.Length));
                // The tip bone's y channel refers to float pool entry 4, so it reads 0.5 in frame
                // 0 and 1.5 in frame 1.
                Assert.Equal((.5f, 1.5f), (clip.frames[0].bones[1].p[1], clip.frames[1].bones[1].p[1]));   // a track
                // Constant channels repeat one value in every frame: rotation w and scale z are 1.
                Assert.Equal((1f, 1f), (clip.frames[0].bones[1].q[3], clip.frames[1].bones[0].s[2]));     // constants
                // errors
                foreach (byte[] bad in new[] { Pack(two, "YSP2"), Pack(two, version: 2), Pack(two).Concat(new byte[1]).ToArray() })
                {
                    File.WriteAllBytes(file, bad);
                    Assert.Throws<InvalidDataException>(() => AsumaPack.Load(file));
                }
                // A file cut one byte short instead fails as a premature end of stream.
                File.WriteAllBytes(file, Pack(two).SkipLast(1).ToArray());
                Assert.Throws<EndOfStreamException>(() => AsumaPack.Load(file));
                Assert.Contains("model missing: Nobody", Assert.Throws<InvalidDataException>(() => AsumaPack.Model("Nobody.json")).Message);
            }
            finally { File.Delete(file); }
        }

        [Fact]
        public void ClipFollowsMotorStateSkillLockAndRemoteMotion()
        {
            World.Play("wait", "0.2");
            var input = PlayerCharacterMasterController.input;
            CharacterMotor motor = Host.Player.characterMotor;
            // The finally block resets the shared input and the static remote flag so later tests
            // start clean.
            try
            {
                input.sprint = true;
                Host.Run("move", "0", "1", "0.5");
                input.sprint = false;
                Assert.Equal("Sprint", Rig.Current);
                Host.Run("wait", "0.5", "press", "jump", "wait", "0.1");
                Assert.Equal("Air_Up", Rig.Current);
                Host.Run("wait", "0.5");
                Assert.Equal("Air_Crest", Rig.Current);
                Host.Run("press", "jump");
                Assert.Equal("Air_DoubleJump", Rig.Current);
                // Runs until the body is grounded, for at most 3 s.
                StandIn.Loop.RunUntil(() => motor.isGrounded, 3f);
                Assert.Equal("Land_Soft", Rig.Current);   // a hard landing
                Host.Run("wait", "0.5");
                Assert.Equal("Combat_Idle", Rig.Current);
                // a skill holds its clip over locomotion until it releases
                Host.Run("press", "primary", "move", "0", "1", "0.2");
                Assert.Equal("Primary_01", Rig.Current);
                Host.Run("wait", "1");
                Assert.Equal("Combat_Idle", Rig.Current);
                // a body seen as remote: velocity and jumps come from its tracked position
                AsumaRemoteMotion.ForceRemote = true;
                AsumaRemoteMotion remote = AsumaRemoteMotion.For(Host.Player);
                int serial = remote.JumpSerial;
                Host.Run("move", "0", "1", "0.5");
                // The tracked forward speed rounds to 7, the walking speed.
                Assert.Equal(("Walk", 7f), (Rig.Current, Mathf.Round(remote.Velocity.z)));
                Host.Run("wait", "0.5", "press", "jump", "wait", "0.1");
                Assert.Equal(("Air_Up", serial + 1), (Rig.Current, remote.JumpSerial));
            }
            finally { AsumaRemoteMotion.ForceRemote = false; input.sprint = false; }
        }

        [Fact]
        public void DeathThrowsARagdollAtTheTrackedVelocityForTwelveSecondsOrPlaysTheFall()
        {
            World.Play("wait", "0.2");
            Visual rig = Rig;
            try
            {
                // Forced remote during the run and the kill, so the ragdoll takes the velocity
                // tracked from the body's positions.
                AsumaRemoteMotion.ForceRemote = true;
                Host.Run("move", "0", "1", "0.5", "kill", "wait", "0.02");
            }
            finally { AsumaRemoteMotion.ForceRemote = false; }
            Assert.True(rig.Dead);
            // The live rig is hidden once the ragdoll replaces it.
            Assert.False(rig.gameObject.activeInHierarchy);
            AsumaRagdoll doll = UnityEngine.Object.FindObjectsOfType<AsumaRagdoll>().Single();
            Assert.Equal(15, doll.pieces.Length);
            Collider[] parts = doll.GetComponentsInChildren<Collider>();
            // Checked on the first two colliders, which must ignore each other.
            Assert.True(Physics.GetIgnoreCollision(parts[0], parts[1]));   // the doll's own pieces pass through each other
            Assert.All(doll.pieces, p => Assert.True(p.velocity.z > 5f));   // thrown on at the run's speed
            Assert.Equal("Body", doll.GetComponentsInChildren<SkinnedMeshRenderer>().Single().name);
            Host.Run("wait", "11.5");
            Assert.True(doll && doll.pieces.All(p => p.isKinematic && p.position.y < .5f));   // settled on the ground
            // With the 0.02 s after the kill and the 11.5 s wait, 11.52 s have passed; another 0.6
            // s takes the doll past 12 s, when it must be gone.
            StandIn.Loop.Run(.6f);
            Assert.False(doll);

            // without a body to throw, the death pose plays the fall clip out: the pelvis tips forward
            World.Play("lobby");
            StandIn.Loop.Step();
            Visual display = UnityEngine.Object.FindObjectOfType<Visual>();
            // The lobby display has no body to throw, so its death plays the fall clip instead.
            display.BeginDeath();
            StandIn.Loop.Run(.6f);
            // The pelvis's x angle must reach 90 degrees, within 1.
            Assert.Equal(90f, display.transform.Find("Normal/2asm00t0 pelvis").localEulerAngles.x, 1f);
        }

        // A pack in AsumaPack's format: magic, version, float and int pool heads, their byte planes, models.
        static readonly float[] V = { -.1f, 1f, 0f, .1f, 1f, 0f, 0f, 1.6f, 0f };
        static byte[] Pack(Action<BinaryWriter> models, string magic = "YSP1", int version = 1)
        {
            // Turns each float into its raw 32-bit pattern, which is what the pools store.
            uint[] F(params float[] f) => f.Select(BitConverter.SingleToUInt32Bits).ToArray();
            // floats: 0 positions, 1 normals, 2 uvs, 3 weights, 4 a two-frame track; ints: 0 bone indices, 1 triangle
            uint[][] floats = { F(V), F(0, 0, 1, 0, 0, 1, 0, 0, 1), F(0, 0, 1, 0, .5f, 1), F(1, 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0), F(.5f, 1.5f) };
            // Twelve zero bone indices, four for each of the three vertices; uint.MaxValue is the
            // bit pattern of -1, so the differences 0, +2, -1 give triangle indices 0, 2, 1.
            uint[][] ints = { new uint[12], new uint[] { 0, 2, uint.MaxValue } };
            var s = new MemoryStream();
            var w = new BinaryWriter(s);
            w.Write(Encoding.ASCII.GetBytes(magic)); w.Write(version);
            // Writes each pool's entry count, then each entry's length and stride: float entries
            // use stride 0, int entries stride 1.
            foreach (var (pool, stride) in new[] { (floats, 0), (ints, 1) })
            {
                w.Write(pool.Length);
                foreach (uint[] e in pool) { w.Write(e.Length); w.Write(stride); }
            }
            foreach (uint[][] pool in new[] { floats, ints })
            {
                // Concatenates a pool's entries and writes them as four byte planes: first every
                // value's low byte, then every second byte, and so on. For example, 1f
                // (0x3F800000) puts 0x00 in planes 0 and 1, 0x80 in plane 2 and 0x3F in plane 3.
                uint[] all = pool.SelectMany(e => e).ToArray();
                w.Write(all.Length);
                for (int k = 0; k < 4; k++) foreach (uint x in all) w.Write((byte)(x >> (8 * k)));
            }
            // The models follow the pools, so every reference they hold is an index into these
            // pools.
            models(w);
            return s.ToArray();
        }

        // Two bones, one textured mesh on all the pool arrays, and a clip whose tip bone y follows the track.
        static void Model(BinaryWriter w, string name)
        {
            // The model's name, then its bone count of 2.
            w.Write(name); w.Write(2);
            foreach (var (bone, parent, y) in new[] { ("root", -1, 1f), ("tip", 0, .5f) })
            {
                w.Write(bone); w.Write(parent);
                // Ten floats per bone: position (0, y, 0), rotation quaternion (0, 0, 0, 1) and
                // scale (1, 1, 1).
                foreach (float f in new[] { 0, y, 0, 0, 0, 0, 1, 1, 1, 1 }) w.Write(f);
            }
            w.Write(1); w.Write("Body");
            // A flag byte of 1 announces the texture name that follows.
            w.Write((byte)1); w.Write("tex.png");
            // A three-value colour: 1, 0.5, 0.
            w.Write(3); w.Write(1f); w.Write(.5f); w.Write(0f);
            // Pool references in order: float entries 0 to 3 for positions, normals, uvs and
            // weights, then int entries 0 and 1 for bone indices and triangles.
            foreach (int k in new[] { 0, 1, 2, 3, 0, 1 }) w.Write(k);
            w.Write(1);
            // Clip name, duration 0.5 s, loop flag 1, then two counts of 2, matching the two
            // frames and the two bones.
            w.Write("Walk"); w.Write(.5f); w.Write((byte)1); w.Write(2); w.Write(2);
            // Each bone's ten channels are either flag 0 with a constant (0 for channels 0 to 5, 1
            // from channel 6 on) or flag 1 with a float pool entry; only the tip's y channel uses
            // entry 4, the track.
            for (int b = 0; b < 2; b++)
                for (int c = 0; c < 10; c++)
                    if (b == 1 && c == 1) { w.Write((byte)1); w.Write(4); }
                    else { w.Write((byte)0); w.Write(c == 6 || c > 6 ? 1f : 0f); }
        }
    }
}
