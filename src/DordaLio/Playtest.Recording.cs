/*
 * Builds per-frame CSV rows of the character's motion, animation and bone-angle data, and runs
 * coroutines that capture frames and performance samples over a fixed time span. ShootA fixes the
 * capture framerate, saves JPEG screenshots and optional extra views on a stride, and writes one
 * PoseRowA row per frame to times.csv. PoseRowA keeps the previous frame's bone rotations in
 * prevA, so ShootA clears it before each run. WindowA samples frame time, main-thread busy time,
 * GC count and heap size each frame, then writes a CSV and logs a summary. FanA spawns enemies in
 * an arc around homeA, and HealthLostA sums the health they have lost.
 */
using EntityStates;
using EntityStates.Huntress;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Unity.Profiling;
using R2API;
using RoR2;
using RoR2.Navigation;
using UnityEngine;

namespace DordaLio
{
    public static partial class Playtest
    {
        /// <summary>
        /// The column order must match the values PoseRowA appends; ShootA puts frame, elapsed and
        /// camDist in front of these columns.
        /// </summary>
        static string PoseHeaderA => "vy,grounded,jumps,current,falling,fallEntries,lockLeft,weapon,wall,awake,states,kneeL,kneeR,hipL,hipR,torsoPitch,pelvisH,footLH,footRH,legSpineDegPerFrame,armDegPerFrame,modelYaw,standing,footY,wallGap,attached,airPhase,remaining";
        static string PoseRowA()
        {
            if (!vA)
                return "";
            // Bones are cached again when the cache is empty, or when its first transform has been
            // destroyed or deactivated.
            if (poseA == null || poseA.Length == 0 || !poseA[0] || !poseA[0].gameObject.activeInHierarchy)
                CachePoseA();
            CharacterMotor m = bA.characterMotor;
            StringBuilder s = new StringBuilder();
            // lockUntil and falling are private fields read by reflection, so renaming either one
            // in Visual makes GetField return null and this line throw. The lock column holds the
            // time left, clamped at zero.
            float lockUntil = (float)typeof(Visual).GetField("lockUntil", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(vA);
            bool falling = (bool)typeof(Visual).GetField("falling", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(vA);
            WallRun wa = bA.GetComponent<WallRun>();
            s.Append(F(m.velocity.y)).Append(',').Append(m.isGrounded ? 1 : 0).Append(',').Append(m.jumpCount).Append(',').Append(vA.Current).Append(',').Append(falling ? 1 : 0).Append(',').Append(vA.FallEntries).Append(',').Append(F(Mathf.Max(0f, lockUntil - Time.time))).Append(',').Append(weaponA.state != null ? weaponA.state.GetType().Name : "-").Append(',').Append(wa && wa.Running ? 1 : 0).Append(',').Append(Awakening.Active(bA) ? 1 : 0).Append(',');
            List<string> states = new List<string>();
            // Only states that are enabled or weigh more than 0.001 are listed; they are joined
            // with ';' so they stay in one CSV column.
            foreach (AnimationState a in vA.Player)
                if (a.enabled || a.weight > 0.001f)
                    states.Add(a.name + "|w" + a.weight.ToString("F3", IC) + "|n" + a.normalizedTime.ToString("F3", IC) + "|t" + a.time.ToString("F3", IC) + (a.enabled ? "" : "|off"));
            s.Append(string.Join(";", states)).Append(',');
            // The angle and height columns are computed only when bones 0 and 3 through 9 all
            // exist.
            if (poseA[0] && poseA[4] && poseA[5] && poseA[6] && poseA[7] && poseA[8] && poseA[9] && poseA[3])
            {
                Vector3 up = vA.transform.up, fw = vA.transform.forward;
                // The spine runs from bone 0 to bone 3; the left leg segments run 4→5 and 5→6, and
                // the right leg segments run 7→8 and 8→9.
                Vector3 spine = (PoseBone(3).position - PoseBone(0).position).normalized;
                Vector3 kneeL = PoseBone(5).position - PoseBone(4).position, ankleL = PoseBone(6).position - PoseBone(5).position;
                Vector3 kneeR = PoseBone(8).position - PoseBone(7).position, ankleR = PoseBone(9).position - PoseBone(8).position;
                // The knee angle is the angle between consecutive leg segments, so a straight leg
                // reads 0.
                float ll = Vector3.Angle(kneeL, ankleL), lr = Vector3.Angle(kneeR, ankleR);
                float hl = Vector3.Angle(kneeL, -spine), hr = Vector3.Angle(kneeR, -spine);
                // Pitch is the spine's lean toward forward: an upright spine gives 0, and a spine
                // lying along forward gives 90.
                float pitch = Mathf.Atan2(Vector3.Dot(spine, fw), Vector3.Dot(spine, up)) * Mathf.Rad2Deg;
                Vector3 p = vA.transform.position;
                // The pelvis and foot heights are projected on the model's up axis relative to its
                // root position, not on world Y.
                s.Append(F(ll)).Append(',').Append(F(lr)).Append(',').Append(F(hl)).Append(',').Append(F(hr)).Append(',').Append(F(pitch)).Append(',').Append(F(Vector3.Dot(PoseBone(0).position - p, up))).Append(',').Append(F(Vector3.Dot(PoseBone(6).position - p, up))).Append(',').Append(F(Vector3.Dot(PoseBone(9).position - p, up))).Append(',');
                // Missing bones become identity so that each index still lines up with the same
                // index in prevA.
                Quaternion[] cur = poseA.Select(t => t ? t.localRotation : Quaternion.identity).ToArray();
                float legSpine = 0f, arms = 0f;
                // With no previous frame both sums stay 0. Indexes below 10 count as legs and
                // spine, the rest as arms, each summed in degrees of change per frame.
                if (prevA != null)
                    for (int i = 0; i < cur.Length; i++)
                    {
                        float d = Quaternion.Angle(prevA[i], cur[i]);
                        if (i < 10)
                            legSpine += d;
                        else
                            arms += d;
                    }
                prevA = cur;
                s.Append(F(legSpine)).Append(',').Append(F(arms)).Append(',').Append(F(vA.transform.eulerAngles.y));
            }
            else
                s.Append(",,,,,,,,,,");
            WallRun w = bA.GetComponent<WallRun>();
            Awakening au = bA.GetComponent<Awakening>();
            // The leading comma ends the modelYaw field before six more columns. A missing WallRun
            // or Awakening component writes 0 in its columns.
            s.Append(',')
             .Append(w && w.Standing ? 1 : 0).Append(',')
             .Append(F(bA.footPosition.y - homeA.y)).Append(',')
             .Append(F(vA.WallFootGap)).Append(',')
             .Append(w ? w.Attached : 0).Append(',')
             .Append(vA.AirPhase).Append(',')
             .Append(F(au ? au.Remaining : 0f));
            return s.ToString();
        }

        static IEnumerator ShootA(string name, float seconds, int fps, int stride, string[] views, int viewEvery = 1)
        {
            // Each run writes its own subfolder of evA, named by the run name.
            string dir = Path.Combine(evA, name);
            Directory.CreateDirectory(dir);
            // A fixed capture framerate advances Time.time by 1/fps per rendered frame, so the
            // loop yields about seconds × fps frames whatever the real speed; for example, 2 s at
            // 30 fps gives 60 frames.
            Time.captureFramerate = fps;
            List<string> times = new List<string> { "frame,elapsed,camDist," + PoseHeaderA };
            float start = Time.time;
            int frame = 0;
            // Clearing prevA makes the first row's rotation deltas zero instead of comparing
            // against an earlier run.
            prevA = null;
            while (Time.time - start < seconds)
            {
                // Screen capture runs at end of frame so the finished frame is on screen.
                yield return new WaitForEndOfFrame();
                float e = Time.time - start;
                // A stride of 3 saves frames 0, 3, 6 and so on; Math.Max keeps a zero or negative
                // stride from dividing by zero.
                if (frame % Math.Max(1, stride) == 0)
                {
                    Texture2D t = ScreenCapture.CaptureScreenshotAsTexture();
                    File.WriteAllBytes(Path.Combine(dir, "G_" + frame.ToString("D3") + ".jpg"), t.EncodeToJPG(85));
                    // Each capture allocates a new texture, so it is destroyed once encoded.
                    UnityEngine.Object.Destroy(t);
                }
                if (views != null && frame % Math.Max(1, viewEvery) == 0)
                    foreach (string v in views)
                        try { RenderViewA(v, Path.Combine(dir, v + "_" + frame.ToString("D3") + ".jpg")); }
                        catch (Exception ex) { LogA("VIEW_FAIL " + v + " " + ex.Message); }
                // Every frame gets a CSV row even when no image is saved, so rows and image files
                // share the frame index.
                times.Add(frame + "," + e.ToString("F4", IC) + "," + CamDistA() + "," + PoseRowA());
                frame++;
            }
            File.WriteAllLines(Path.Combine(dir, "times.csv"), times);
            LogA("SHOT " + name + " frames=" + frame + " fps=" + fps + " screen=" + Screen.width + "x" + Screen.height);
        }

        // Records frame time, main-thread busy time, GC count and heap growth; focus, fullscreen mode and
        // screen size are logged with the summary.
        static IEnumerator WindowA(string tag, float seconds, Func<bool> active = null)
        {
            // With capacity 1, each recorder keeps only the latest sample. Busy time is
            // main-thread time minus the wait for present, in nanoseconds.
            ProfilerRecorder main = ProfilerRecorder.StartNew(ProfilerCategory.Any, "Main Thread", 1), present = ProfilerRecorder.StartNew(ProfilerCategory.Any, "Gfx.WaitForPresentOnGfxThread", 1);
            List<float> t = new List<float>(), ms = new List<float>(), busy = new List<float>();
            List<int> gc = new List<int>();
            List<long> mem = new List<long>();
            List<bool> act = new List<bool>();
            float t0 = Time.realtimeSinceStartup;
            int gc0 = GC.CollectionCount(0);
            yield return null;
            while (Time.realtimeSinceStartup - t0 < seconds)
            {
                yield return null;
                t.Add(Time.realtimeSinceStartup - t0);
                ms.Add(Time.unscaledDeltaTime * 1000f);
                // The factor 1e-6 converts nanoseconds to milliseconds. -1 marks frames without
                // valid recorder data, and the summary leaves those out.
                busy.Add(main.Valid && present.Valid && main.Count > 0 ? (main.LastValue - (present.Count > 0 ? present.LastValue : 0L)) * 1e-6f : -1f);
                // The stored value is the cumulative count of gen-0 collections since the window
                // began, not the count per frame.
                gc.Add(GC.CollectionCount(0) - gc0);
                mem.Add(GC.GetTotalMemory(false));
                act.Add(active != null && active());
            }
            main.Dispose();
            present.Dispose();
            long grow = 0;
            // Only heap increases are summed, so collections do not cancel out allocation; for
            // example, 100, 150, 90 and 120 KB give 50 + 30 = 80 KB.
            for (int i = 1; i < mem.Count; i++)
            {
                long d = mem[i] - mem[i - 1];
                if (d > 0)
                    grow += d;
            }
            StringBuilder sb = new StringBuilder("t,ms,busy,gc0,heapKB,active\n");
            for (int i = 0; i < t.Count; i++)
                sb.Append(t[i].ToString("F4", IC)).Append(',').Append(ms[i].ToString("F3", IC)).Append(',').Append(busy[i].ToString("F3", IC)).Append(',').Append(gc[i]).Append(',').Append(mem[i] / 1024).Append(',').Append(act[i] ? 1 : 0).Append('\n');
            File.WriteAllText(Path.Combine(evA, "perf_" + tag + ".csv"), sb.ToString());
            List<float> sorted = ms.OrderBy(x => x).ToList();
            // For an even count this takes the upper middle value; for example, 4 samples give
            // index 2.
            float med = sorted.Count > 0 ? sorted[sorted.Count / 2] : 0f;
            Func<string, IEnumerable<int>, string> stat = (nm, idx) =>
            {
                List<float> a = idx.Select(i => ms[i]).ToList(), b = idx.Select(i => busy[i]).Where(x => x >= 0f).ToList();
                if (a.Count == 0)
                    return " | " + nm + " n=0";
                List<float> s = a.OrderBy(x => x).ToList();
                // The p99 index is round(0.99 × (n − 1)), so 101 samples give index 99, the second
                // largest value.
                return " | " + nm + " n=" + a.Count + " mean=" + a.Average().ToString("F2", IC) + " p99=" + s[Mathf.Clamp(Mathf.RoundToInt(.99f * (s.Count - 1)), 0, s.Count - 1)].ToString("F2", IC) + " max=" + s[s.Count - 1].ToString("F2", IC) + " busyMean=" + (b.Count > 0 ? b.Average() : 0f).ToString("F2", IC) + " busyMax=" + (b.Count > 0 ? b.Max() : 0f).ToString("F2", IC);
            };
            IEnumerable<int> all = Enumerable.Range(0, ms.Count);
            string line = "PERF " + tag + " focused=" + Application.isFocused + " mode=" + Screen.fullScreenMode + " screen=" + Screen.width + "x" + Screen.height + " median=" + med.ToString("F2", IC) + stat("all", all);
            // The active subset is reported only when a predicate was given; otherwise every act
            // entry is false.
            if (active != null)
                line += stat("active", all.Where(i => act[i]));
            // A spike is a frame longer than twice the median. It is tagged GC when the gen-0
            // count rose since the previous frame, and only the first 16 are printed, though all
            // of them are counted.
            List<string> spikes = all.Where(i => ms[i] > 2f * med).Select(i => ms[i].ToString("F1", IC) + "@" + t[i].ToString("F2", IC) + (i > 0 && gc[i] != gc[i - 1] ? "GC" : "")).ToList();
            line += " | gc0=" + (gc.Count > 0 ? gc[gc.Count - 1] : 0) + " allocKBperFrame=" + (ms.Count > 0 ? grow / 1024f / ms.Count : 0f).ToString("F1", IC) + " spikes>2xMed=" + spikes.Count + " [" + string.Join(" ", spikes.Take(16)) + "]";
            LogA(line);
        }

        static List<CharacterBody> FanA(int count, float radius, float spread, bool pin)
        {
            List<CharacterBody> list = new List<CharacterBody>();
            for (int i = 0; i < count; i++)
            {
                // Angles spread evenly from −spread/2 to +spread/2 around fwA; for example, 5
                // enemies with a spread of 90 sit at −45, −22.5, 0, 22.5 and 45. A single enemy
                // goes straight ahead.
                Vector3 dir = Quaternion.AngleAxis(count == 1 ? 0f : -spread / 2f + spread * i / (count - 1), Vector3.up) * fwA;
                // Even indexes spawn Lemurian masters and odd indexes spawn Beetle masters.
                list.Add(SpawnA(i % 2 == 0 ? "LemurianMaster" : "BeetleMaster", homeA + dir * radius, 100000f, pin));
            }
            return list;
        }
        /// <summary>
        /// Destroyed bodies are skipped. Loss is measured against maxHealth, so any regeneration
        /// lowers the total.
        /// </summary>
        static float HealthLostA(IEnumerable<CharacterBody> list) => list.Where(e => e).Sum(e => e.maxHealth - e.healthComponent.health);
        static void EndAwakeA()
        {
            Awakening au = bA.GetComponent<Awakening>();
            // End is called only when the component exists and is active, so calling this while
            // idle does nothing.
            if (au && au.IsActive)
                au.End("qa-phaseA");
        }
    }
}
