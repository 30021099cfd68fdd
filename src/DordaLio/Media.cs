/*
 * Loads a JSON media contract from the Assets folder beside the plugin and answers per-role
 * lookups for clips, durations, contact times, bones, icons, sound events and effect prefabs,
 * falling back to a default or a one-time warning when a role is absent. Media.Load must run
 * before any lookup, because it fills Contract and the networkSounds table that Impact reads.
 * Sound requests go through Media.Event into a per-object AsumaAudio, which caps overlapping
 * sounds per group and queues some voice lines. FlyingSwallowCountdown and MovementStats hooks tie
 * Awakening state to the buff icon label and to move speed, while TestPin and TestInput drive a
 * body directly for tests.
 */
using BepInEx;
using BepInEx.Bootstrap;
using EntityStates;
using KinematicCharacterController;
using RoR2;
using RoR2.UI;
using RoR2.Networking;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace DordaLio
{
	public static partial class Playtest
	{
		struct WallCandidate { public Vector3 p, n; public float score, minY, turn; public string name; }
	}

	/// <summary>
	/// Added to each BuffDisplay so icons under it can find the body they show; the countdown
	/// reaches it with GetComponentInParent.
	/// </summary>
	public sealed class FlyingSwallowBuffSource : MonoBehaviour
	{
		public CharacterBody Body;
	}

	/// <summary>
	/// Shows the Awakening's whole remaining seconds on its buff icon and pulses during the last
	/// three seconds.
	/// </summary>
	public sealed class FlyingSwallowCountdown : MonoBehaviour
	{
		BuffIcon icon;
		TextMeshProUGUI label;
		RectTransform rect;

		/// <summary>
		/// SetSource records the body after the original runs, reusing an existing source so each
		/// display keeps one. UpdateIcon adds the countdown only to icons showing AwakenedBuff and
		/// only once; because an icon can later show another buff, LateUpdate rechecks buffDef
		/// every frame.
		/// </summary>
		public static void Install()
		{
			On.RoR2.UI.BuffDisplay.SetSource += (orig, display, body) =>
			{
				orig(display, body);
				var source = display.GetComponent<FlyingSwallowBuffSource>() ?? display.gameObject.AddComponent<FlyingSwallowBuffSource>();
				source.Body = body;
			};
			On.RoR2.UI.BuffIcon.UpdateIcon += (orig, item) =>
			{
				orig(item);
				if (item.buffDef == Plugin.AwakenedBuff && !item.GetComponent<FlyingSwallowCountdown>()) item.gameObject.AddComponent<FlyingSwallowCountdown>();
			};
		}

		/// <summary>
		/// Builds a child label stretched over the whole icon, anchored bottom-right, borrowing the
		/// stack-count font when the icon has one.
		/// </summary>
		void Awake()
		{
			icon = GetComponent<BuffIcon>();
			var go = new GameObject("Flying Swallow remaining seconds", typeof(RectTransform));
			go.transform.SetParent(transform, false);
			label = go.AddComponent<TextMeshProUGUI>();
			if (icon.stackCount) label.font = icon.stackCount.font;
			label.fontSize = 16; label.fontStyle = FontStyles.Bold;
			label.alignment = TextAlignmentOptions.BottomRight;
			label.raycastTarget = false; label.color = Color.white;
			label.outlineColor = Color.black; label.outlineWidth = 0.2f;
			rect = go.GetComponent<RectTransform>();
			rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one;
			rect.offsetMin = Vector2.zero; rect.offsetMax = Vector2.zero;
			rect.pivot = new Vector2(1f, 0f);
		}

		void LateUpdate()
		{
			// Looked up every frame rather than cached, since the display's body can change.
			var owner = GetComponentInParent<FlyingSwallowBuffSource>();
			var awakening = owner && owner.Body ? owner.Body.GetComponent<Awakening>() : null;
			label.enabled = icon.buffDef == Plugin.AwakenedBuff && awakening && awakening.IsActive;
			if (!label.enabled) return;
			float remaining = awakening.Remaining;
			// Rounds up, so 2.1 seconds left shows 3 and the label reads 1 through the final
			// second.
			label.text = Mathf.CeilToInt(remaining).ToString();
			if (remaining <= 3f)
			{
				// p is 1 on each whole second and 0 halfway between, giving one pulse per second:
				// at 3.0 the label is fully orange at scale 1.18, at 2.5 it is white at scale 1.
				float p = .5f + .5f * Mathf.Cos(remaining * 2f * Mathf.PI);
				label.color = Color.Lerp(Color.white, new Color(1f, .78f, .35f), p);
				rect.localScale = Vector3.one * (1f + .18f * p);
			}
			else
			{
				label.color = Color.white;
				rect.localScale = Vector3.one;
			}
		}
	}

	/// <summary>
	/// A duration of zero or less makes Media.Duration use the caller's fallback; Contact reads
	/// only the first contacts entry.
	/// </summary>
	[Serializable] public class RoleBinding
	{
		public string role, clip;
		public float duration;
		public float[] contacts;
	}

	[Serializable] public class SocketBinding
	{
		public string role, bone;
	}

	[Serializable] public class EventBinding
	{
		public string role, eventName;
		public float duration;
		/// <summary>
		/// When this is zero, AsumaAudio holds the voice lock for duration instead.
		/// </summary>
		[OptionalField] public float speechDuration;
	}

	[Serializable] public class IconBinding
	{
		public string role, file;
	}

	[Serializable] public class EffectBinding
	{
		public string role, prefab;
		/// <summary>
		/// Size the prefab is authored at; SpawnVfx scales by the requested radius divided by this.
		/// </summary>
		public float referenceRadius = 1f;
	}

	/// <summary>
	/// The serializer does not run these initializers, so a read contract may still hold null
	/// arrays, which the lookups guard with ?.
	/// </summary>
	[Serializable] public class MediaContract
	{
		public string model = "Asuma.json";
		public float modelScale = 1f;
		public string awakenedModel, bank, effectBundle;
		public RoleBinding[] roles = new RoleBinding[0];
		public SocketBinding[] sockets = new SocketBinding[0];
		public EventBinding[] events = new EventBinding[0];
		public IconBinding[] icons = new IconBinding[0];
		public EffectBinding[] effects = new EffectBinding[0];
	}

	public static class Media
	{
		static AssetBundle effectBundle;
		public static MediaContract Contract = new MediaContract();
		static readonly Dictionary<string, Sprite> iconCache = new Dictionary<string, Sprite>();
		static readonly HashSet<string> missing = new HashSet<string>();
		static readonly Dictionary<string, NetworkSoundEventDef> networkSounds = new Dictionary<string, NetworkSoundEventDef>();
		public static string Assets => Path.Combine(Path.GetDirectoryName(Plugin.Instance.Info.Location), "Assets");
		public static IEnumerable<NetworkSoundEventDef> NetworkSounds => networkSounds.Values;

		public static T Read<T>(string path)
		{
			// A missing file or malformed JSON throws here; Load only checks that the contract
			// file exists.
			using (var stream = File.OpenRead(path)) return (T)new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(T)).ReadObject(stream);
		}

		/// <summary>
		/// Order matters: the contract must be read before the bank and effect bundle, whose file
		/// names it supplies, and VoiceVariants.Load must finish before the loop reads
		/// VoiceVariants.Contract.shared.
		/// </summary>
		public static void Load()
		{
			string path = Path.Combine(Assets, "AsumaMedia.json");
			if (File.Exists(path)) Contract = Read<MediaContract>(path);
			else Missing("AsumaMedia.json - awaiting authenticated specialist handoff");
			if (!string.IsNullOrEmpty(Contract.bank)) R2API.SoundAPI.SoundBanks.Add(File.ReadAllBytes(Path.Combine(Assets, Contract.bank)));
			VoiceVariants.Load();
			if (!string.IsNullOrEmpty(Contract.effectBundle)) effectBundle = AssetBundle.LoadFromFile(Path.Combine(Assets, Contract.effectBundle));
			AsumaEffects01.AsumaVfx.Init(Path.Combine(Assets, "Runtime"));
			// Contract events and shared voice bindings are merged and grouped by role, keeping
			// the last, so a shared binding replaces a contract event with the same role; each
			// survivor becomes one network sound def keyed by role.
			foreach (var binding in (Contract.events ?? new EventBinding[0]).Concat((VoiceVariants.Contract.shared ?? new VoiceBinding[0]).Select(b => b.ActorEvent())).GroupBy(b => b.role).Select(g => g.Last()))
			{
				var sound = ScriptableObject.CreateInstance<NetworkSoundEventDef>();
				sound.name = "AsumaSound" + binding.role;
				sound.eventName = binding.eventName; sound.akId = AkSoundEngine.GetIDFromString(binding.eventName);
				networkSounds[binding.role] = sound;
			}
		}
		/// <summary>
		/// The HashSet logs each key only the first time it is reported.
		/// </summary>
		public static void Missing(string key) { if (missing.Add(key)) Plugin.Instance.Log.LogWarning("ASUMA_MEDIA_MISSING " + key); }
		public static RoleBinding Role(string role) => Contract.roles?.FirstOrDefault(r => r.role == role);
		/// <summary>
		/// Without a binding, the role name itself is used as the clip name.
		/// </summary>
		public static string Clip(string role) => Role(role)?.clip ?? role;
		public static float Duration(string role, float fallback) { var r = Role(role); return r != null && r.duration > 0 ? r.duration : fallback; }
		public static float[] Contacts(string role, float[] fallback) => Role(role)?.contacts ?? fallback;
		public static float Contact(string role, float fallback) { var c = Role(role)?.contacts; return c != null && c.Length > 0 ? c[0] : fallback; }
		public static string Bone(string socket) => Contract.sockets?.FirstOrDefault(s => s.role == socket)?.bone;

		/// <summary>
		/// Both file icons and generated ones are cached per role, so each is built once; a role
		/// with no icon binding gets a NativeIcons drawing.
		/// </summary>
		public static Sprite Icon(string role)
		{
			if (iconCache.TryGetValue(role, out var cached)) return cached;
			var binding = Contract.icons?.FirstOrDefault(i => i.role == role);
			if (binding == null)
			{
				return iconCache[role] = NativeIcons.Make(role);
			}
			// The 2x2 size is a placeholder; LoadImage resizes the texture to the file's
			// dimensions.
			var texture = new Texture2D(2, 2);
			ImageConversion.LoadImage(texture, File.ReadAllBytes(Path.Combine(Assets, binding.file)));
			texture.wrapMode = TextureWrapMode.Clamp;
			if (role == "portrait" && texture.width != texture.height)
			{
				// A non-square portrait is centred on a transparent square canvas.
				int size = Mathf.Max(texture.width, texture.height);
				var square = new Texture2D(size, size, TextureFormat.RGBA32, false);
				square.SetPixels(new Color[size * size]);
				// For a 200x100 image, size is 200 and the image is placed at (0, 50), leaving 50
				// transparent rows above and below.
				square.SetPixels((size - texture.width) / 2, (size - texture.height) / 2, texture.width, texture.height, texture.GetPixels());
				square.Apply(); square.wrapMode = TextureWrapMode.Clamp;
				UnityEngine.Object.Destroy(texture); texture = square;
			}
			return iconCache[role] = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(.5f, .5f));
		}

		public static void Event(CharacterBody body, string role)
		{
			if (body) Event(body.gameObject, role);
		}
		/// <summary>
		/// Runs only on clients. Roles containing "Voice" resolve per body through VoiceVariants;
		/// for others the shared binding is tried first, then the contract event, because ?: binds
		/// looser than ??.
		/// </summary>
		public static void Event(GameObject emitter, string role)
		{
			if (!NetworkClient.active || !emitter) return;
			var binding = role.Contains("Voice") ? VoiceVariants.Resolve(emitter.GetComponent<CharacterBody>(), role) : VoiceVariants.Shared(role) ?? Contract.events?.FirstOrDefault(e => e.role == role);
			if (binding == null || string.IsNullOrEmpty(binding.eventName)) { Missing("audio:" + role); return; }
			(emitter.GetComponent<AsumaAudio>() ?? emitter.AddComponent<AsumaAudio>()).Play(binding);
		}
		public static void EventAt(Vector3 position, string role)
		{
			if (!NetworkClient.active) return;
			var binding = Contract.events?.FirstOrDefault(e => e.role == role);
			if (binding == null) { Missing("audio:" + role); return; }
			// A temporary emitter at the position carries the sound, destroyed after the event's
			// duration plus 0.2 s, so at least 0.4 s. Only contract events pass the check above,
			// though Event resolves the binding again.
			var go = new GameObject("Asuma detached " + role) { transform = { position = position } };
			Event(go, role);
			UnityEngine.Object.Destroy(go, Mathf.Max(.2f, binding.duration) + .2f);
		}
		public static void Impact(Vector3 position, string role)
		{
			// Server-only broadcast through EffectManager using the defs built in Load; roles
			// missing from the table are ignored without a warning.
			if (NetworkServer.active && networkSounds.TryGetValue(role, out var sound)) EffectManager.SimpleSoundEffect(sound.index, position, true);
		}
		public static GameObject SpawnVfx(string role, Vector3 position, Vector3 direction, float radius, float lifetime)
		{
			var binding = Contract.effects?.FirstOrDefault(e => e.role == role);
			if (binding == null || !effectBundle) { Missing("effect:" + role); return null; }
			var prefab = effectBundle.LoadAsset<GameObject>(binding.prefab);
			if (!prefab) { Missing("effect-prefab:" + binding.prefab); return null; }
			var instance = UnityEngine.Object.Instantiate(prefab, position, Quaternion.LookRotation(direction));
			// A requested radius of 3 with a reference radius of 1.5 doubles the prefab's scale;
			// the reference is floored at 0.01.
			instance.transform.localScale *= radius / Mathf.Max(.01f, binding.referenceRadius);
			UnityEngine.Object.Destroy(instance, lifetime);
			return instance;
		}
	}

	/// <summary>
	/// One per emitter object, tracking live playing ids with expiry times, a voice lock, and a
	/// short queue of deferred lines.
	/// </summary>
	public sealed class AsumaAudio : MonoBehaviour
	{
		sealed class Handle { public uint id; public float until; public string group; }
		readonly List<Handle> playing = new List<Handle>();
		readonly Queue<EventBinding> pendingSpeech = new Queue<EventBinding>();
		float voiceUntil;
		float waveVoiceUntil;

		public void Play(EventBinding binding)
		{
			bool voice = binding.role.Contains("Voice");
			if (voice && Time.time < voiceUntil)
			{
				// Deterministic non-overlap: a terminal-contact line waits for the ordinary target line
				// to end; a second impact does not interrupt either line. At most two distinct lines may
				// queue, so contact can never multiply Asuma speech into a backlog.
				if ((binding.role == "AshVoice" || binding.role == "AwakeningVoice" || binding.role == "StraightLineVoice") &&
					!pendingSpeech.Any(p => p.role == binding.role) && pendingSpeech.Count < 2) pendingSpeech.Enqueue(binding);
				return;
			}
			if (binding.role == "WaveVoice" && Time.time < waveVoiceUntil) return;
			// Sounds are grouped by role substring, so every role containing "Swing" shares the
			// swing group and unmatched roles form their own group.
			string group = voice ? "voice" : binding.role.Contains("Contact") ? "contact" : binding.role.Contains("Swing") ? "swing" : binding.role == "WaveRelease" ? "wave" : binding.role;
			// Expired handles are pruned first so finished sounds do not count toward the group
			// limit.
			playing.RemoveAll(h => h.until <= Time.time);
			var sameGroup = playing.Where(h => h.group == group).ToArray();
			// A non-voice group keeps at most two live sounds: a third stops the oldest with a 40
			// ms fade. Voice skips this because the lock already prevents overlap.
			if (!voice && sameGroup.Length >= 2)
			{
				AkSoundEngine.StopPlayingID(sameGroup[0].id, 40);
				playing.Remove(sameGroup[0]);
			}
			// Wwise posts events against an AkGameObj, so one is added on first use.
			if (!GetComponent<AkGameObj>()) gameObject.AddComponent<AkGameObj>();
			uint id = AkSoundEngine.PostEvent(binding.eventName, gameObject);
			if (voice) Plugin.Instance.Log.LogInfo("ASUMA_SPEECH role=" + binding.role + " playingId=" + id + " realtime=" + Time.realtimeSinceStartup);
			playing.Add(new Handle { id = id, until = Time.time + Mathf.Max(.2f, binding.duration), group = group });
			if (voice)
			{
				// A line with duration 1.5 and no speechDuration locks voice for 1.5 s; the lock
				// is never shorter than 0.2 s.
				voiceUntil = Time.time + Mathf.Max(.2f, binding.speechDuration > 0 ? binding.speechDuration : binding.duration);
				// WaveVoice also has its own 2.5 s cooldown, checked before the group step.
				if (binding.role == "WaveVoice") waveVoiceUntil = Time.time + 2.5f;
			}
		}

		/// <summary>
		/// A dead body silences everything. Otherwise one queued line plays once the lock ends, and
		/// that Play call sets a new lock, so queued lines play in turn.
		/// </summary>
		void Update()
		{
			var body = GetComponent<CharacterBody>();
			if (body && body.healthComponent && !body.healthComponent.alive) { Stop(); return; }
			if (pendingSpeech.Count > 0 && Time.time >= voiceUntil) Play(pendingSpeech.Dequeue());
		}

		void Stop()
		{
			foreach (var h in playing) AkSoundEngine.StopPlayingID(h.id, 100);
			playing.Clear(); pendingSpeech.Clear();
		}
		/// <summary>
		/// Stops tracked sounds and clears the queue so nothing outlives a disabled emitter.
		/// </summary>
		void OnDisable() { Stop(); }
	}

	public static class MovementStats
	{
		/// <summary>
		/// The moveSpeed setter is not public, so a delegate to it is built once through
		/// reflection.
		/// </summary>
		static readonly Action<CharacterBody, float> SetMoveSpeed = (Action<CharacterBody, float>)Delegate.CreateDelegate(typeof(Action<CharacterBody, float>), typeof(CharacterBody).GetProperty("moveSpeed").GetSetMethod(true));
		public static void Install()
		{
			On.RoR2.CharacterBody.RecalculateStats += (orig, body) =>
			{
				orig(body);
				// Applied after the original recalculation, so it multiplies the final speed: 7
				// becomes 8.75.
				if (Awakening.Active(body)) SetMoveSpeed(body, body.moveSpeed * 1.25f);
			};
		}
	}

	/// <summary>
	/// Draws 128-pixel fallback skill icons as distance fields: each pixel takes its distance to
	/// the nearest stroke and is inked when close.
	/// </summary>
	static class NativeIcons
	{
		/// <summary>
		/// Distance from p to the segment ab, projecting p onto the line and clamping t so points
		/// beyond an end measure to that endpoint.
		/// </summary>
		static float Line(Vector2 p, Vector2 a, Vector2 b)
		{
			var ab = b - a;
			float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude);
			return Vector2.Distance(p, a + t * ab);
		}
		public static Sprite Make(string role)
		{
			const int s = 128;
			var tex = new Texture2D(s, s, TextureFormat.RGBA32, false) { name = "Asuma authored " + role, wrapMode = TextureWrapMode.Clamp };
			var pixels = new Color[s * s];
			for (int y = 0; y < s; y++) for (int x = 0; x < s; x++)
			{
				// Maps pixel centres to the range -1..1; pixel 0 maps to about -0.992.
				var p = new Vector2((x + .5f) / s * 2 - 1, (y + .5f) / s * 2 - 1);
				var ink = role == "utility" ? new Color(1, .62f, .25f) : new Color(.72f, .93f, 1);
				float d = 9; // narrative matte + silver wind-blade in the compact RoR icon language
				if (role == "primary" || role == "special")
				{
					float tip = role == "special" ? .77f : .5f;
					d = Mathf.Min(Line(p, new Vector2(-.55f, -.58f), new Vector2(.1f, tip)), Line(p, new Vector2(.05f, -.58f), new Vector2(.65f, tip)));
					d = Mathf.Min(d, Mathf.Abs(Vector2.Distance(p, new Vector2(-.54f, -.53f)) - .13f));
					d = Mathf.Min(d, Mathf.Abs(Vector2.Distance(p, new Vector2(.04f, -.53f)) - .13f));
				}
				else if (role == "secondary" || role == "windwave")
				{
					// Finite local wind arc, not a curtain-colored panel.
					if (Mathf.Abs(Mathf.Atan2(p.x, p.y + .25f) * Mathf.Rad2Deg) < 75f)
					{
						float radius = (p + new Vector2(0, .25f)).magnitude;
						d = Mathf.Min(Mathf.Abs(radius - .72f), Mathf.Abs(radius - .47f));
					}
				}
				else if (role == "utility")
				{
					d = Mathf.Min(Mathf.Abs(Vector2.Distance(p, new Vector2(-.35f, .08f)) - .28f), Mathf.Abs(Vector2.Distance(p, new Vector2(.02f, .31f)) - .32f));
					d = Mathf.Min(d, Mathf.Abs(Vector2.Distance(p, new Vector2(.38f, .06f)) - .27f));
					d = Mathf.Min(d, Line(p, new Vector2(-.18f, -.58f), new Vector2(.08f, -.12f)));
					d = Mathf.Min(d, Line(p, new Vector2(.08f, -.12f), new Vector2(.22f, -.58f)));
				}
				else
				{
					// Any other role gets a vertical bar and an arrow.
					d = Line(p, new Vector2(.5f, -.75f), new Vector2(.5f, .75f));
					d = Mathf.Min(d, Line(p, new Vector2(-.3f, -.6f), new Vector2(-.3f, .55f)));
					d = Mathf.Min(d, Line(p, new Vector2(-.3f, .55f), new Vector2(-.58f, .2f)));
					d = Mathf.Min(d, Line(p, new Vector2(-.3f, .55f), new Vector2(-.02f, .2f)));
				}
				// Pixels where either coordinate exceeds 0.92 form a frame five pixels wide on
				// every edge.
				float border = Mathf.Max(Mathf.Abs(p.x), Mathf.Abs(p.y));
				var bgColor = Color.Lerp(new Color(.035f, .07f, .095f), new Color(.11f, .19f, .23f), (p.y + 1) * .5f);
				if (border > .92f) bgColor = new Color(.24f, .42f, .46f);
				// Full ink where d is at most 0.025, none beyond 0.065, blended smoothly between,
				// which antialiases the strokes.
				pixels[y * s + x] = Color.Lerp(bgColor, ink, 1f - Mathf.SmoothStep(.025f, .065f, d));
			}
			tex.SetPixels(pixels); tex.Apply();
			return Sprite.Create(tex, new Rect(0, 0, s, s), Vector2.one * .5f);
		}
	}

	/// <summary>
	/// Records the position at Awake and snaps back to it every fixed step with zero velocity,
	/// through the motor when the body has one.
	/// </summary>
	public sealed class TestPin : MonoBehaviour
	{
		public Vector3 point;
		void Awake() { point = transform.position; }
		void FixedUpdate()
		{
			var body = GetComponent<CharacterBody>();
			if (body.characterMotor)
			{
				body.characterMotor.Motor.SetPosition(point);
				body.characterMotor.velocity = Vector3.zero;
			}
			else transform.position = point;
		}
	}

	/// <summary>
	/// Snapshot saves the input bank's button states; Apply restores them and, on fixed steps only,
	/// pushes the requested buttons, so press edges advance once per fixed step. body must be set
	/// before either call.
	/// </summary>
	public sealed class TestInput : MonoBehaviour
	{
		public CharacterBody body;
		public Vector3 move, aim = Vector3.forward;
		public bool primary, secondary, utility, special, jump;
		InputBankTest.ButtonState p1, p2, p3, p4, pj;
		/// <summary>
		/// Aim is left unchanged by Clear.
		/// </summary>
		public void Clear() { primary = secondary = utility = special = jump = false; move = Vector3.zero; }
		public void Snapshot() { p1 = body.inputBank.skill1; p2 = body.inputBank.skill2; p3 = body.inputBank.skill3; p4 = body.inputBank.skill4; pj = body.inputBank.jump; }
		public void Apply(bool fixedInput)
		{
			body.inputBank.moveVector = move; body.inputBank.aimDirection = aim; body.SetAimTimer(1);
			body.inputBank.skill1 = p1; body.inputBank.skill2 = p2; body.inputBank.skill3 = p3; body.inputBank.skill4 = p4; body.inputBank.jump = pj;
			if (!fixedInput) return;
			body.inputBank.skill1.PushState(primary); body.inputBank.skill2.PushState(secondary); body.inputBank.skill3.PushState(utility); body.inputBank.skill4.PushState(special); body.inputBank.jump.PushState(jump);
		}
	}
}
