// Stand-in for Unity's animation system (no clips are played here): Animator keeps its parameter
// values for real, RuntimeAnimatorController declares the parameters and clips (the asset bundle
// fills its public lists), AnimatorOverrideController keeps clip overrides over a base controller.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    [Serializable]
    public class AnimatorControllerParameter
    {
        public string name;
        public AnimatorControllerParameterType type;
    }

    public class AnimationClip : Object
    {
        public AnimationClip() => Resources.Track(this);
    }

    public class RuntimeAnimatorController : Object
    {
        /// <summary>Declared by the asset bundle (or a test): the controller's parameters and clips.</summary>
        public List<AnimatorControllerParameter> parameters = new();
        public List<AnimationClip> clips = new();

        public RuntimeAnimatorController() => Resources.Track(this);

        public virtual AnimationClip[] animationClips => clips.ToArray();
        internal virtual IEnumerable<AnimatorControllerParameter> DeclaredParameters => parameters;
    }

    public class AnimatorOverrideController : RuntimeAnimatorController
    {
        private readonly Dictionary<AnimationClip, AnimationClip> _overrides = new();

        [field: SerializeField] public RuntimeAnimatorController runtimeAnimatorController { get; set; }

        public AnimatorOverrideController() { }
        public AnimatorOverrideController(RuntimeAnimatorController controller) => runtimeAnimatorController = controller;

        /// <summary>The overriding clip if set, otherwise the original; setting null removes the override.</summary>
        public AnimationClip this[AnimationClip original]
        {
            get => _overrides.TryGetValue(original, out AnimationClip clip) ? clip : original;
            set { if (value == null) _overrides.Remove(original); else _overrides[original] = value; }
        }

        public override AnimationClip[] animationClips => runtimeAnimatorController?.animationClips ?? Array.Empty<AnimationClip>();
        internal override IEnumerable<AnimatorControllerParameter> DeclaredParameters =>
            runtimeAnimatorController?.DeclaredParameters ?? Enumerable.Empty<AnimatorControllerParameter>();
    }

    public class Animator : Behaviour
    {
        [SerializeField] private RuntimeAnimatorController _controller;
        private readonly Dictionary<string, float> _floats = new();
        private readonly Dictionary<string, int> _ints = new();
        private readonly Dictionary<string, bool> _bools = new();

        /// <summary>Changing the controller resets every parameter to its default, as in Unity.</summary>
        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => _controller;
            set
            {
                if (ReferenceEquals(_controller, value)) return;
                _controller = value;
                _floats.Clear(); _ints.Clear(); _bools.Clear();
            }
        }

        public AnimatorControllerParameter[] parameters =>
            _controller == null ? Array.Empty<AnimatorControllerParameter>()
                : _controller.DeclaredParameters.Select(p => new AnimatorControllerParameter { name = p.name, type = p.type }).ToArray();

        public void SetFloat(string name, float value) { Check(name); _floats[name] = value; }
        public void SetInteger(string name, int value) { Check(name); _ints[name] = value; }
        public void SetBool(string name, bool value) { Check(name); _bools[name] = value; }
        /// <summary>A trigger stays set (GetBool reads it) until the controller changes; nothing consumes it here.</summary>
        public void SetTrigger(string name) { Check(name); _bools[name] = true; }
        public float GetFloat(string name) => _floats.TryGetValue(name, out float v) ? v : 0f;
        public int GetInteger(string name) => _ints.TryGetValue(name, out int v) ? v : 0;
        public bool GetBool(string name) => _bools.TryGetValue(name, out bool v) && v;

        private void Check(string name)
        {
            if (_controller != null && _controller.DeclaredParameters.All(p => p.name != name))
                Debug.LogWarning($"Animator: parameter '{name}' does not exist.");
        }
    }
}
