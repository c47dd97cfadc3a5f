// Stand-in for the engine's animation: clips and controllers are named data; the Animator records the state played and the parameters set, and poses nothing.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class AnimationClip : Object
    {
        public float length { get; set; }
    }

    public class RuntimeAnimatorController : Object
    {
        private AnimationClip[] clips = Array.Empty<AnimationClip>();
        public virtual AnimationClip[] animationClips { get => (AnimationClip[])clips.Clone(); set => clips = value ?? Array.Empty<AnimationClip>(); }
    }

    public class AnimatorOverrideController : RuntimeAnimatorController
    {
        // Written as a new dictionary each time, so copies never share one.
        private Dictionary<string, AnimationClip> overrides = new();
        public AnimatorOverrideController() { }
        public AnimatorOverrideController(RuntimeAnimatorController controller) { runtimeAnimatorController = controller; }
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public AnimationClip this[string name]
        {
            get => overrides.TryGetValue(name, out AnimationClip c) ? c : null;
            set => overrides = new Dictionary<string, AnimationClip>(overrides) { [name] = value };
        }
        // The base controller's clips with the overriding ones in their place.
        public override AnimationClip[] animationClips
        {
            get => (runtimeAnimatorController?.animationClips ?? Array.Empty<AnimationClip>())
                .Select(c => c != null && overrides.TryGetValue(c.name, out AnimationClip o) && o != null ? o : c).ToArray();
            set { }
        }
    }

    public struct AnimatorStateInfo
    {
        internal string state;
        public float normalizedTime { get; internal set; }
        public bool IsName(string name) => state != null && state == name;
    }

    public class Animator : Behaviour
    {
        private readonly Dictionary<string, float> parameters = new();
        private AnimatorStateInfo current;
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }

        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity) =>
            current = new AnimatorStateInfo { state = stateName, normalizedTime = float.IsNegativeInfinity(normalizedTime) ? 0f : normalizedTime };
        // No pose is evaluated.
        public void Update(float deltaTime) { }
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => current;

        public void SetFloat(string name, float value) => parameters[name] = value;
        public float GetFloat(string name) => parameters.GetValueOrDefault(name);
    }
}
