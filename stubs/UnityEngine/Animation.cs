// Stand-in for the game engine's animation (UnityEngine): an animator with bool/float parameters
// whose clips play while the parameter tied to them is on, or once after Play; a clip's events
// call the named method on the behaviours of the animator's object as its time passes them.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum HumanBodyBones { Hips }

    public class AnimationEvent
    {
        public float time;
        public string functionName;
    }

    public class AnimationClip : Object
    {
        public float length;
        public bool loop;
        public AnimationEvent[] events = new AnimationEvent[0];
        /// <summary>The bool (true) or float (above 0) parameter that plays this clip.</summary>
        public string parameter;
    }

    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips = new AnimationClip[0];
    }

    public class Animator : Behaviour
    {
        private class State { public float time; public bool fresh = true, played, done; }

        public RuntimeAnimatorController runtimeAnimatorController;
        [SerializeField] internal Transform hips;
        private readonly Dictionary<string, float> values = new Dictionary<string, float>();
        private readonly Dictionary<int, float> weights = new Dictionary<int, float>();
        private readonly Dictionary<AnimationClip, State> states = new Dictionary<AnimationClip, State>();

        public Transform GetBoneTransform(HumanBodyBones bone) => bone == HumanBodyBones.Hips ? hips : null;

        public void SetBool(string name, bool value) => Set(name, value ? 1 : 0);
        public bool GetBool(string name) => On(name);
        public void SetFloat(string name, float value) => Set(name, value);
        public float GetFloat(string name) => values.TryGetValue(name, out float v) ? v : 0;
        /// <summary>
        /// Weights are only stored here and affect no clip, unlike in Unity, where a layer's weight
        /// scales how much of that layer shows.
        /// </summary>
        public void SetLayerWeight(int layerIndex, float weight) => weights[layerIndex] = weight;

        /// <summary>
        /// The layer is ignored, and an unknown name does nothing, where Unity logs a warning;
        /// normalizedTime 0.5 on a 2-second clip starts it at 1 second.
        /// </summary>
        public void Play(string stateName, int layer = -1, float normalizedTime = 0)
        {
            var clip = Clips.FirstOrDefault(c => c.name == stateName);
            if (clip != null) states[clip] = new State { time = normalizedTime * clip.length, played = true };
        }

        private IEnumerable<AnimationClip> Clips => runtimeAnimatorController?.animationClips ?? new AnimationClip[0];
        private bool On(string name) => name != null && values.TryGetValue(name, out float v) && v > 0;

        // A parameter turning off stops its clips and resets their time.
        private void Set(string name, float value)
        {
            bool was = On(name);
            values[name] = value;
            if (was && value <= 0)
                foreach (var clip in Clips.Where(c => c.parameter == name))
                    if (states.TryGetValue(clip, out var s) && (!s.played || s.done)) states.Remove(clip);
        }

        private void Update()
        {
            foreach (var clip in Clips.ToList())
            {
                bool on = On(clip.parameter);
                if (!states.TryGetValue(clip, out var s))
                {
                    if (!on) continue;
                    states[clip] = s = new State();
                }
                if (s.done) continue;
                bool loop = clip.loop && on && clip.length > 0;
                float t0 = s.time, t1 = t0 + Time.deltaTime, length = clip.length;
                while (loop && t1 > length)
                {
                    Fire(clip, t0, length, s.fresh);
                    t0 = 0;
                    t1 -= length;
                    s.fresh = true;
                }
                if (!loop && t1 >= length)
                {
                    Fire(clip, t0, length, s.fresh);
                    if (on) s.done = true;
                    else states.Remove(clip);
                    continue;
                }
                Fire(clip, t0, t1, s.fresh);
                s.fresh = false;
                s.time = t1;
            }
        }

        // Events in (from, to], or [from, to] when the clip has just started a cycle.
        private void Fire(AnimationClip clip, float from, float to, bool fromStart)
        {
            foreach (var e in clip.events)
            {
                if (!(e.time > from || fromStart && e.time == from) || e.time > to) continue;
                bool received = false;
                foreach (var b in gameObject.components.OfType<MonoBehaviour>().ToList())
                    received |= Engine.Send(b, e.functionName);
                if (!received) Debug.LogError($"AnimationEvent '{e.functionName}' on '{name}' has no receiver.");
            }
        }
    }
}
