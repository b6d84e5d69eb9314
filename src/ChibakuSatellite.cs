/*
 * Runs one cast of a gravity-sphere ability. On the server, FixedUpdate slides the object from its
 * start point to its target, then scans for enemies, pins each one to a slot on a growing sphere
 * and deals periodic damage. After Compress it lands four crush blows and a shockwave, flings the
 * survivors outward and later destroys the object. On every peer, Start builds a rock shell and
 * LateUpdate animates it, using either a plate look or a layered look (optionally chunked) as
 * chosen by UseLayers when Awake copies it. Both halves follow one timeline of born, Age and
 * compressAt, where compressAt stays -1 until Compress runs; static tuning fields and the mesh
 * cache are shared by all instances.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace PainMod
{
	public sealed class ChibakuSatellite : MonoBehaviour
	{
		/// <summary>
		/// Length of the approach slide in seconds. Before this age the object only moves: Compress
		/// refuses to run, Ground is not frozen, and Formation measures its progress from this
		/// point.
		/// </summary>
		public const float SettleTime = 2.7f;
		/// <summary>
		/// Lower bound of a flying rock's randomised travel time; the upper bound is 2.2 s.
		/// </summary>
		public const float RiseTime = 1.3f;
		public const float RiseHeight = 3.5f;   // 碎石伴随中心缓升的幅度
		/// <summary>
		/// Caster. If it becomes null before compression, FixedUpdate compresses at once.
		/// </summary>
		public CharacterBody owner;
		/// <summary>
		/// Start and end points of the settle slide; `to` is also the base that RiseOffset lifts
		/// from.
		/// </summary>
		public Vector3 from;
		public Vector3 to;
		/// <summary>
		/// Set in Start, so Age counts from the first frame rather than from construction.
		/// </summary>
		public float born;
		/// <summary>
		/// Age at which compression began, or -1 before it. Every `compressAt &gt;= 0f` test in
		/// this class is the compressed/not-compressed switch.
		/// </summary>
		public float compressAt = -1f;
		bool crushed;
		/// <summary>
		/// Latches Release so it runs once, 0.52 s after compression.
		/// </summary>
		bool released;
		/// <summary>
		/// Copied from UseLayers in Awake, so changing the static later never switches a live instance
		/// between the two look paths.
		/// </summary>
		bool layered;
		/// <summary>
		/// Time.time deadlines for the 0.15 s capture scan and the 0.5 s damage tick.
		/// </summary>
		float nextScan;
		float nextTick;
		/// <summary>
		/// Number of crush blows dealt so far, from 0 to 4.
		/// </summary>
		int crushTicks;

		// 球体塑形：解压完成→压缩开始
		public static float RMin = 2.6f;
		/// <summary>
		/// Outer radius of the full sphere; the LayerR fractions and the skin factors are all
		/// multiplied by it.
		/// </summary>
		public static float RMax = 13.5f;
		/// <summary>
		/// Cap on ground rocks in the plate look only; the layered look uses LayeredMaxRocks, or 12
		/// in chunk mode.
		/// </summary>
		public static float MaxRocks = 120f;
		public static float RiseLead = 3f;       // 上升在最长成形时间结束前多少秒开始
		public static float RiseAfter = 4f;      // 上升在最长成形时间结束后多少秒到顶
		public static float RiseTotal = 10f;     // 总计上移量（米）；此后不再上升
		public static float SphereFrom = 0.8f;   // 球表面开始显影的比例
		public static float SphereSkin = 1f;
		public const float CrushTime = 0.42f;  // 压缩收束视觉时长
		public const float BreakAt = 0.32f;    // 碎裂开始
		public static float SnapShake = 4.5f;   // 合拢瞬间的震屏幅度
		public static bool Boom = true;         // 合拢炸响
		/// <summary>
		/// Selects the look path. It is only read in Awake, so a change affects only satellites
		/// created afterwards.
		/// </summary>
		public static bool UseLayers = true;
		/// <summary>
		/// Flight time of a layered-look plate; its flight starts FlyTime seconds before its arrive
		/// time.
		/// </summary>
		public static float FlyTime = 1.5f;
		/// <summary>
		/// Fraction of the flight at which a plate reaches its seat; the remainder plays the dip.
		/// </summary>
		public static float ContactAt = 0.8f;
		/// <summary>
		/// Depth of the post-contact sink, as a fraction of the seat distance.
		/// </summary>
		public static float Dip = 0.07f;
		/// <summary>
		/// Formation fraction from which the layered fill sphere blends to full size and new ground
		/// rocks stop spawning.
		/// </summary>
		public static float LayeredSphereFrom = 0.88f;
		public static float LayeredSkin = 1f;
		public static float OuterSink = 0.95f;       // 最外层的嵌入比例
		public static float FillDark = 0.72f;   // 填充球颜色的起始亮度比例
		public static int LayeredMaxRocks = 70;
		/// <summary>
		/// LayerR, LayerW0 and LayerW1 are indexed together, so they must have the same length. The
		/// windows are formation fractions, and a layer finishes at age 2.8 + LayerW1 ×
		/// ChibakuMaxTime.
		/// </summary>
		public static readonly float[] LayerR = { 0.45f, 0.74f, 1f };     // 内/中/外层半径
		public static readonly float[] LayerW0 = { 0f, 0.3f, 0.6f };       // 三层到位窗口起点
		public static readonly float[] LayerW1 = { 0.3f, 0.6f, 0.9f };     // 三层到位窗口终点
		/// <summary>
		/// Corona quad size as a multiple of the core diameter; CoronaMat builds its texture so the
		/// core edge lands at 1/CoronaSize of the quad.
		/// </summary>
		public static float CoronaSize = 2.8f;
		public static float CoronaAlpha = 1f;
		/// <summary>
		/// The corona starts fading CoronaFadeFrom seconds after settling and is gone CoronaFadeLen
		/// seconds later; with the defaults that is by age 4.15.
		/// </summary>
		public static float CoronaFadeFrom = 0.35f;
		public static float CoronaFadeLen = 1.1f;
		/// <summary>
		/// Only takes effect on the layered path, and only when RockKit supplies chunk meshes.
		/// </summary>
		public static bool UseChunks = false;
		public static float ChunkSkin = 0.95f;
		public static Color ChunkFill = new Color(0.36f, 0.3f, 0.25f, 1f);
		/// <summary>
		/// Chunk count per layer; a layer past the end of the array reuses the last entry.
		/// </summary>
		public static readonly int[] ChunkCount = { 24, 36, 48 };
		/// <summary>
		/// ChunkCover enlarges chunks so neighbours overlap, ChunkFlat squashes them along their
		/// outward axis, and ChunkSink pushes their seat inward by that share of half their size.
		/// </summary>
		public static float ChunkCover = 1.8f;
		public static float ChunkFlat = 0.72f;
		public static float ChunkSink = 0.3f;
		public static readonly string[] CrushLines = { "Suffer", "Judgment", "Justice" };
		/// <summary>
		/// A negative value picks the voice line from the network id; zero or more forces that
		/// index modulo the line count.
		/// </summary>
		public static int CrushLineForce = -1;
		public float Age => Time.time - born;
		/// <summary>
		/// Becomes true 6.5 s after compression; the server destroys the object at 7 s.
		/// </summary>
		public bool Done => compressAt >= 0f && Age > compressAt + 6.5f;

		/// <summary>
		/// Fraction of the maximum formation time spent past settling, frozen at compressAt.
		/// Example: with ChibakuMaxTime 10 and age 7.7 this gives (7.7 − 2.7) / 10 = 0.5.
		/// Mathf.Max(1f, …) keeps the divisor at 1 or more.
		/// </summary>
		public float Formation =>
			Mathf.Clamp01(((compressAt >= 0f ? compressAt : Age) - SettleTime) / Mathf.Max(1f, Tuning.ChibakuMaxTime.Value));
		/// <summary>
		/// The plate look grows as √Formation, so early growth is fast: f 0.25 gives Lerp(2.6,
		/// 13.5, 0.5) = 8.05. The layered look uses the VisR steps instead. During compression the
		/// result is scaled by Squeeze.
		/// </summary>
		public float ShellRadius
		{
			get
			{
				// 离散阶梯层随 f 外推
				float r = layered ? VisR(Formation) : Mathf.Lerp(RMin, RMax, Mathf.Sqrt(Formation));
				if (compressAt >= 0f)
				{
					float c = Mathf.Clamp01((Age - compressAt) / CrushTime);
					r *= Squeeze(c);
				}
				return r;
			}
		}
		// 成形后期的整体上移量；窗口前为 0
		public float RiseOffset(float age)
		{
			if (compressAt >= 0f) age = Mathf.Min(age, compressAt);   // 压缩后不再上升
			float t0 = SettleTime + Tuning.ChibakuMaxTime.Value - RiseLead;
			float t1 = SettleTime + Tuning.ChibakuMaxTime.Value + RiseAfter;
			float up = Mathf.Clamp01((age - t0) / Mathf.Max(0.1f, t1 - t0));
			return RiseTotal * up * up * (3f - 2f * up);
		}
		// 压缩的挤压/弹跳：先微微鼓一下（蓄力），再极快合拢（收缩缓动）
		public static float Squeeze(float c)
		{
			if (c < 0.65f)
			{
				float t = c / 0.65f;
				return 1f + 0.04f * Mathf.Sin(t * Mathf.PI * 0.5f);
			}
			float u = (c - 0.65f) / 0.35f;
			u = u * u * u;
			return Mathf.Lerp(1.04f, 0.5f, u);
		}

		public static float CrumbleFrom = 0.8f;      // 碎裂相对时间开始塌落
		public static float CrumbleLen = 1.4f;       // 塌落到消失的时长
		public static float CrumbleSpread = 1.4f;    // 外散距离
		public static float CrumbleDrop = 6f;        // 下坠速度
		/// <summary>
		/// Plate-look fill radius as a fraction of ShellRadius before the sk blend moves it toward
		/// SphereSkin.
		/// </summary>
		public static float MassFrac = 0.9f;

		/// <summary>
		/// Cached ground point. It is only frozen after a read at or past SettleTime; earlier reads
		/// are recomputed on the next access.
		/// </summary>
		Vector3 ground;
		bool groundKnown;
		// 地面在落成后取一次、之后冻结，省下每帧射线
		Vector3 Ground
		{
			// Casts 200 m down against world geometry and ignores triggers. On a miss it falls
			// back to ChibakuHeight below the current position.
			get
			{
				if (!groundKnown)
				{
					groundKnown = Age >= SettleTime;
					ground = Physics.Raycast(transform.position, Vector3.down, out var h, 200f,
								 LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
						? h.point : transform.position - Vector3.up * Tuning.ChibakuHeight.Value;
				}
				return ground;
			}
		}
		/// <summary>
		/// Next age at which the server logs a height line.
		/// </summary>
		float nextHLog;

		/// <summary>
		/// Static mesh cache filled once by Meshes and shared by all satellites; sRockMat comes
		/// from the last PropMesh call.
		/// </summary>
		internal static Mesh[] sPlate;
		internal static Material sRockMat;
		static Mesh sDense;
		static Material sDenseMat;
		static Vector3 sCentre;
		static bool sBuilt;
		static float sRadius = 1f;    // 原料包围球半径
		static float sShell = 0.76f;  // 原料顶点到中心的平均距离占包围球半径的比例

		/// <summary>
		/// Visual objects and per-instance materials. Everything added to `owned` is destroyed in
		/// OnDestroy.
		/// </summary>
		GameObject core;
		GameObject lens;
		GameObject corona;
		Transform shell;
		Material coreMat;
		/// <summary>
		/// Shared by all satellites and created once by CoronaMat.
		/// </summary>
		static Material coronaMat;
		float nextRock;
		bool roundLogged;
		float nextFillLog;
		bool crushVoiced;
		bool compressFxDone;
		bool waveDone;
		bool breakDone;
		bool snapDone;
		GameObject mass;
		Material massMat;

		/// <summary>
		/// Server-side list of restrained bodies, capped at 30 by Scan. Clients never fill it,
		/// which is why CapturedView has a fallback.
		/// </summary>
		readonly List<CharacterBody> captured = new List<CharacterBody>();
		/// <summary>
		/// Each captured body's unit direction on the sphere; the restrain closure in Scan reads it
		/// every time it is evaluated.
		/// </summary>
		readonly Dictionary<CharacterBody, Vector3> slot = new Dictionary<CharacterBody, Vector3>();
		readonly List<GameObject> owned = new List<GameObject>();
		readonly List<Plate> plates = new List<Plate>();
		readonly List<Transform> denseParts = new List<Transform>();
		readonly List<Rock> rocks = new List<Rock>();
		Color massCol0 = Color.white;
		/// <summary>
		/// One merged mesh per layer in chunk mode; three slots, so CombineLayers handles at most
		/// three layers.
		/// </summary>
		readonly GameObject[] combined = new GameObject[3];
		/// <summary>
		/// Enemy models being squashed by UpdateCrushed after the final blow.
		/// </summary>
		readonly List<Crushed> crushedList = new List<Crushed>();

		/// <summary>
		/// One piece of the shell. arrive is the age at which it seats, sc is the layered or chunk
		/// scale (left at -1 in the plate look, which uses PlateScale), and seat and cscale are set
		/// only for chunks.
		/// </summary>
		sealed class Plate
		{
			public Transform pivot;
			public Vector3 bc;
			public Vector3 dir;
			public Vector3 startOff;
			public Vector3 buckleAxis;
			public Vector3 fallVel;
			public Quaternion q;
			public Quaternion spin;
			public float arrive;
			public float buckle;
			public int layer;
			public bool seated;
			public bool isChunk;
			public Vector3 seat;
			public Vector3 cscale;
			public float sc = -1f;
		}

		/// <summary>
		/// A ground rock flying to the shell; rad is only set in the layered look, while the plate
		/// look targets the live ShellRadius.
		/// </summary>
		sealed class Rock
		{
			public Transform t;
			public Vector3 start;
			public Vector3 dir;
			public float t0;
			public float dur;
			public float size;
			public float rad;
			public Quaternion spin;
			public Vector3 fall;
			public bool seated;
		}

		/// <summary>
		/// Tracks one squashed model: its original scale s0 and the time t0 the squash began.
		/// </summary>
		sealed class Crushed
		{
			public CharacterBody b;
			public Transform m;
			public Vector3 s0;
			public float t0;
			public bool done;
		}

		/// <summary>
		/// Inside window i the radius lerps from the previous layer's radius (RMin for the first)
		/// to LayerR[i] × RMax. Past the last window it holds RMax. The windows must be in
		/// ascending order. Example: f 0.15 is halfway from 2.6 to 6.075, about 4.34.
		/// </summary>
		public static float VisR(float f)
		{
			float r = RMin;
			for (int i = 0; i < LayerR.Length; i++)
			{
				float target = LayerR[i] * RMax;
				// The first window whose end is at or past f decides the radius; an f below that
				// window's start clamps t to 0, returning the previous radius.
				if (f <= LayerW1[i])
				{
					float t = Mathf.Clamp01((f - LayerW0[i]) / Mathf.Max(0.001f, LayerW1[i] - LayerW0[i]));
					return Mathf.Lerp(r, target, t);
				}
				r = target;
			}
			return RMax;
		}

		void Awake()
		{
			// Registration in ChibakuEvent.Live is paired with removal in OnDestroy.
			ChibakuEvent.Live.Add(this);
			// Copied here so the look path is fixed before Start calls BuildLook.
			layered = UseLayers;
		}

		void Start()
		{
			born = Time.time;
			BuildLook();
			RoR2.Util.PlaySound("Play_Pain_S_ChibakuCore", base.gameObject);
		}

		void OnDestroy()
		{
			// Destroys every spawned visual and the per-instance materials. On the server it also
			// releases any bodies still restrained so they are not left pinned. Accessing the
			// corona renderer's material yields its instance copy, leaving the shared coronaMat
			// intact.
			ChibakuEvent.Live.Remove(this);
			foreach (var go in owned)
				if (go) Destroy(go);
			if (coreMat) Destroy(coreMat); if (massMat) Destroy(massMat);
			if (corona) Destroy(corona.GetComponent<Renderer>().material);
			if (NetworkServer.active)
				foreach (var b in captured)
					if (b) PainGravity.Release(b);
		}

		public void Compress()
		{
			// Server only, at most once, and not before settling; the early return keeps
			// compressAt at its first value.
			if (!NetworkServer.active || compressAt >= 0f || Age < SettleTime) return;
			compressAt = Age;
			// The networked compress effect is spawned here; the visual stages themselves run from
			// compressAt in CompressFx.
			EffectManager.SpawnEffect(ChibakuEvent.CompressFx, new EffectData
			{
				origin = transform.position, rootObject = gameObject, genericFloat = 0f,
			}, true);
			Plugin.Log.LogInfo("PAIN_CHIBAKU compress at age=" + Age.ToString("0.0") + " formation="
				+ Formation.ToString("0.00") + " captured=" + captured.Count);
		}

		/// <summary>
		/// Server timeline: slide until SettleTime, then follow the rise curve. Before compression
		/// it scans and ticks damage; after compression it deals the crush blows, then the release,
		/// then destroys the object.
		/// </summary>
		void FixedUpdate()
		{
			if (!NetworkServer.active) return;
			float age = Age;
			if (age < SettleTime)
			{
				// 落成前从起点滑到目标点
				float t = Mathf.Clamp01(age / SettleTime);
				// Blends 70% smoothstep with 30% linear so the slide never stops at the start.
				// Example: t 0.25 gives 0.156 × 0.7 + 0.075 ≈ 0.18.
				t = t * t * (3f - 2f * t) * 0.7f + t * 0.3f;
				transform.position = Vector3.Lerp(from, to, t);
				return;
			}
			transform.position = to + Vector3.up * RiseOffset(age);
			if (age >= nextHLog)
			{
				// Aligns the log to whole seconds, roughly every 2 s.
				nextHLog = Mathf.Floor(age) + 2f;
				Plugin.Log.LogInfo("PAIN_CHIBAKU_H age=" + age.ToString("0.0") + " formation=" + Formation.ToString("0.00")
					+ " rise=" + RiseOffset(age).ToString("0.00") + " y=" + transform.position.y.ToString("0.0")
					+ " captured=" + captured.Count);
			}
			// A lost owner ends the capture phase immediately; this also means owner is set in the
			// capture branch below.
			if (!owner && compressAt < 0f) Compress();
			// Forced compression once the maximum formation time plus the hold time has elapsed.
			if (compressAt < 0f && age >= SettleTime + Tuning.ChibakuMaxTime.Value + Tuning.ChibakuHoldTime.Value) Compress();
			if (compressAt < 0f)
			{
				if (Time.time >= nextScan)
				{
					nextScan = Time.time + 0.15f;
					Scan();
				}
				if (Time.time >= nextTick)
				{
					// A tick every 0.5 s at half the configured tick damage, using one crit roll
					// shared by all captured bodies.
					nextTick = Time.time + 0.5f;
					bool crit = owner.RollCrit();
					foreach (var b in captured)
					{
						if (!b || !b.healthComponent || !b.healthComponent.alive || !b.mainHurtBox) continue;
						Combat.Source = "C.field";
						Combat.Deal(owner, b.mainHurtBox, b.corePosition, Tuning.ChibakuTickDamage.Value * 0.5f, 0.3f, crit,
							Vector3.zero, DamageType.Generic, null, DamageColorIndex.Default, DamageSource.Special);
						// Bosses and champions get a short slow on each tick.
						if (b.isBoss || b.isChampion)
						{
							if (RoR2Content.Buffs.Slow80) b.AddTimedBuff(RoR2Content.Buffs.Slow80, 0.7f);
						}
					}
				}
			}
			else
			{
				// Blows land at 0.105, 0.21, 0.315 and 0.42 s after compression, the last matching
				// CrushTime. At most one blow fires per step, so a long step delays the next blow
				// rather than skipping it.
				if (crushTicks < 4 && age >= compressAt + 0.105f * (crushTicks + 1)) Crush();
				// Release waits 0.1 s past CrushTime, so the fourth blow and its shockwave land
				// first.
				if (!released && age >= compressAt + CrushTime + 0.1f)
				{
					released = true;
					Release();
				}
				if (age >= compressAt + 7f) NetworkServer.Destroy(gameObject);
			}
		}

		// 捕获范围内的敌人，各自分配一个球面槽位
		void Scan()
		{
			if (!owner) return;
			float rad = Tuning.ChibakuRadius.Value;
			var c = transform.position;
			var g = Ground;
			foreach (var b in CharacterBody.readOnlyInstancesList)
			{
				if (captured.Count >= 30) return;
				if (!b || captured.Contains(b) || !Combat.TargetBody(b, owner)) continue;
				var p = b.corePosition;
				if (new Vector2(p.x - c.x, p.z - c.z).magnitude > rad || p.y < g.y - 20f || p.y > c.y + rad * 0.6f) continue;
				var toOwner = owner ? Aim.Flat(owner.corePosition - c) : Vector3.zero;
				// Slot direction mixes a random sphere point with pulls toward the owner's side,
				// downward, and toward the body's own side, so victims bunch on the lower
				// owner-facing half.
				var dir = (UnityEngine.Random.onUnitSphere + toOwner * 0.75f + Vector3.down * 0.45f + Aim.Flat(p - c) * 0.5f).normalized;
				slot[b] = dir.normalized;
				// Copies for the closure. While this satellite exists, the closure's target is
				// centre + slot × (ShellRadius, tightened to 90% once compressing, + a quarter of
				// the body's radius). Once the satellite is destroyed it returns the body's own
				// position.
				var self = this;
				var body = b;
				// The restraint expires after 60 s of fixed time; a body is only recorded when
				// Restrain accepts it.
				if (PainGravity.Restrain(owner, b, () =>
					{
						if (!self) return body.corePosition;
						return self.transform.position + self.slot[body]
							* (self.ShellRadius * (self.compressAt >= 0f ? 0.9f : 1f) + (body ? body.radius : 1f) * 0.25f);
					}, Time.fixedTime + 60f, DamageSource.Special, "C", captured.Count))
				{
					captured.Add(b);
				}
			}
		}

		// 压缩的四次打击；最后一次附带冲击波
		void Crush()
		{
			crushTicks++;
			crushed = true;
			float f = Formation;
			float coef = Tuning.ChibakuCrushDamage.Value * (0.4f + 0.6f * f) * 0.25f;
			// One crit roll per blow, shared by all victims of that blow.
			bool crit = owner && owner.RollCrit();
			int hits = 0;
			if (owner)
			{
				foreach (var b in captured)
				{
					if (!b || !b.healthComponent || !b.healthComponent.alive || !b.mainHurtBox) continue;
					Combat.Source = "C.crush";
					// The fourth blow uses a proc coefficient of 1, the others 0.5; hits counts
					// successful Deal calls.
					if (Combat.Deal(owner, b.mainHurtBox, b.corePosition, coef, crushTicks == 4 ? 1f : 0.5f, crit,
							Vector3.zero, DamageType.Generic, null, DamageColorIndex.Default, DamageSource.Special))
						hits++;
				}
				if (crushTicks < 4)
				{
					Plugin.Log.LogInfo("PAIN_CHIBAKU crush blow " + crushTicks + " hits=" + hits);
					return;
				}
				// Captured bodies are excluded from the shockwave so they are not hit twice by the
				// final blow.
				var skip = new HashSet<HealthComponent>();
				foreach (var b in captured)
					if (b && b.healthComponent) skip.Add(b.healthComponent);
				Combat.Source = "C.wave";
				// The wave reaches ShellRadius × 2.6 + 6 and deals 35% of a full blow's
				// coefficient × 4. Example at formation 1: the radius is 2.6 × 13.5 × 0.5 + 6 ≈
				// 23.6 under full Squeeze.
				hits += Combat.Blast(owner, transform.position, ShellRadius * 2.6f + 6f, coef * 4f * 0.35f, 0.5f, 2400f,
					DamageType.Generic, skip, gameObject, 0.4f, DamageSource.Special, false);
			}
			Plugin.Log.LogInfo("PAIN_CHIBAKU crush formation=" + f.ToString("0.00") + " coef=" + (coef * 4f).ToString("0.0")
				+ " captured=" + captured.Count + " hits=" + hits);
		}

		// 放开被困者，幸存者向外弹开
		void Release()
		{
			int alive = 0;
			var c = transform.position;
			foreach (var b in captured)
			{
				if (!b) continue;
				PainGravity.Release(b);
				if (owner && b.healthComponent && b.healthComponent.alive)
				{
					alive++;
					var d = b.corePosition - c;
					d.y = 0f;
					// A body almost directly above or below the centre has no horizontal
					// direction, so a random-signed x axis is used instead.
					d = d.sqrMagnitude > 0.01f ? d.normalized : UnityEngine.Random.insideUnitCircle.normalized.x * Vector3.right;
					PainGravity.Repel(owner, b, (d + Vector3.down * 0.3f).normalized * 22f, 0.8f, 0.5f, DamageSource.Special, "C.wave", true);
				}
			}
			Plugin.Log.LogInfo("PAIN_CHIBAKU released survivors=" + alive + "/" + captured.Count);
		}

		/// <summary>
		/// Loads the shared plate and dense meshes once. sBuilt is set before loading, so a missing
		/// model is not retried.
		/// </summary>
		public static void Meshes()
		{
			if (sBuilt) return;
			sBuilt = true;
			if (Media.HasModel("Meteo02"))
			{
				int n = Media.Model("Meteo02").meshes.Length;
				sPlate = new Mesh[n];
				Bounds b = default;
				for (int i = 0; i < n; i++)
				{
					sPlate[i] = Rigs.PropMesh("Meteo02", i, out sRockMat);
					if (i == 0) b = sPlate[i].bounds; else b.Encapsulate(sPlate[i].bounds);
				}
				sCentre = b.center;
				// Uses the union bounds' x extent as the bounding radius, floored at 0.01 so later
				// divisions stay finite.
				sRadius = Mathf.Max(0.01f, b.extents.x);
				// 外壳占包围球的平均比例：与球面的平均比
				double s = 0; int cnt = 0;
				foreach (var pm in sPlate)
					foreach (var vv in pm.vertices) { s += (vv - sCentre).magnitude; cnt++; }
				if (cnt > 0) sShell = Mathf.Clamp((float)(s / cnt) / sRadius, 0.4f, 1f);
			}
			if (Media.HasModel("Meteo01")) sDense = Rigs.PropMesh("Meteo01", 0, out sDenseMat);
		}

		// 日冕：面向相机的径向散射纹理，核心处衔接后向外展开
		static Material CoronaMat()
		{
			if (coronaMat) return coronaMat;
			var tex = new Texture2D(256, 256, TextureFormat.RGBA32, true)
				{ wrapMode = TextureWrapMode.Clamp, name = "PainChibakuCorona" };
			var px = new Color[256 * 256];
			float coreR = 1f / CoronaSize * 1.02f;   // 归一化核心半径（日冕框边为 1.0），外展在此处衔接
			// The fixed seed gives the same ray phases each run.
			var rng = new System.Random(7);
			float[] ph = new float[6];
			float[] fr = { 5f, 7f, 11f, 13f, 19f, 23f };   // 不等倍频：径向丝状射线（非同心圆）
			for (int k = 0; k < 6; k++) ph[k] = (float)rng.NextDouble() * 6.283f;
			for (int y = 0; y < 256; y++)
				for (int x = 0; x < 256; x++)
				{
					float u = ((x + .5f) / 256f) * 2f - 1f, v = ((y + .5f) / 256f) * 2f - 1f;
					float r = Mathf.Sqrt(u * u + v * v);
					float a = Mathf.Atan2(v, u);
					float o = Mathf.Max(0f, r - coreR);
					float r1 = Mathf.Exp(-o / 0.03f) * 0.85f;     // 内日冕：窄而亮
					float r2 = Mathf.Exp(-o / 0.1f) * 0.6f;       // 外日冕：柔散光晕
					float r3 = Mathf.Exp(-o / 0.22f) * 0.15f;     // 长尾散射
					float ray = 0f;
					for (int k = 0; k < 6; k++) ray += Mathf.Sin(a * fr[k] + ph[k]);
					// The six sines sum to between -6 and 6; dividing by 3.2 and remapping around
					// 0.5 clamps the peaks to full rays.
					ray = Mathf.Clamp01(ray / 3.2f * .5f + .5f);
					float ra = Mathf.Pow(ray, 3f) * Mathf.Exp(-o / 0.25f) * 0.28f;   // 光晕内的射线
					float al = r < coreR ? 1f : Mathf.Clamp01(r1 + r2 + r3 + ra);
					al *= Mathf.Clamp01((1f - r) / 0.12f);   // 贴近框边淡出
					px[y * 256 + x] = new Color(1f, 1f, 1f, al);
				}
			// Apply(true) also generates the mip chain.
			tex.SetPixels(px); tex.Apply(true);
			coronaMat = Fx.Additive(tex);
			coronaMat.SetColor("_TintColor", new Color(0.86f, 0.93f, 1f, 1f));
			return coronaMat;
		}
		/// <summary>
		/// Keeps the corona quad on the core, facing the camera with a slow 5°/s roll. It is hidden
		/// once compressing, when faded, when the core is inactive, or when there is no camera.
		/// </summary>
		void Corona(float age, float cs)
		{
			if (!corona) return;
			var cam = Fx.Cam();
			bool comp = compressAt >= 0f;
			float vis = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((age - SettleTime - CoronaFadeFrom) / CoronaFadeLen));
			bool show = core && core.activeInHierarchy && !comp && vis > 0.01f && cam;
			corona.SetActive(show);
			if (!show) return;
			var cc = core.transform.position;
			var tocam = (cc - cam.transform.position).normalized;
			float R = cs * 0.5f;
			corona.transform.position = cc + tocam * R * 0.6f;   // 放在核心前方
			corona.transform.rotation = cam.transform.rotation * Quaternion.AngleAxis(age * 5f, Vector3.forward);
			// The quad is R × 2 × CoronaSize across, so the core radius R lands at the texture's
			// coreR.
			corona.transform.localScale = Vector3.one * R * 2f * CoronaSize;
			var rr = corona.GetComponent<Renderer>();
			if (rr) rr.material.SetColor("_TintColor", new Color(0.86f, 0.93f, 1f, CoronaAlpha * vis));

		}

		// 原料件大小按半径求值
		float PlateScale(float R) { return R / (sRadius * sShell); }
		/// <summary>
		/// Called from Start on every peer. It builds the core, the fill mass, the corona (before
		/// the shell), the optional lens and the shell root, then one of the chunk, layered or
		/// plate builders, and finally the dense parts. An exception is logged, leaving the look
		/// partly built.
		/// </summary>
		void BuildLook()
		{
			try
			{
				// 球心黑核：不透明材质并关掉高光
				coreMat = new Material(Shader.Find("Hopoo Games/Deferred/Standard")
										 ?? Shader.Find("Standard"));
				coreMat.color = Color.black;
				if (coreMat.HasProperty("_SpecularStrength")) coreMat.SetFloat("_SpecularStrength", 0f);
				if (coreMat.HasProperty("_Smoothness")) coreMat.SetFloat("_Smoothness", 0f);
				core = GameObject.CreatePrimitive(PrimitiveType.Sphere);
				// The primitives' colliders are removed so the visuals do not block anything.
				UnityEngine.Object.Destroy(core.GetComponent<Collider>());
				core.transform.SetParent(transform, false);
				core.GetComponent<Renderer>().sharedMaterial = coreMat;
				owned.Add(core);
				// 填充球：走过的部分充满
				Meshes();
				mass = GameObject.CreatePrimitive(PrimitiveType.Sphere);
				UnityEngine.Object.Destroy(mass.GetComponent<Collider>());
				mass.name = "accretedMass";
				owned.Add(mass);
				// When the rock material exists, the fill copies it, tiled 4×3 and darkened to
				// 80%; otherwise it reuses the black core material.
				if (sRockMat)
				{
					massMat = new Material(sRockMat);
					massMat.mainTextureScale = new Vector2(4f, 3f);
					massMat.color = massMat.color * 0.8f;
				}
				mass.GetComponent<Renderer>().sharedMaterial = massMat ? massMat : coreMat;
				// Hidden until LateUpdate gives it a size.
				mass.SetActive(false);

				// 日冕：必须在外壳之前生成
				corona = Fx.Quad(transform, CoronaMat(), "corona");
				owned.Add(corona);
				var lensMat = PainFx.Distort;
				if (lensMat) lens = PainFx.MeshObj(transform, PainFx.Sphere, lensMat, "lens");

				var root = new GameObject("shell").transform;
				root.SetParent(transform, false);
				this.shell = root;

				// Repeat call is harmless: the sBuilt guard returns at once.
				Meshes();
				// Chunks need layered, UseChunks and a chunk kit. Otherwise layers or plates are
				// built, both needing the plate meshes.
				if (layered && UseChunks && RockKit.Chunks != null && RockKit.Chunks.Length > 0)
				{
					BuildChunks();
				}
				else if (sPlate != null && layered)
				{
					BuildLayers();
				}
				else if (sPlate != null)
				{
					// 每块原料一个 pivot，按打乱的顺序依次到位
					var quats = new[] { Quaternion.identity, Quaternion.Euler(0, 180f, 0) };
					var order = new List<int>();
					int n = sPlate.Length;
					for (int i = 0; i < quats.Length * n; i++) order.Add(i);
					var rnd = new System.Random(11);
					for (int i = order.Count - 1; i > 0; i--)
					{
						int j = rnd.Next(i + 1);
						int t = order[i]; order[i] = order[j]; order[j] = t;
					}
					// Arrivals are spaced evenly from age 2.8. Example with 10 meshes and
					// ChibakuMaxTime 10: 20 plates over 7.2 s arrive every 0.36 s.
					float span = Tuning.ChibakuMaxTime.Value * 0.72f;   // 全部原料在 0.72×最长成形时间内到位
					for (int k = 0; k < order.Count; k++)
					{
						int code = order[k];
						int q = code / n, p = code % n;
						var mesh = sPlate[p];
						var bc = mesh.bounds.center;
						var pivot = new GameObject("plate" + code).transform;
						pivot.SetParent(root, false);
						var m = new GameObject("mesh");
						m.transform.SetParent(pivot, false);
						m.AddComponent<MeshFilter>().sharedMesh = mesh;
						var rr = m.AddComponent<MeshRenderer>();
						rr.sharedMaterial = sRockMat;
						var dir = (bc - sCentre).normalized;   // 模型空间方向
						var qq = quats[q];
						var worldDir = qq * dir;
						// Launch offset is the horizontal part of the plate's direction. If that
						// points back toward the owner (dot below 0.1), it is bent away from the
						// owner so plates rise on the far side.
						var away = new Vector3(worldDir.x, 0f, worldDir.z);
						away = away.sqrMagnitude > 0.01f ? away.normalized : Vector3.right;
						// 起飞位置偏向远离施法者的一侧
						var ownerDir = owner ? new Vector3(transform.position.x - owner.corePosition.x,
														   0f, transform.position.z - owner.corePosition.z)
											 : Vector3.zero;
						if (ownerDir.sqrMagnitude > 0.01f)
						{
							ownerDir.Normalize();
							if (Vector3.Dot(away, ownerDir) < 0.1f) away = (away + ownerDir * 1.4f).normalized;
						}
						plates.Add(new Plate
						{
							pivot = pivot, bc = bc, dir = worldDir, q = qq,
							spin = UnityEngine.Random.rotation,
							arrive = 2.8f + k * span / order.Count,
							startOff = away * UnityEngine.Random.Range(12f, 30f),
							buckle = UnityEngine.Random.Range(0.12f, 0.3f),
							buckleAxis = UnityEngine.Random.onUnitSphere,
							fallVel = worldDir * UnityEngine.Random.Range(4f, 9f) + Vector3.up * UnityEngine.Random.Range(1f, 5f),
						});
						// Pivots start inactive; LateUpdate enables each one when its flight
						// begins.
						pivot.gameObject.SetActive(false);
					}
				}
				// Two dense copies turned 180° apart are built for either look; only the plate
				// look shows them.
				if (sDense)
					foreach (var q in new[] { Quaternion.identity, Quaternion.Euler(0, 180f, 0) })
					{
						var pivot = new GameObject("dense").transform;
						pivot.SetParent(root, false);
						pivot.localRotation = q;
						var m = new GameObject("mesh");
						m.transform.SetParent(pivot, false);
						m.AddComponent<MeshFilter>().sharedMesh = sDense;
						m.AddComponent<MeshRenderer>().sharedMaterial = sDenseMat ? sDenseMat : sRockMat;
						denseParts.Add(pivot);
						pivot.gameObject.SetActive(false);
					}
			}
			catch (System.Exception ex) { Plugin.Log.LogWarning("PAIN_CHIBAKU look " + ex.Message); }
		}
		// 离散阶梯：三层随 f 外推；每层子件打乱顺序，在该层窗口内依次到位
		void BuildLayers()
		{
			// Per layer: a random tilt, with a 67° yaw step so layers do not line up, two turned
			// copies of each plate mesh, a shuffle with seed 11, and a fixed scale sc mapping the
			// mean surface to LayerR × RMax.
			int n = sPlate.Length;
			var rnd = new System.Random(11);
			float span = Tuning.ChibakuMaxTime.Value;
			var ownerDir = owner ? new Vector3(transform.position.x - owner.corePosition.x, 0f,
											   transform.position.z - owner.corePosition.z) : Vector3.zero;
			if (ownerDir.sqrMagnitude > 0.01f) ownerDir.Normalize();
			for (int layer = 0; layer < LayerR.Length; layer++)
			{
				// 每层随机倾斜，三层不对齐
				var tilt = Quaternion.Euler((float)rnd.NextDouble() * 40f - 20f,
											layer * 67f + (float)rnd.NextDouble() * 30f,
											(float)rnd.NextDouble() * 40f - 20f);
				var qs = new[] { tilt, tilt * Quaternion.Euler(0, 180f, 0) };
				var order = new List<int>();
				for (int i = 0; i < 2 * n; i++) order.Add(i);
				for (int i = order.Count - 1; i > 0; i--)
				{
					int j = rnd.Next(i + 1); int t = order[i]; order[i] = order[j]; order[j] = t;
				}
				// Example with sRadius 1 and sShell 0.76: layer 1 gives 0.74 × 13.5 / 0.76 ≈
				// 13.14.
				float sc = LayerR[layer] * RMax / Mathf.Max(0.01f, sRadius * sShell);
				for (int k = 0; k < order.Count; k++)
				{
					int code = order[k];
					int q = code / n, p = code % n;
					var mesh = sPlate[p];
					var bc = mesh.bounds.center;
					var pivot = new GameObject("plate" + layer + "_" + code).transform;
					pivot.SetParent(shell, false);
					var m = new GameObject("mesh");
					m.transform.SetParent(pivot, false);
					m.AddComponent<MeshFilter>().sharedMesh = mesh;
					m.AddComponent<MeshRenderer>().sharedMaterial = sRockMat;
					var dir = qs[q] * (bc - sCentre).normalized;
					var away = new Vector3(dir.x, 0f, dir.z);
					away = away.sqrMagnitude > 0.01f ? away.normalized : Vector3.right;
					if (ownerDir.sqrMagnitude > 0.01f && Vector3.Dot(away, ownerDir) < 0.1f)
						away = (away + ownerDir * 1.4f).normalized;
					// Arrivals use (k + 1) / count, so the last plate lands exactly at the
					// window's end. Example: layer 0 with 20 plates and ChibakuMaxTime 10 puts the
					// first at 2.8 + 0.015 × 10 = 2.95 s.
					float arrive = Mathf.Lerp(LayerW0[layer], LayerW1[layer], (k + 1f) / order.Count);
					plates.Add(new Plate
					{
						pivot = pivot, bc = bc, dir = dir, q = qs[q], sc = sc,
						spin = UnityEngine.Random.rotation, arrive = 2.8f + arrive * span,
						startOff = away * UnityEngine.Random.Range(12f, 30f),
						buckle = UnityEngine.Random.Range(0.12f, 0.3f),
						buckleAxis = UnityEngine.Random.onUnitSphere,
						fallVel = dir * UnityEngine.Random.Range(4f, 9f) + Vector3.up * UnityEngine.Random.Range(1f, 5f),
						layer = layer,
					});
					pivot.gameObject.SetActive(false);
				}
			}
			// Base fill colour, later brightened from FillDark toward full as the fill completes.
			if (massMat) massCol0 = massMat.color;
			Plugin.Log.LogInfo("PAIN_CHIBAKU v8 layers=" + LayerR.Length + " plates=" + plates.Count + " perLayer=" + (2 * n));
		}

		// chunks 模式：每层按球面均匀方向铺放碎块
		void BuildChunks()
		{

			// Separate seed 13. Each layer spreads n directions evenly over a randomly tilted
			// sphere, shuffles their arrival order, and gives each chunk a random mesh scaled to a
			// common size.
			var rnd = new System.Random(13);
			float span = Tuning.ChibakuMaxTime.Value;
			var chunks = RockKit.Chunks;
			var ownerDir = owner ? new Vector3(transform.position.x - owner.corePosition.x, 0f,
											   transform.position.z - owner.corePosition.z) : Vector3.zero;
			if (ownerDir.sqrMagnitude > 0.01f) ownerDir.Normalize();
			for (int layer = 0; layer < LayerR.Length; layer++)
			{
				int n = ChunkCount[Mathf.Min(layer, ChunkCount.Length - 1)];
				float R = LayerR[layer] * RMax;
				var tilt = Quaternion.Euler((float)rnd.NextDouble() * 360f, (float)rnd.NextDouble() * 360f, 0f);
				var order = new List<int>();
				for (int i = 0; i < n; i++) order.Add(i);
				for (int i = order.Count - 1; i > 0; i--)
				{
					int j = rnd.Next(i + 1); int t = order[i]; order[i] = order[j]; order[j] = t;
				}
				// 碎块尺寸：按该层面积均分到 n 块的覆盖长度
				float chunkSize = R * Mathf.Sqrt(4f / n) * ChunkCover;
				for (int k = 0; k < n; k++)
				{
					int code = order[k];
					// Fibonacci 球面均匀方向
					float z = 1f - 2f * (code + 0.5f) / n;
					float rr = Mathf.Sqrt(Mathf.Max(0f, 1f - z * z));
					float phi = code * 2.39996f;
					var dir = tilt * new Vector3(Mathf.Cos(phi) * rr, z, Mathf.Sin(phi) * rr);
					// A small random jitter breaks up the regular lattice pattern.
					dir = (dir + UnityEngine.Random.insideUnitSphere * 0.06f).normalized;
					var mesh = chunks[rnd.Next(chunks.Length)];
					{
						// Dividing the bounding diagonal by about √3 gives 1 for a unit cube.
						// sizeE then brings every mesh to chunkSize with ±15% jitter.
						float extent = Mathf.Max(0.05f, mesh.bounds.size.magnitude / 1.73f);
						float sizeE = chunkSize / extent * (0.85f + 0.3f * (float)rnd.NextDouble());
						var pivot = new GameObject("chunk" + layer + "_" + code).transform;
						pivot.SetParent(shell, false);
						var m = new GameObject("mesh");
						m.transform.SetParent(pivot, false);
						m.AddComponent<MeshFilter>().sharedMesh = mesh;
						m.AddComponent<MeshRenderer>().sharedMaterial = sRockMat ? sRockMat : RockKit.Mat;
						var away = new Vector3(dir.x, 0f, dir.z);
						away = away.sqrMagnitude > 0.01f ? away.normalized : Vector3.right;
						if (ownerDir.sqrMagnitude > 0.01f && Vector3.Dot(away, ownerDir) < 0.1f)
							away = (away + ownerDir * 1.4f).normalized;
						float arrive = Mathf.Lerp(LayerW0[layer], LayerW1[layer], (k + 1f) / n);
						// The chunk looks along its outward direction, with a random roll. Near
						// the poles, forward replaces up so LookRotation stays defined.
						var qq = Quaternion.LookRotation(dir, Mathf.Abs(dir.y) > 0.95f ? Vector3.forward : Vector3.up)
										 * Quaternion.AngleAxis((float)rnd.NextDouble() * 360f, Vector3.forward);   // 朝外对齐 + 绕自轴随机
						// Chunks fly without the upward kick plates get. sc here is only a dust
						// size for SeatDust. The seat is sunk inward by ChunkSink of half the
						// chunk's size, and cscale flattens the chunk along its outward z axis.
						plates.Add(new Plate
						{
							pivot = pivot, bc = Vector3.zero, dir = dir, q = qq,
							spin = UnityEngine.Random.rotation, arrive = 2.8f + arrive * span,
							startOff = away * UnityEngine.Random.Range(12f, 30f),
							buckle = UnityEngine.Random.Range(0.12f, 0.3f),
							buckleAxis = UnityEngine.Random.onUnitSphere,
							fallVel = dir * UnityEngine.Random.Range(4f, 9f),
							layer = layer, sc = sizeE * extent * 0.3f, isChunk = true,
							seat = dir * (R - sizeE * extent * 0.5f * ChunkSink),
							cscale = new Vector3(sizeE, sizeE, sizeE * ChunkFlat),
						});
						pivot.gameObject.SetActive(false);
					}
				}
			}
			Plugin.Log.LogInfo("PAIN_CHIBAKU v8 chunks layers=" + LayerR.Length + " pieces=" + plates.Count);
		}
		// 每层落成后合并为一个网格
		void CombineLayers(float age, int closed, float sk, bool comp)
		{
			for (int layer = 0; layer < combined.Length && layer < LayerR.Length; layer++)
			{
				if (!comp && age >= 2.8f + LayerW1[layer] * Tuning.ChibakuMaxTime.Value + 0.05f
							 && (layer < LayerR.Length - 1 || sk >= 1f) && combined[layer] == null)
				{
					var list = new List<CombineInstance>();
					var inv = shell.worldToLocalMatrix;
					foreach (var pl in plates)
					{
						if (!pl.isChunk || pl.layer != layer || !pl.pivot) continue;
						var m = pl.pivot.GetChild(0);
						var mf = m.GetComponent<MeshFilter>();
						if (!mf || !mf.sharedMesh) continue;
						// inv × localToWorld puts each chunk into the shell's local space, so the
						// merged object, parented to the shell, turns with it.
						list.Add(new CombineInstance { mesh = mf.sharedMesh, transform = inv * m.localToWorldMatrix });
					}
					if (list.Count == 0) continue;
					var cm = new Mesh();
					// 32-bit indices let a merged layer exceed 65,535 vertices.
					cm.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
					cm.CombineMeshes(list.ToArray(), true, true);
					cm.RecalculateBounds();
					var go = new GameObject("layer" + layer);
					go.transform.SetParent(shell, false);
					go.AddComponent<MeshFilter>().sharedMesh = cm;
					go.AddComponent<MeshRenderer>().sharedMaterial = sRockMat ? sRockMat : RockKit.Mat;
					combined[layer] = go;
					owned.Add(go);
				}
				if (combined[layer] != null)
				{
					// Same retire rule as in LayeredLook: hidden once two newer layers have
					// closed, or one newer layer plus a full fill.
					bool retired = layer + 2 < closed || (layer + 1 < closed && sk >= 1f);
					combined[layer].SetActive(!comp && !retired);
				}
			}
		}
		// 当前填充球半径：落位中的层之内，最后向整球半径收束
		float FillRadius(float age, float f)
		{
			// c becomes the first window whose end is at or past f, capped at the last layer.
			int c = 0;
			while (c < LayerR.Length - 1 && f > LayerW1[c]) c++;
			float prev = LayerW0[c], span = LayerW1[c] - LayerW0[c];
			float t = Mathf.Clamp01((f - prev) / Mathf.Max(0.001f, span));
			// In the first window the fill grows from the core size to 85% of the inner layer.
			// Afterwards it sits at 88% of the layer just completed. From LayeredSphereFrom on it blends
			// toward the full skin radius. Example with LayeredSkin at 1: f 0.94 gives 0.74 × 13.5 ×
			// 0.88 ≈ 8.79, lerped halfway to 13.5, about 11.15.
			float last = c == 0 ? Mathf.Lerp(0.6f, LayerR[0] * RMax * 0.85f, Mathf.Pow(t, 0.7f))
								: LayerR[c - 1] * RMax * 0.88f;
			float ss = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((f - LayeredSphereFrom) / (1f - LayeredSphereFrom)));
			// The target radius uses ChunkSkin in chunk mode and LayeredSkin otherwise.
			return Mathf.Lerp(last, RMax * (UseChunks ? ChunkSkin : LayeredSkin), ss);
		}
		/// <summary>
		/// Per-frame layered look: it sizes the fill, flies each plate or chunk from the ground to
		/// its seat, retires layers hidden inside the fill, spawns and moves ground rocks, and
		/// plays the crush and crumble. The shell spins, so world offsets are rotated into shell
		/// space with ishell.
		/// </summary>
		void LayeredLook(float age, float f, Vector3 c, bool comp, float ca)
		{
			var g = Ground;
			var ishell = shell ? Quaternion.Inverse(shell.rotation) : Quaternion.identity;
			// kick ramps 0→1 over CrushTime. cr is the time since the break. col ramps the crumble
			// shrink from 0 to 1 over CrumbleLen, starting CrumbleFrom after the break.
			float kick = comp ? Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(ca / CrushTime)) : 0f;
			float cr = comp ? Mathf.Max(0f, ca - BreakAt) : 0f;
			float col = Mathf.Clamp01((cr - CrumbleFrom) / CrumbleLen);
			float ss = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((f - LayeredSphereFrom) / (1f - LayeredSphereFrom)));
			float sq = comp ? Squeeze(Mathf.Clamp01(ca / CrushTime)) : 1f;   // 填充球走同一条收缩曲线

			// 填充球：碎裂后不留残影
			if (mass)
			{
				// The fill has zero size before settling and from the break on.
				float fr = age < SettleTime || (comp && ca > BreakAt) ? 0f
						 : FillRadius(age, f) * sq;
				mass.transform.position = c;
				mass.transform.localScale = Vector3.one * fr * 2f;
				mass.transform.rotation = Quaternion.identity;   // 填充球不旋转
				if (Combat.Trace != null && Time.time >= nextFillLog)
				{
					nextFillLog = Time.time + 0.5f;
					Combat.Trace("CHIB_FILL age=" + age.ToString("0.0") + " f=" + f.ToString("0.00")
						+ " fillR=" + fr.ToString("0.00") + " visR=" + VisR(f).ToString("0.00")
						+ " rotEuler=" + mass.transform.rotation.eulerAngles.ToString("0.0")
						+ " active=" + mass.activeSelf);
				}
				mass.SetActive(fr > 0.01f && (!comp || ca < BreakAt));
				if (massMat)
				{
					// Chunk mode uses a flat fill colour; otherwise the fill brightens from
					// FillDark toward its base colour as ss rises.
					massMat.color = UseChunks
						? ChunkFill
						: massCol0 * Mathf.Lerp(FillDark, 1f, ss);
					if (UseChunks && massMat.mainTextureScale.x > 1.5f) massMat.mainTextureScale = new Vector2(1.2f, 1f);
				}
			}

			// Counts layers whose window has ended; layers close in order because the windows are
			// ascending.
			int closed = 0;
			for (int i = 0; i < LayerR.Length; i++)
				if (age >= 2.8f + LayerW1[i] * Tuning.ChibakuMaxTime.Value) closed = i + 1;   // 已落成的层数
			foreach (var pl in plates)
			{
				if (!pl.pivot) continue;
				float t0 = pl.arrive - FlyTime;
				// Layers two behind the newest closed one are hidden. The one directly behind is
				// also hidden once the fill is full, unless compressing. Example: with closed 3,
				// layer 0 is gone, and layer 1 only when ss reaches 1.
				bool gone = pl.layer + 2 < closed || (pl.layer + 1 < closed && ss >= 1f && !comp);
				if (age < t0 || gone || (pl.isChunk && !comp && combined[pl.layer] != null))
				{
					pl.pivot.gameObject.SetActive(false);
					continue;
				}
				// Everything disappears 2.52 s into the compression.
				pl.pivot.gameObject.SetActive(!comp || ca <= 2.52f);
				// On compression, a piece still in flight jumps to its seat (loc 1), so the crush
				// plays from a closed shell.
				float loc = comp && age < pl.arrive ? 1f : Mathf.Clamp01((age - t0) / FlyTime);
				// The flight reaches the seat at ContactAt of its time; the rest of the time is the
				// dip.
				float u = Mathf.Clamp01(loc / ContactAt);
				float eu = u * u * (3f - 2f * u);
				// Example: loc 0.9 with ContactAt 0.8 is halfway through the dip, giving sin(π/2)
				// = 1, so the seat distance is scaled by 0.93.
				float overshoot = loc > ContactAt ? 1f - Dip * Mathf.Sin(Mathf.Clamp01((loc - ContactAt) / (1f - ContactAt)) * Mathf.PI) : 1f;  // 触壳后轻微下沉再回弹
				// Non-chunk outer plates sink to OuterSink of their radius as the fill completes.
				float atEnd = pl.layer == LayerR.Length - 1 && !pl.isChunk ? Mathf.Lerp(1f, OuterSink, ss) : 1f;

				Vector3 center = pl.isChunk ? pl.seat : pl.q * ((pl.bc - sCentre) * pl.sc);   // 各层自带比例，与 f 解耦
				// During the crush each piece is pulled inward by buckle + 0.15 times kick, so
				// pieces crumple unevenly.
				Vector3 centre = center * overshoot * atEnd * (1f - (pl.buckle + 0.15f) * kick);
				var from = g + pl.startOff - c;
				// Flight arc: a lerp from the launch point to the seat plus a sine lift peaking at
				// 7 m midway.
				var tp = Vector3.Lerp(ishell * from, centre, eu) + ishell * Vector3.up * Mathf.Sin(eu * Mathf.PI) * 7f;
				var tr = Quaternion.Slerp(pl.spin, Quaternion.identity, eu) * pl.q;
				if (comp)
				{
					tr = Quaternion.AngleAxis(14f * kick, pl.buckleAxis) * tr;
					// Jitter during the first 0.273 s, which is 0.65 × CrushTime, the snap moment.
					if (ca < 0.273f) tp += UnityEngine.Random.insideUnitSphere * 0.25f * kick;
				}
				if (cr > 0f)
				{
					// After the break, pieces spread out along their direction with an ease-out
					// over 0.35 s while falling with gravity-like acceleration; a larger buckle
					// means faster falls and tumbling. The drop is capped at 40 m.
					float w = 1f - Mathf.Pow(1f - Mathf.Clamp01(cr / 0.35f), 2f);
					float weight = 0.75f + pl.buckle * 2.2f;
					var dir = pl.dir;
					if (dir.y > 0f) dir.y *= 0.15f;   // 向上分量压低：碎块水平散开，不向上冲
					tp += ishell * (dir * (CrumbleSpread * w) + Vector3.down * Mathf.Min(40f, CrumbleDrop * cr + 4.9f * weight * cr * cr));
					tr = Quaternion.AngleAxis(cr * 55f * weight, pl.buckleAxis) * tr;
				}
				pl.pivot.localPosition = tp;
				pl.pivot.localRotation = tr;
				pl.pivot.localScale = Vector3.one * Mathf.Max(0.001f, 1f - col);
				var m = pl.pivot.GetChild(0);
				if (pl.isChunk)
				{
					m.localPosition = Vector3.zero;
					m.localScale = pl.cscale;
				}
				else
				{
					// Offsetting the mesh by -bc × sc puts the pivot at the plate's own centre, so
					// rotations turn it in place.
					m.localPosition = -pl.bc * pl.sc;
					m.localScale = Vector3.one * pl.sc;
				}
				// 落位扬尘
				if (!pl.seated && loc >= ContactAt && !comp)
				{
					pl.seated = true;
					SeatDust(shell ? shell.TransformPoint(center) : c + center,
							 (shell ? shell.rotation : Quaternion.identity) * center.normalized, pl.sc);
				}
				// 飞行中避让镜头
				if (!comp && loc < 1f)
				{
					var rend = m.GetComponent<Renderer>();
					if (rend)
					{
						var b = rend.bounds;
						var push = CamClear.Need(b.center, b.extents.magnitude * 0.8f, out _);
						if (push.sqrMagnitude > 1e-6f) pl.pivot.position += push;
					}
				}
			}

			if (UseChunks) CombineLayers(age, closed, ss, comp);

			// The dense parts belong to the plate look and are kept hidden here.
			foreach (var part in denseParts)
			{
				if (part) part.gameObject.SetActive(false);
			}

			// 地面飞起的碎石
			if (age > 2.3f && !comp && Time.time >= nextRock)
			{
				// Up to 70 rocks (12 in chunk mode), each spawned 0.09 s down to 0.06 s apart as f
				// rises, and none once the shell starts closing.
				if (rocks.Count < (UseChunks ? 12 : LayeredMaxRocks) && f < LayeredSphereFrom)   // 外壳闭合后不再补充
				{
					nextRock = Time.time + Mathf.Lerp(0.09f, 0.06f, f);
					var sp = UnityEngine.Random.insideUnitCircle * Tuning.ChibakuRadius.Value * 0.55f;
					var start = Combat.Ground(g + new Vector3(sp.x, 6f, sp.y), 20f);
					var chunks = RockKit.Chunks;
					var rgo = new GameObject("rock");
					rgo.AddComponent<MeshFilter>().sharedMesh = chunks[rocks.Count % chunks.Length];
					rgo.AddComponent<MeshRenderer>().sharedMaterial = RockKit.Mat;
					owned.Add(rgo);
					float dur = UnityEngine.Random.Range(RiseTime, 2.2f);
					// f2 estimates formation at landing, so rad is the shell radius VisR predicts
					// when the rock arrives, trimmed to 97%.
					float f2 = Mathf.Clamp01((age + dur - SettleTime) / Mathf.Max(1f, Tuning.ChibakuMaxTime.Value));
					var rk = new Rock
					{
						t = rgo.transform, start = start,
						dir = UnityEngine.Random.onUnitSphere,
						t0 = Time.time, dur = dur,
						size = UnityEngine.Random.Range(0.6f, 1.7f) * Mathf.Lerp(0.9f, 1.5f, f),
						spin = UnityEngine.Random.rotation, rad = VisR(f2) * 0.97f,
					};
					rk.fall = rk.dir * UnityEngine.Random.Range(3f, 8f);
					rk.t.localScale = Vector3.one * rk.size;
					rocks.Add(rk);
					PainFx.GroundDust(start, Vector3.up, 2.4f, 1, 3f);
				}
			}
			// 地面持续腾起的细尘
			if (age > SettleTime && !comp && UnityEngine.Random.value < 0.5f)
			{
				var sp = UnityEngine.Random.insideUnitCircle * Tuning.ChibakuRadius.Value * 0.5f;
				Fx.One(PainFx.DustPool, g + new Vector3(sp.x, 0.5f, sp.y),
					Vector3.up * UnityEngine.Random.Range(2f, 6f), UnityEngine.Random.Range(2f, 4f), 2f);
			}

			float visR = VisR(f);
			foreach (var rk in rocks)
			{
				if (!rk.t) continue;
				float w = Mathf.Clamp01((Time.time - rk.t0) / rk.dur);
				float e = w * w;
				// Once the shell has grown past a landed rock's seat (rad below 86% of VisR), the
				// rock is hidden until compression.
				bool over = rk.rad < visR * 0.86f && w >= 1f;   // 壳已长过落位点：碎石藏起来
				if (over && !comp) { rk.t.gameObject.SetActive(false); continue; }
				// The rock target follows Squeeze and pulls in up to 20% with kick.
				var target = c + rk.dir * rk.rad * sq * (1f - 0.2f * kick);
				if (cr > 0f)
				{
					rk.t.position = target + rk.dir * (1f * Mathf.Min(cr, 0.3f))
						+ Vector3.down * Mathf.Min(30f, CrumbleDrop * cr + 4.9f * cr * cr);
					rk.t.localScale = Vector3.one * rk.size * Mathf.Max(0.001f, 1f - col);
					// After the break, only every fourth rock stays, and rocks buried by the shell
					// stay hidden.
					if (rocks.IndexOf(rk) % 4 != 0 || over) rk.t.gameObject.SetActive(false);
				}
				else
				{
					rk.t.position = Vector3.Lerp(rk.start, target, e) + Vector3.up * Mathf.Sin(w * Mathf.PI) * 4f;
					if (w < 1f)
					{
						var push = CamClear.Need(rk.t.position, rk.size * 0.9f, out _, 0.4f, 15f);
						if (push.sqrMagnitude > 1e-6f) rk.t.position += push;
					}
					else if (!rk.seated)
					{
						rk.seated = true;
						SeatDust(rk.t.position, rk.dir, 0.25f);
					}
				}
				rk.t.rotation = Quaternion.Slerp(rk.spin, Quaternion.LookRotation(rk.dir), e);
				if (comp && ca > 2.52f) rk.t.gameObject.SetActive(false);
			}

			// Logs one roundness line at full formation, when tracing is enabled.
			if (Combat.Trace != null && !roundLogged && f >= 1f && !comp)
			{
				roundLogged = true;
				Combat.Trace("CHIB_ROUND v8 " + Roundness(c));
			}
		}

		// 原料落定瞬间的扬尘
		static void SeatDust(Vector3 at, Vector3 outward, float s)
		{
			float k = Mathf.Clamp(s, 0.2f, 3f);
			for (int i = 0; i < 3; i++)
				Fx.One(PainFx.DustPool, at + UnityEngine.Random.insideUnitSphere * 0.6f * k,
					(outward * UnityEngine.Random.Range(1.5f, RiseHeight) + UnityEngine.Random.insideUnitSphere * 1.2f) * k,
					UnityEngine.Random.Range(1.2f, 2.2f) * k, UnityEngine.Random.Range(0.6f, 1.1f));
			for (int i = 0; i < 3; i++)
				Fx.One(PainFx.GritPool, at, (outward + UnityEngine.Random.insideUnitSphere * 0.8f) * UnityEngine.Random.Range(4f, 8f) * k, UnityEngine.Random.Range(0.08f, 0.16f), UnityEngine.Random.Range(0.4f, 0.7f), 0f);
		}

		// 圆度诊断：沿正面/侧面/顶面三个轴向，统计外轮廓在 72 个角度上的半径
		public string Roundness(Vector3 c)
		{
			var axes = new List<KeyValuePair<string, Vector3>>();
			var front = owner ? owner.corePosition - c : Vector3.back;
			front.y = 0f;
			front = front.sqrMagnitude > 0.01f ? front.normalized : Vector3.back;
			axes.Add(new KeyValuePair<string, Vector3>("front", front));
			axes.Add(new KeyValuePair<string, Vector3>("side", Vector3.Cross(Vector3.up, front)));
			axes.Add(new KeyValuePair<string, Vector3>("top", Vector3.up));
			// The fill sphere is not parented to this object, so it enters only as the per-bin
			// floor and as one extra draw.
			float fill = mass && mass.activeInHierarchy ? mass.transform.lossyScale.x * 0.5f : 0f;
			var pts = new List<Vector3>();
			int draws = 0;
			foreach (var mf in GetComponentsInChildren<MeshFilter>(false))
			{
				var rr = mf.GetComponent<Renderer>();
				if (!rr || !rr.enabled || !mf.sharedMesh || mf.gameObject == core || !mf.transform.IsChildOf(transform)) continue;
				if (lens && mf.gameObject == lens) continue;
				if (corona && mf.gameObject == corona) continue;
				draws++;
				var vs = mf.sharedMesh.vertices;
				var mx = mf.transform.localToWorldMatrix;
				for (int i = 0; i < vs.Length; i += 5) pts.Add(mx.MultiplyPoint3x4(vs[i]));
			}
			foreach (var rk in rocks)
			{
				if (!rk.t || !rk.t.gameObject.activeInHierarchy) continue;
				draws++;
				var mf = rk.t.GetComponent<MeshFilter>();
				if (!mf || !mf.sharedMesh) continue;
				var vs = mf.sharedMesh.vertices;
				var mx = rk.t.localToWorldMatrix;
				for (int i = 0; i < vs.Length; i += 3) pts.Add(mx.MultiplyPoint3x4(vs[i]));
			}
			string s = "draws=" + (draws + (mass && mass.activeInHierarchy ? 1 : 0)) + " fill=" + fill.ToString("0.00");
			foreach (var ax in axes)
			{
				var n = ax.Value;
				// Builds two axes in the view plane; near-vertical normals use forward instead of
				// up to avoid a degenerate cross product.
				var e1 = Vector3.Cross(n, Mathf.Abs(n.y) > 0.9f ? Vector3.forward : Vector3.up).normalized;
				var e2 = Vector3.Cross(n, e1);
				var bins = new float[72];
				for (int i = 0; i < 72; i++) bins[i] = fill;
				foreach (var p in pts)
				{
					var d = p - c;
					float x = Vector3.Dot(d, e1), y = Vector3.Dot(d, e2);
					float r = Mathf.Sqrt(x * x + y * y);
					// Maps atan2's range of -π to π onto bins 0–71; the clamp catches the +π edge.
					int b = Mathf.Clamp((int)((Mathf.Atan2(y, x) + Mathf.PI) / (2f * Mathf.PI) * 72f), 0, 71);
					if (r > bins[b]) bins[b] = r;
				}
				float mn = 1e9f, mxr = 0f, sum = 0f;
				foreach (var v in bins)
				{
					mn = Mathf.Min(mn, v);
					mxr = Mathf.Max(mxr, v);
					sum += v;
				}
				float mean = sum / 72f;
				float sqSum = 0f;
				foreach (var v in bins) sqSum += (v - mean) * (v - mean);
				float sd = Mathf.Sqrt(sqSum / 72f);
				s += " " + ax.Key + "[mean=" + mean.ToString("0.00") + " min=" + mn.ToString("0.00") + " max=" + mxr.ToString("0.00")
					+ " dev=" + ((mxr - mn) / Mathf.Max(0.01f, mean) * 100f).ToString("0.0")
					+ "% sd=" + (sd / Mathf.Max(0.01f, mean) * 100f).ToString("0.0") + "%]";
			}
			return s;
		}

		void CrushVoice()
		{
			// Plays once, 0.08 s after compression. The flag is set before the owner check, so a
			// missing owner means no line and no retry.
			if (crushVoiced || compressAt < 0f || Age < compressAt + 0.08f) return;
			crushVoiced = true;
			if (!owner) return;
			var ni = GetComponent<NetworkIdentity>();
			// The network id modulo the line count picks the same line on every peer that sees the
			// same id.
			int idx = CrushLineForce >= 0 ? CrushLineForce
				: (int)((ni ? ni.netId.Value : 0) % (uint)CrushLines.Length);
			var k = CrushLines[idx % CrushLines.Length];
			bool posted = Snd.Voice(owner, k, 1.8f, false);
			Plugin.Log.LogInfo("PAIN_CHIBAKU crush voice " + k + " posted=" + posted);
		}

		/// <summary>
		/// Per-frame visuals on every peer: voice and squash first, then core, corona, lens and
		/// shell spin, followed by either the layered look or the plate look. CompressFx runs at
		/// the end on both paths.
		/// </summary>
		void LateUpdate()
		{
			CrushVoice();
			UpdateCrushed();
			float age = Age, R = ShellRadius;
			float f = Formation;
			var c = transform.position;
			bool comp = compressAt >= 0f;
			float ca = comp ? age - compressAt : -1f;
			float S = PlateScale(R);

			// Plate-look closing factor. Example: f 0.9 with SphereFrom 0.8 gives 0.5, which
			// smoothsteps to 0.5.
			float sk = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((f - SphereFrom) / (1f - SphereFrom)));
			if (core)
			{
				// 核心：落成前逐渐放大，之后随成形度增大并脉动
				float cs = age < SettleTime ? 0.7f + 0.45f * (age / SettleTime)
										   : (1.1f + 0.15f * Mathf.Sin(age * 3f)) * Mathf.Lerp(1f, 1.8f, f);
				// The core vanishes at the break.
				core.transform.localScale = Vector3.one * cs * (comp && ca > BreakAt ? 0f : 1f);
				Corona(age, cs * transform.lossyScale.x);
			}
			if (lens)
			{
				// While compressing, the lens swells by 1 + 4ca while fading to nothing 1.1 s in.
				// Example: at ca 0.3 the factor is 1 × 2.2.
				float lr = (R * 2.3f + 3f) * (comp
					? Mathf.Clamp01(1f - (ca - 0.3f) / 0.8f) * (1f + ca * 4f) : 1f);
				lens.transform.localScale = Vector3.one * Mathf.Max(0.01f, lr);
				// && binds tighter than ||: shown after age 2.295 before compression, or during
				// the first 1.1 s of it.
				lens.SetActive(!comp && age > 2.295f || comp && ca < 1.1f);
			}
			if (shell)
			{
				shell.position = c;
				// The shell turns 4°/s about y; pieces are placed in its local space.
				shell.rotation = Quaternion.Euler(0f, age * 4f, 0f);
			}
			// The layered look returns here; the rest is the plate look.
			if (layered) { LayeredLook(age, f, c, comp, ca); CompressFx(c, R, Ground, comp, ca); return; }

			if (Combat.Trace != null && !roundLogged && f >= 1f && !comp)
			{
				roundLogged = true;
				Combat.Trace("CHIB_ROUND v7 " + Roundness(c));
			}
			if (mass)
			{
				float ms = Mathf.Clamp01((age - SettleTime) / 1.2f);
				// Plate-look fill: over 1.2 s after settling it smoothsteps from 0.6 to R ×
				// Lerp(MassFrac, SphereSkin, sk).
				float fr = age < SettleTime || (comp && ca > BreakAt) ? 0f
						 : Mathf.Lerp(0.6f, R * Mathf.Lerp(MassFrac, SphereSkin, sk), ms * ms * (3f - 2f * ms));
				mass.transform.position = c;
				mass.transform.localScale = Vector3.one * fr * 2f;
				mass.transform.rotation = Quaternion.Euler(age * 7f, age * 11f, 0f);
				mass.SetActive(fr > 0.01f && (!comp || ca < BreakAt));
			}

			var g = Ground;
			var ishell = shell ? Quaternion.Inverse(shell.rotation) : Quaternion.identity;
			float kick = comp ? Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(ca / CrushTime)) : 0f;   // 弹跳/压缩冲量
			float cr = comp ? Mathf.Max(0f, ca - BreakAt) : 0f;                  // 碎裂后经过的时间
			float col = Mathf.Clamp01((cr - CrumbleFrom) / CrumbleLen);
			foreach (var pl in plates)
			{
				if (!pl.pivot) continue;
				// The plate look uses a fixed 1.5 s flight and reaches the seat exactly at its
				// end.
				float t0 = pl.arrive - 1.5f;
				if (age < t0 && !comp) { pl.pivot.gameObject.SetActive(false); continue; }
				// 压缩时尚未起飞的原料不再出现
				if (comp && age < t0) { pl.pivot.gameObject.SetActive(false); continue; }
				pl.pivot.gameObject.SetActive(!comp || ca <= 2.52f);
				float loc = comp && age < pl.arrive ? 1f : Mathf.Clamp01((age - t0) / 1.5f);
				float eu = loc * loc * (3f - 2f * loc);
				// Seats scale with the live S from ShellRadius, so seated plates move outward as
				// the shell grows, then tighten by up to 7% as sk rises.
				var centre = pl.q * ((pl.bc - sCentre) * S) * (1f - (pl.buckle + 0.15f) * kick)
					* UnityEngine.Mathf.Lerp(1f, 0.93f, sk);
				var from = g + pl.startOff - c;
				var tp = UnityEngine.Vector3.Lerp(ishell * from, centre, eu)
					+ ishell * UnityEngine.Vector3.up * UnityEngine.Mathf.Sin(eu * UnityEngine.Mathf.PI) * 7f;
				var tr = UnityEngine.Quaternion.Slerp(pl.spin, UnityEngine.Quaternion.identity, eu) * pl.q;
				if (comp)
				{
					tr = UnityEngine.Quaternion.AngleAxis(14f * kick, pl.buckleAxis) * tr;
					// Same snap-moment jitter window as the layered look.
					if (ca < CrushTime * 0.65f) tp += UnityEngine.Random.insideUnitSphere * 0.25f * kick;
				}
				if (cr > 0f)
				{
					// 碎裂塌落：外散后下坠
					float w = 1f - Mathf.Pow(1f - Mathf.Clamp01(cr / 0.35f), 2f);
					float weight = 0.75f + pl.buckle * 2.2f;
					// 向上分量压低：碎块水平散开，不向上冲
					var dir = pl.dir;
					if (dir.y > 0f) dir.y *= 0.15f;
					tp += ishell * (dir * (CrumbleSpread * w) + Vector3.down * Mathf.Min(40f, CrumbleDrop * cr + 4.9f * weight * cr * cr));
					tr = UnityEngine.Quaternion.AngleAxis(cr * 55f * weight, pl.buckleAxis) * tr;
				}
				pl.pivot.localPosition = tp;
				pl.pivot.localRotation = tr;
				pl.pivot.localScale = UnityEngine.Vector3.one * UnityEngine.Mathf.Max(0.001f, 1f - col);
				var m = pl.pivot.GetChild(0);
				m.localPosition = -pl.bc * S;
				m.localScale = UnityEngine.Vector3.one * S;
				// 飞行中避让镜头
				if (!comp && loc < 1f)
				{
					var rend = m.GetComponent<Renderer>();
					if (rend)
					{
						var b = rend.bounds;
						var push = CamClear.Need(b.center, b.extents.magnitude * 0.8f, out _);
						if (push.sqrMagnitude > 1e-6f) pl.pivot.position += push;
					}
				}
			}

			// 密充形体：成形过半后逐渐显现并长到内壳大小，碎裂后隐藏
			float dp = Mathf.Clamp01((f - 0.5f) / 0.35f);
			// Dense parts appear from formation 0.5, grow from 75% to 96% of S by 0.85, and shrink
			// with kick and sk.
			foreach (var pd in denseParts)
			{
				if (!pd) continue;
				pd.gameObject.SetActive(dp > 0f && (!comp || ca < BreakAt));
				var m = pd.GetChild(0);
				m.localPosition = -sCentre * S * 0.96f * Mathf.Lerp(0.75f, 1f, dp);
				m.localScale = Vector3.one * S * 0.96f * Mathf.Lerp(0.75f, 1f, dp)
					* (1f - 0.2f * kick) * UnityEngine.Mathf.Lerp(1f, 0.95f, sk);
			}

			// 地面飞起的碎石
			if (age > 2.3f && !comp && Time.time >= nextRock && rocks.Count < MaxRocks)
			{
				// Up to MaxRocks rocks, spawned 0.06 s down to 0.035 s apart as formation rises.
				nextRock = Time.time + Mathf.Lerp(0.06f, 0.035f, f);
				var sp = UnityEngine.Random.insideUnitCircle * Tuning.ChibakuRadius.Value * 0.55f;
				var start = Combat.Ground(g + new Vector3(sp.x, 6f, sp.y), 20f);
				var chunks = RockKit.Chunks;
				var rgo = new GameObject("rock");
				rgo.AddComponent<MeshFilter>().sharedMesh = chunks[rocks.Count % chunks.Length];
				rgo.AddComponent<MeshRenderer>().sharedMaterial = RockKit.Mat;
				owned.Add(rgo);
				var rk = new Rock
				{
					t = rgo.transform, start = start,
					dir = UnityEngine.Random.onUnitSphere,
					t0 = Time.time, dur = UnityEngine.Random.Range(RiseTime, 2.2f),
					size = UnityEngine.Random.Range(0.5f, 1.6f) * Mathf.Lerp(0.8f, 1.6f, f),
					spin = UnityEngine.Random.rotation,
				};
				rk.fall = rk.dir * UnityEngine.Random.Range(3f, 8f);
				rk.t.localScale = Vector3.one * rk.size;
				rocks.Add(rk);
				PainFx.GroundDust(start, Vector3.up, 2.4f, 1, 3f);
			}
			// 地面持续腾起的细尘
			if (age > SettleTime && !comp && UnityEngine.Random.value < 0.5f)
			{
				var sp = UnityEngine.Random.insideUnitCircle * Tuning.ChibakuRadius.Value * 0.5f;
				Fx.One(PainFx.DustPool, g + new Vector3(sp.x, 0.5f, sp.y),
					Vector3.up * UnityEngine.Random.Range(2f, 6f), UnityEngine.Random.Range(2f, 4f), 2f);
			}

			foreach (var rk in rocks)
			{
				if (!rk.t) continue;
				float w = Mathf.Clamp01((Time.time - rk.t0) / rk.dur);
				float e = w * w;
				// Plate-look rocks target the live R, moving from 1.01 to 0.9 of it as sk rises,
				// less 20% at full kick.
				var target = c + rk.dir * R * (UnityEngine.Mathf.Lerp(1.01f, 0.9f, sk) - 0.2f * kick);
				if (cr > 0f)
				{
					rk.t.position = target + rk.dir * (1f * Mathf.Min(cr, 0.3f))
						+ Vector3.down * Mathf.Min(30f, CrumbleDrop * cr + 4.9f * cr * cr);
					rk.t.localScale = Vector3.one * rk.size * Mathf.Max(0.001f, 1f - col);
					if (rocks.IndexOf(rk) % 4 != 0) rk.t.gameObject.SetActive(false);   // 碎裂后只留四分之一
				}
				else
				{
					rk.t.position = Vector3.Lerp(rk.start, target, e) + Vector3.up * Mathf.Sin(w * Mathf.PI) * 4f;
					// 飞行中避让镜头
					if (w < 1f)
					{
						var push = CamClear.Need(rk.t.position, rk.size * 0.9f, out _, 0.4f, 15f);
						if (push.sqrMagnitude > 1e-6f) rk.t.position += push;
					}
				}
				// Each rock turns from its random spin to face its outward direction as it lands.
				rk.t.rotation = Quaternion.Slerp(rk.spin, Quaternion.LookRotation(rk.dir), e);
				if (comp && ca > 2.52f) rk.t.gameObject.SetActive(false);

			}

			CompressFx(c, R, g, comp, ca);
		}

		// 压缩各阶段：起势、合拢、冲击波、碎裂
		void CompressFx(Vector3 c, float R, Vector3 g, bool comp, float ca)
		{
			if (comp && !compressFxDone)
			{
				compressFxDone = true;
				RoR2.ShakeEmitter.CreateSimpleShakeEmitter(c, new Wave { amplitude = 3f, frequency = 16f }, 0.45f, 160f, true);   // 蓄压：小至中
				RoR2.Util.PlaySound("Play_Pain_S_ChibakuCrush", base.gameObject);
			}
			if (comp && !snapDone && ca >= CrushTime * 0.65f)   // 合拢瞬间
			{
				snapDone = true;
				RoR2.ShakeEmitter.CreateSimpleShakeEmitter(c, new Wave { amplitude = SnapShake, frequency = 30f }, 0.22f, 200f, true);  // 合拢：大（SnapShake 可调）
				RoR2.Util.PlaySound(Boom ? "Play_Pain_S_ChibakuBoom" : "Play_Pain_S_Impact", base.gameObject);
				Fx.Local(Fx.Hit, c, R * 0.7f, c + Vector3.up, 0f);
			}
			if (comp && !waveDone && ca >= CrushTime)   // 合拢完成
			{
				waveDone = true;
				Fx.Local(PainFx.Burst, c, R * 2.2f, c + Vector3.up, 1f);
				Fx.Local(Fx.Hit, c, R * 0.9f, c + Vector3.up, 0f);
				Fx.Local(CataFx.Prefab, g, R * 2f, c, 1f);
				// 余波轻震
				RoR2.ShakeEmitter.CreateSimpleShakeEmitter(c, new Wave { amplitude = 1.2f, frequency = 22f }, 0.35f, 160f, true);
				// On the server these are the captured bodies; on clients it is the nearby-enemy
				// estimate from CapturedView.
				foreach (var b in CapturedView())
				{
					if (!b) continue;
					Fx.Local(Fx.Hit, b.corePosition, 2.6f, c, 0f);
					Fx.Local(PainFx.Burst, b.corePosition, 0.9f, c, 0f);
					// 被压者模型短暂压扁
					var m = b.modelLocator ? b.modelLocator.modelTransform : null;
					// Records the original scale so UpdateCrushed can restore it.
					if (m) crushedList.Add(new Crushed { b = b, m = m, s0 = m.localScale, t0 = Time.time });
				}
			}
			if (comp && !breakDone && ca >= BreakAt)   // 碎裂：抛出大块碎石
			{
				breakDone = true;
				for (int i = 0; i < 8; i++)
				{
					var rd = UnityEngine.Random.onUnitSphere;
					RockKit.Throw(c + rd * R * 0.7f, rd * UnityEngine.Random.Range(6f, 14f) + Vector3.up * UnityEngine.Random.Range(0f, 4f),
						UnityEngine.Random.Range(1.4f, 2.6f), UnityEngine.Random.Range(2.5f, RiseHeight));
				}
			}
		}

		// 被压者：模型短暂压扁后复原；已死亡者碎成石块与尘土并隐藏模型
		void UpdateCrushed()
		{
			// Squashes each model to 70% of its scale over 0.1 s, then restores it. A body dead by
			// then bursts into rocks and dust and its model is hidden. A living one is dropped
			// from the update after 0.9 s.
			foreach (var cr in crushedList)
			{
				if (cr.done || !cr.m) continue;
				float dt = UnityEngine.Time.time - cr.t0;
				// Example: dt 0.05 gives 0.85 of the original scale.
				if (dt < 0.1f) cr.m.localScale = cr.s0 * Mathf.Lerp(1f, 0.7f, dt / 0.1f);
				else
				{
					cr.m.localScale = cr.s0;
					if (!cr.b || !cr.b.healthComponent || !cr.b.healthComponent.alive)
					{
						cr.done = true;
						var pos = cr.m.position + Vector3.up * 0.8f;
						for (int i = 0; i < 8; i++)
						{
							var d = UnityEngine.Random.onUnitSphere;
							RockKit.Throw(pos + d * 0.4f, d * UnityEngine.Random.Range(5f, 12f) + Vector3.up * 2f,
								UnityEngine.Random.Range(0.25f, 0.6f), UnityEngine.Random.Range(1.5f, 2.5f));
						}
						for (int i = 0; i < 10; i++)
							Fx.One(PainFx.DustPool, pos, UnityEngine.Random.onUnitSphere * 4f,
								UnityEngine.Random.Range(0.8f, 1.6f), 0.8f, 0f,
								new Color(0.25f, 0.2f, 0.18f, 1f));
						Fx.Local(Fx.Hit, pos, 1.6f, pos, 0f);
						cr.m.gameObject.SetActive(false);
					}
					else if (dt > 0.9f) cr.done = true;
				}
			}
		}

		System.Collections.Generic.IEnumerable<CharacterBody> CapturedView()
		{
			// Clients never fill captured, so they estimate it with enemies of the owner within
			// ShellRadius + 4 of the centre.
			if (NetworkServer.active) { foreach (var b in captured) yield return b; yield break; }
			float R0 = ShellRadius + 4f;
			foreach (var b in CharacterBody.readOnlyInstancesList)
			{
				// Skips bodies without a team, allies of the owner, and everything once the owner
				// is gone.
				if (!b || !b.teamComponent || !owner || b.teamComponent.teamIndex == owner.teamComponent.teamIndex) continue;
				if ((b.corePosition - transform.position).sqrMagnitude < R0 * R0) yield return b;
			}
		}
	}
}
