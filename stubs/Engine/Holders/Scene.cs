// Stand-in for the Unity engine (not the engine): lights, audio and animation components as holders
// of their settings and play state; curves and gradients that really evaluate. Nothing is lit,
// heard or animated on screen.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
        public int cullingMask { get; set; } = -1;
    }

    public class AudioClip : Object
    {
        AudioClip() { }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency };

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
    }

    public class AudioBehaviour : Behaviour { }

    /// <summary>Keeps settings; a clip "plays" for its length in game time (forever when looping).</summary>
    public class AudioSource : AudioBehaviour
    {
        float startedAt = float.NaN;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public int priority { get; set; } = 128;
        /// <summary>
        /// This keeps growing past the clip's length and ignores pitch, whereas Unity's
        /// AudioSource.time is the playback position inside the clip.
        /// </summary>
        public float time => float.IsNaN(startedAt) ? 0f : Time.time - startedAt;

        public bool isPlaying
        {
            get
            {
                if (float.IsNaN(startedAt) || !isActiveAndEnabled) return false;
                if (loop || clip == null) return clip != null;
                // A pitch of 0 is counted as 0.01, so a 2 s clip stops reporting playing after 200
                // s, whereas in Unity a zero pitch holds playback in place.
                return Time.time - startedAt < clip.length / Math.Max(0.01f, Math.Abs(pitch));
            }
        }

        public void Stop() => startedAt = float.NaN;
    }

    public struct Keyframe
    {
        public float time { get; set; }
        public float value { get; set; }
        public float inTangent { get; set; }
        public float outTangent { get; set; }

        public Keyframe(float time, float value) : this() { this.time = time; this.value = value; }
        public Keyframe(float time, float value, float inTangent, float outTangent) : this(time, value) { this.inTangent = inTangent; this.outTangent = outTangent; }
    }

    public enum WrapMode { Once = 1, Loop = 2, PingPong = 4, Default = 0, ClampForever = 8 }

    /// <summary>Keys sorted by time; Evaluate interpolates linearly between them and clamps outside.</summary>
    public class AnimationCurve
    {
        List<Keyframe> k = new List<Keyframe>();

        public AnimationCurve() { }
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }

        public Keyframe[] keys
        {
            get => k.ToArray();
            set { k = (value ?? Array.Empty<Keyframe>()).OrderBy(x => x.time).ToList(); }
        }

        public int length => k.Count;
        public Keyframe this[int index] => k[index];
        public WrapMode preWrapMode { get; set; } = WrapMode.ClampForever;
        public WrapMode postWrapMode { get; set; } = WrapMode.ClampForever;

        /// <summary>
        /// Tangents and both wrap modes are ignored here, whereas Unity interpolates with Hermite
        /// curves built from the tangents and applies the wrap modes outside the first and last
        /// keys.
        /// </summary>
        public float Evaluate(float time)
        {
            if (k.Count == 0) return 0f;
            if (time <= k[0].time) return k[0].value;
            if (time >= k[k.Count - 1].time) return k[k.Count - 1].value;
            for (int i = 1; i < k.Count; i++)
                if (time <= k[i].time)
                {
                    var a = k[i - 1]; var b = k[i];
                    float span = b.time - a.time;
                    return span <= 0f ? b.value : a.value + (b.value - a.value) * (time - a.time) / span;
                }
            return k[k.Count - 1].value;
        }
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public enum GradientMode { Blend, Fixed }

    public class Gradient
    {
        GradientColorKey[] ck = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        GradientAlphaKey[] ak = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public GradientColorKey[] colorKeys { get => (GradientColorKey[])ck.Clone(); set => ck = (value ?? Array.Empty<GradientColorKey>()).OrderBy(x => x.time).ToArray(); }
        public GradientAlphaKey[] alphaKeys { get => (GradientAlphaKey[])ak.Clone(); set => ak = (value ?? Array.Empty<GradientAlphaKey>()).OrderBy(x => x.time).ToArray(); }
        public GradientMode mode { get; set; }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }
    }

    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }

    public class AnimatorControllerParameter
    {
        public string name { get; set; }
        public int nameHash => Animator.StringToHash(name);
        public AnimatorControllerParameterType type { get; set; }
        public float defaultFloat { get; set; }
        public int defaultInt { get; set; }
        public bool defaultBool { get; set; }
    }

    public struct AnimatorStateInfo
    {
        internal int hash;
        internal float norm, len;

        public int shortNameHash => hash;
        /// <summary>
        /// This equals shortNameHash in this stub, whereas Unity hashes the layer-qualified state
        /// path.
        /// </summary>
        public int fullPathHash => hash;
        public float normalizedTime => norm;
        public float length => len;
        public float speed { get; internal set; }
        /// <summary>
        /// Always true here, whereas Unity reports the state's own loop setting.
        /// </summary>
        public bool loop => true;
    }

    /// <summary>
    /// Keeps parameters (a parameter appears when first set) and one current state per layer whose
    /// normalized time advances with game time and with Update(dt), at speed, over a 1 s state length.
    /// </summary>
    public class Animator : Behaviour
    {
        readonly Dictionary<string, (AnimatorControllerParameterType type, float value)> pars = new Dictionary<string, (AnimatorControllerParameterType, float)>();
        readonly List<string> order = new List<string>();
        string state = "Idle";
        float stateTime, syncedAt = Time.time;

        public float speed { get; set; } = 1f;
        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public bool keepAnimatorStateOnDisable { get; set; }
        /// <summary>
        /// Fixed at 1, whereas Unity reports the controller's layer count.
        /// </summary>
        public int layerCount => 1;

        public static int StringToHash(string name)
        {
            // stable across runs (string.GetHashCode is not)
            unchecked
            {
                int h = (int)2166136261;
                foreach (char c in name ?? "") h = (h ^ c) * 16777619;
                return h;
            }
        }

        public AnimatorControllerParameter[] parameters => order.Select(n => new AnimatorControllerParameter
        {
            name = n, type = pars[n].type,
            defaultFloat = pars[n].type == AnimatorControllerParameterType.Float ? pars[n].value : 0f,
            defaultInt = pars[n].type == AnimatorControllerParameterType.Int ? (int)pars[n].value : 0,
            defaultBool = pars[n].type == AnimatorControllerParameterType.Bool && pars[n].value != 0f,
        }).ToArray();

        public int parameterCount => order.Count;

        void Set(string name, AnimatorControllerParameterType type, float value)
        {
            if (!pars.ContainsKey(name)) order.Add(name);
            // An unknown name is added as a new parameter here, whereas Unity takes parameters
            // only from the controller and only warns about a name it lacks.
            pars[name] = (type, value);
        }

        float Get(string name) => pars.TryGetValue(name, out var p) ? p.value : 0f;

        public void SetFloat(string name, float value) => Set(name, AnimatorControllerParameterType.Float, value);
        public void SetBool(string name, bool value) => Set(name, AnimatorControllerParameterType.Bool, value ? 1f : 0f);
        public void SetTrigger(string name) => Set(name, AnimatorControllerParameterType.Trigger, 1f);

        /// <summary>Advances the current state by deltaTime (scaled by speed).</summary>
        public void Update(float deltaTime)
        {
            Sync();
            stateTime += deltaTime * speed;
        }

        void Sync()
        {
            float now = Time.time;
            if (!float.IsNaN(syncedAt) && isActiveAndEnabled) stateTime += (now - syncedAt) * speed;
            syncedAt = now;
        }
    }
}
