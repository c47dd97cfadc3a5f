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
        private Dictionary<string, object> parameters = new();
        private AnimatorStateInfo current;
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }

        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity) =>
            current = new AnimatorStateInfo { state = stateName, normalizedTime = float.IsNegativeInfinity(normalizedTime) ? 0f : normalizedTime };
        // No pose is evaluated.
        public void Update(float deltaTime) { }
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => current;

        private void Set(string name, object value) => parameters = new Dictionary<string, object>(parameters) { [name] = value };
        private T Get<T>(string name) => parameters.TryGetValue(name, out object v) && v is T t ? t : default;
        public void SetFloat(string name, float value) => Set(name, value);
        public float GetFloat(string name) => Get<float>(name);
        public void SetBool(string name, bool value) => Set(name, value);
        public bool GetBool(string name) => Get<bool>(name);
        public void SetInteger(string name, int value) => Set(name, value);
        public int GetInteger(string name) => Get<int>(name);
        public void SetTrigger(string name) => Set(name, true);
        public void ResetTrigger(string name) => Set(name, false);
    }
}
