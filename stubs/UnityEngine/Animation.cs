// Stand-in for Unity's animation: an Animator plays its controller's clips by name on the engine clock.
namespace UnityEngine
{
    public class AnimationClip : Object
    {
        public float length;
        public AnimationEvent[] events = new AnimationEvent[0];
    }

    public class AnimationEvent
    {
        public string functionName;
        public float time;
        public float floatParameter;
        public int intParameter;
        public string stringParameter;
    }

    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips = new AnimationClip[0];
    }

    public struct AnimatorStateInfo
    {
        internal AnimatorStateInfo(int fullPathHash, float normalizedTime, float length)
        {
            this.fullPathHash = fullPathHash;
            this.normalizedTime = normalizedTime;
            this.length = length;
        }

        public int fullPathHash { get; }
        public float normalizedTime { get; }
        public float length { get; }
    }

    public struct AnimatorClipInfo
    {
        internal AnimatorClipInfo(AnimationClip clip)
        {
            this.clip = clip;
        }

        public AnimationClip clip { get; }
    }

    /// <summary>
    /// One layer, no blending. <see cref="SetTrigger"/> starts the controller's clip of the same
    /// name (compared without case, '_' matching ' ', so "attack_slash" plays "Attack Slash");
    /// the clip runs at <see cref="speed"/> on <see cref="Time.time"/> and then the animator is idle
    /// (hash 0, length 0, no clip). Transitions are instant.
    /// </summary>
    public class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController;
        [SerializeField] private float m_speed = 1f;
        private AnimationClip m_clip;
        private float m_clipTime;
        private float m_lastTime;

        public float speed
        {
            get => m_speed;
            set
            {
                Advance();
                m_speed = value;
            }
        }

        /// <summary>
        /// Unity's SetTrigger only sets a parameter that the controller's transitions read; here
        /// the clip whose name matches starts at once, and a name that matches no clip leaves the
        /// animator idle.
        /// </summary>
        public void SetTrigger(string name)
        {
            Advance();
            m_clip = null;
            string wanted = Key(name);
            foreach (AnimationClip clip in runtimeAnimatorController?.animationClips ?? new AnimationClip[0])
            {
                if (clip != null && Key(clip.name) == wanted) m_clip = clip;
            }
            m_clipTime = 0f;
        }

        public bool IsInTransition(int layerIndex) => false;

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            Advance();
            // The hash here is the .NET string hash of the normalized clip name, unlike Unity,
            // which reports Animator.StringToHash of the state's full path.
            return m_clip == null ? default
                : new AnimatorStateInfo(Key(m_clip.name).GetHashCode(), m_clipTime / m_clip.length, m_clip.length);
        }

        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => default;

        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex)
        {
            Advance();
            return m_clip == null ? new AnimatorClipInfo[0] : new[] { new AnimatorClipInfo(m_clip) };
        }

        public AnimatorClipInfo[] GetNextAnimatorClipInfo(int layerIndex) => new AnimatorClipInfo[0];

        private void Advance()
        {
            if (m_clip != null)
            {
                m_clipTime += (Time.time - m_lastTime) * m_speed;
                if (m_clipTime >= m_clip.length) m_clip = null;
            }
            m_lastTime = Time.time;
        }

        private static string Key(string name) => name.Replace('_', ' ').ToLowerInvariant();
    }
}
