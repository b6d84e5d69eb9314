// Stand-in for Unity's animation module: the legacy Animation component with its AnimationStates,
// AnimationClip (curves set by SetCurve and sampled onto transforms), Animator and
// RuntimeAnimatorController. A plain stand-in written for this project: an Animation advances its
// playing states each frame and poses the transforms from its strongest state's clip; Animator
// only keeps its values.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum WrapMode { Once = 1, Loop = 2, PingPong = 4, Default = 0, ClampForever = 8, Clamp = 1 }
    public enum AnimationCullingType { AlwaysAnimate = 0, BasedOnRenderers = 1 }
    public enum PlayMode { StopSameLayer = 0, StopAll = 4 }

    public class TrackedReference
    {
        public static bool operator ==(TrackedReference x, TrackedReference y) { return ReferenceEquals(x, y); }
        public static bool operator !=(TrackedReference x, TrackedReference y) { return !ReferenceEquals(x, y); }
        public override bool Equals(object o) { return ReferenceEquals(this, o); }
        public override int GetHashCode() { return base.GetHashCode(); }
        public static implicit operator bool(TrackedReference exists) { return !ReferenceEquals(exists, null); }
    }

    public sealed class AnimationState : TrackedReference
    {
        internal float fadeTarget = -1f, fadeSpeed;
        float m_Weight;

        internal AnimationState(AnimationClip clip, string name)
        {
            this.clip = clip;
            this.name = name;
            wrapMode = clip != null ? clip.wrapMode : WrapMode.Default;
        }

        public AnimationClip clip { get; }
        public string name { get; set; }
        public bool enabled { get; set; }
        public float time { get; set; }
        public float speed { get; set; } = 1f;
        public float weight { get { return m_Weight; } set { m_Weight = value; fadeTarget = -1f; } }
        public WrapMode wrapMode { get; set; }
        public int layer { get; set; }
        public float length { get { return clip != null ? clip.length : 0f; } }

        internal void FadeTo(float target, float seconds)
        {
            if (seconds <= 0f) { m_Weight = target; fadeTarget = -1f; return; }
            fadeTarget = target;
            fadeSpeed = Mathf.Abs(target - m_Weight) / seconds;
        }

        internal void Halt()
        {
            enabled = false;
            time = 0f;
            m_Weight = 0f;
            fadeTarget = -1f;
        }

        // Advances time and weight by dt; a clip that plays once stops at its end.
        internal void Step(float dt, WrapMode fallback)
        {
            time += dt * speed;
            if (fadeTarget >= 0f)
            {
                m_Weight = Mathf.MoveTowards(m_Weight, fadeTarget, fadeSpeed * dt);
                if (m_Weight == fadeTarget)
                {
                    fadeTarget = -1f;
                    if (m_Weight <= 0f) { Halt(); return; }
                }
            }
            WrapMode w = wrapMode != WrapMode.Default ? wrapMode : fallback;
            if ((w == WrapMode.Once || w == WrapMode.Default) && (speed > 0f && time >= length || speed < 0f && time <= 0f)) Halt();
        }

        // The clip time to sample at, after the wrap mode.
        internal float SampleTime(WrapMode fallback)
        {
            float l = length;
            WrapMode w = wrapMode != WrapMode.Default ? wrapMode : fallback;
            if (l <= 0f) return 0f;
            if (w == WrapMode.Loop) return Mathf.Repeat(time, l);
            if (w == WrapMode.PingPong) return Mathf.PingPong(time, l);
            return Mathf.Clamp(time, 0f, l);
        }
    }

    public class Motion : Object
    {
    }

    public sealed class AnimationClip : Motion
    {
        // One animated transform: its path below the root and its ten channels
        // (localPosition xyz, localRotation xyzw, localScale xyz).
        sealed class Channels
        {
            public string path;
            public readonly AnimationCurve[] curves = new AnimationCurve[10];
        }

        readonly List<Channels> groups = new List<Channels>();
        float m_Length;
        Transform cacheRoot;
        Transform[] cacheTargets;

        public float frameRate { get; set; } = 60f;
        public WrapMode wrapMode { get; set; }
        /// <summary>
        /// The flag is only stored here: the Animation component plays any clip whether or not it
        /// is marked legacy, while Unity's legacy Animation component will not play a clip that is
        /// not marked legacy.
        /// </summary>
        public bool legacy { get; set; }
        public float length { get { return m_Length; } }

        static int Channel(string property)
        {
            string p = property.StartsWith("m_") ? char.ToLowerInvariant(property[2]) + property.Substring(3) : property;
            int dot = p.LastIndexOf('.');
            if (dot < 0 || dot != p.Length - 2) return -1;
            char c = p[p.Length - 1];
            switch (p.Substring(0, dot))
            {
                case "localPosition": return "xyz".IndexOf(c);
                case "localRotation": int r = "xyzw".IndexOf(c); return r < 0 ? -1 : 3 + r;
                case "localScale": int s = "xyz".IndexOf(c); return s < 0 ? -1 : 7 + s;
                default: return -1;
            }
        }

        internal override Object CopyForInstantiate()
        {
            var copy = new AnimationClip { frameRate = frameRate, wrapMode = wrapMode, legacy = legacy };
            foreach (Channels g in groups)
            {
                var c = new Channels { path = g.path };
                Array.Copy(g.curves, c.curves, 10);
                copy.groups.Add(c);
            }
            copy.m_Length = m_Length;
            return copy;
        }

        /// <summary>
        /// Only curves on Transform's localPosition, localRotation and localScale channels are kept
        /// here; a curve for another type or property is dropped with no message. Unity's SetCurve
        /// can also animate other component properties, and at runtime it works only on legacy
        /// clips, a check this stub does not make.
        /// </summary>
        public void SetCurve(string relativePath, Type type, string propertyName, AnimationCurve curve)
        {
            if (type == null || !typeof(Transform).IsAssignableFrom(type)) return;
            int ch = Channel(propertyName);
            if (ch < 0) return;
            string path = relativePath ?? "";
            Channels g = groups.Find(x => x.path == path);
            if (g == null)
            {
                if (curve == null) return;
                groups.Add(g = new Channels { path = path });
                cacheRoot = null;
            }
            g.curves[ch] = curve;
            Measure();
        }

        void Measure()
        {
            m_Length = 0f;
            foreach (Channels g in groups)
                foreach (AnimationCurve c in g.curves)
                    if (c != null && c.length > 0) m_Length = Mathf.Max(m_Length, c[c.length - 1].time);
        }

        /// <summary>Flips the sign of rotation keys so each key lies on the short way from the one before.</summary>
        public void EnsureQuaternionContinuity()
        {
            foreach (Channels g in groups)
            {
                AnimationCurve[] c = g.curves;
                if (c[3] == null || c[4] == null || c[5] == null || c[6] == null) continue;
                int n = c[3].length;
                if (c[4].length != n || c[5].length != n || c[6].length != n) continue;
                Keyframe[][] k = { c[3].keys, c[4].keys, c[5].keys, c[6].keys };
                bool changed = false;
                for (int i = 1; i < n; i++)
                {
                    float dot = 0f;
                    for (int j = 0; j < 4; j++) dot += k[j][i - 1].value * k[j][i].value;
                    if (dot >= 0f) continue;
                    changed = true;
                    for (int j = 0; j < 4; j++)
                    {
                        Keyframe f = k[j][i];
                        f.value = -f.value;
                        f.inTangent = -f.inTangent;
                        f.outTangent = -f.outTangent;
                        k[j][i] = f;
                    }
                }
                if (changed)
                    for (int j = 0; j < 4; j++) c[3 + j].keys = k[j];
            }
        }

        /// <summary>Poses the transforms below go (by the curves' paths) at the given clip time.</summary>
        public void SampleAnimation(GameObject go, float time)
        {
            if (go != null) Sample(go.transform, time);
        }

        internal void Sample(Transform root, float time)
        {
            Transform[] targets = Resolve(root);
            for (int i = 0; i < groups.Count; i++)
            {
                Transform t = targets[i];
                if (t == null) continue;
                AnimationCurve[] c = groups[i].curves;
                if (c[0] != null || c[1] != null || c[2] != null)
                {
                    Vector3 p = t.m_LocalPosition;
                    if (c[0] != null) p.x = c[0].Evaluate(time);
                    if (c[1] != null) p.y = c[1].Evaluate(time);
                    if (c[2] != null) p.z = c[2].Evaluate(time);
                    t.localPosition = p;
                }
                if (c[3] != null || c[4] != null || c[5] != null || c[6] != null)
                {
                    Quaternion q = t.m_LocalRotation;
                    if (c[3] != null) q.x = c[3].Evaluate(time);
                    if (c[4] != null) q.y = c[4].Evaluate(time);
                    if (c[5] != null) q.z = c[5].Evaluate(time);
                    if (c[6] != null) q.w = c[6].Evaluate(time);
                    t.localRotation = q;
                }
                if (c[7] != null || c[8] != null || c[9] != null)
                {
                    Vector3 s = t.m_LocalScale;
                    if (c[7] != null) s.x = c[7].Evaluate(time);
                    if (c[8] != null) s.y = c[8].Evaluate(time);
                    if (c[9] != null) s.z = c[9].Evaluate(time);
                    t.localScale = s;
                }
            }
        }

        // The transforms the curves address, found once per root and found again when one is gone.
        Transform[] Resolve(Transform root)
        {
            bool valid = cacheRoot == root && cacheTargets != null && cacheTargets.Length == groups.Count;
            if (valid)
                for (int i = 0; i < cacheTargets.Length; i++)
                    if (!ReferenceEquals(cacheTargets[i], null) && cacheTargets[i] == null) { valid = false; break; }
            if (valid) return cacheTargets;
            cacheRoot = root;
            cacheTargets = new Transform[groups.Count];
            for (int i = 0; i < groups.Count; i++)
                cacheTargets[i] = groups[i].path.Length == 0 ? root : root.Find(groups[i].path);
            return cacheTargets;
        }
    }

    // Runs after the other behaviours' Update, as Unity animates between Update and LateUpdate.
    [DefaultExecutionOrder(32000)]
    public sealed class Animation : Behaviour, IEnumerable
    {
        // Serialized: the default clip and the named clips (copied by Instantiate).
        [SerializeField] AnimationClip m_Animation;
        [SerializeField] List<AnimationClip> m_Animations = new List<AnimationClip>();
        [SerializeField] List<string> m_Names = new List<string>();
        [SerializeField] WrapMode m_WrapMode;
        [SerializeField] bool m_PlayAutomatically = true;
        [SerializeField] AnimationCullingType m_CullingType;

        // Runtime states, made from the clips on first use.
        [NonSerialized] List<AnimationState> m_States;

        public AnimationClip clip { get { return m_Animation; } set { m_Animation = value; } }
        /// <summary>
        /// The culling type is stored but never read, so states animate whether or not anything is
        /// visible. In Unity, BasedOnRenderers stops the animation while its renderers are not
        /// visible.
        /// </summary>
        public AnimationCullingType cullingType { get { return m_CullingType; } set { m_CullingType = value; } }

        List<AnimationState> States
        {
            get
            {
                if (m_States == null)
                {
                    m_States = new List<AnimationState>();
                    for (int i = 0; i < m_Animations.Count; i++) m_States.Add(new AnimationState(m_Animations[i], m_Names[i]));
                }
                return m_States;
            }
        }

        AnimationState Find(string name)
        {
            if (name == null) return null;
            foreach (AnimationState s in States) if (s.name == name) return s;
            return null;
        }

        public AnimationState this[string name] { get { return Find(name); } }

        public bool isPlaying
        {
            get
            {
                foreach (AnimationState s in States) if (s.enabled) return true;
                return false;
            }
        }

        public void AddClip(AnimationClip clip, string newName)
        {
            if (clip == null || newName == null) return;
            List<AnimationState> states = States;
            int i = m_Names.IndexOf(newName);
            var state = new AnimationState(clip, newName);
            if (i >= 0)
            {
                m_Animations[i] = clip;
                states[i] = state;
            }
            else
            {
                m_Animations.Add(clip);
                m_Names.Add(newName);
                states.Add(state);
            }
        }

        public AnimationClip GetClip(string name)
        {
            int i = m_Names.IndexOf(name);
            return i >= 0 ? m_Animations[i] : null;
        }

        public IEnumerator GetEnumerator() { return States.ToArray().GetEnumerator(); }

        void StopOthers(AnimationState keep, PlayMode mode)
        {
            foreach (AnimationState s in States)
                if (s != keep && (mode == PlayMode.StopAll || s.layer == keep.layer)) s.Halt();
        }

        public bool Play() { return Play(PlayMode.StopSameLayer); }
        public bool Play(PlayMode mode) { return m_Animation != null && Play(DefaultName(), mode); }
        public bool Play(string animation) { return Play(animation, PlayMode.StopSameLayer); }
        public bool Play(string animation, PlayMode mode)
        {
            AnimationState s = Find(animation);
            if (s == null) return false;
            StopOthers(s, mode);
            s.enabled = true;
            s.weight = 1f;
            return true;
        }

        string DefaultName()
        {
            foreach (AnimationState s in States) if (s.clip == m_Animation) return s.name;
            if (m_Animation != null) AddClip(m_Animation, m_Animation.name);
            return m_Animation != null ? m_Animation.name : null;
        }
        public void CrossFade(string animation, float fadeLength) { CrossFade(animation, fadeLength, PlayMode.StopSameLayer); }
        public void CrossFade(string animation, float fadeLength, PlayMode mode)
        {
            AnimationState target = Find(animation);
            if (target == null) return;
            foreach (AnimationState s in States)
            {
                if (s == target || !s.enabled || mode != PlayMode.StopAll && s.layer != target.layer) continue;
                s.FadeTo(0f, fadeLength);
                if (fadeLength <= 0f) s.Halt();
            }
            target.enabled = true;
            target.FadeTo(1f, fadeLength);
        }

        public void Stop()
        {
            foreach (AnimationState s in States) s.Halt();
        }

        /// <summary>Poses the transforms from the strongest enabled state at its current time.</summary>
        public void Sample()
        {
            // Only the one enabled state with the highest weight is applied here (on a tie, the
            // first one found), so a cross-fade or a second layer switches over at once instead of
            // blending. Unity blends all enabled states by weight and layer.
            AnimationState best = null;
            foreach (AnimationState s in States)
                if (s.enabled && s.weight > 0f && (best == null || s.weight > best.weight)) best = s;
            if (best != null && best.clip != null) best.clip.Sample(transform, best.SampleTime(m_WrapMode));
        }

        void Start()
        {
            if (m_PlayAutomatically && m_Animation != null && !isPlaying) Play();
        }

        void Update()
        {
            float dt = Time.deltaTime;
            bool any = false;
            foreach (AnimationState s in States.ToArray())
            {
                if (!s.enabled) continue;
                s.Step(dt, m_WrapMode);
                any = true;
            }
            if (any) Sample();
        }
    }

    public class RuntimeAnimatorController : Object
    {
    }

    public class Animator : Behaviour
    {
        [SerializeField] RuntimeAnimatorController m_Controller;

        public RuntimeAnimatorController runtimeAnimatorController { get { return m_Controller; } set { m_Controller = value; } }
    }
}
