// Stand-in for UnityEngine.Playables and UnityEngine.Animations (Unity can't be had here): plain handles whose time runs with Time while their graph plays; nothing is posed.
using UnityEngine.Animations;

namespace UnityEngine.Playables
{
    public enum DirectorUpdateMode { DSPClock, GameTime, UnscaledGameTime, Manual }

    public partial struct PlayableGraph
    {
        internal sealed class State { public string name; public bool playing, destroyed; public DirectorUpdateMode mode = DirectorUpdateMode.GameTime; }
        internal State state;

        public static PlayableGraph Create() => Create(null);
        public static PlayableGraph Create(string name) => new PlayableGraph { state = new State { name = name } };
        public bool IsValid() => state != null && !state.destroyed;
        public bool IsPlaying() => IsValid() && state.playing;
        public void Play() { if (IsValid()) state.playing = true; }
        public void Stop() { if (IsValid()) state.playing = false; }
        public void Destroy() { if (state != null) state.destroyed = true; }
        public void SetTimeUpdateMode(DirectorUpdateMode value) { if (IsValid()) state.mode = value; }
    }
}

namespace UnityEngine.Animations
{
    using UnityEngine.Playables;

    public partial struct AnimationClipPlayable
    {
        internal sealed class State { public PlayableGraph graph; public AnimationClip clip; public double baseTime, baseAt; public double speed = 1; public bool footIK = true, destroyed; }
        private State state;

        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip) => new AnimationClipPlayable { state = new State { graph = graph, clip = clip, baseAt = Time.timeAsDouble } };
        public bool IsValid() => state != null && !state.destroyed && state.graph.IsValid();
        /// <summary>
        /// Time here always follows scaled Time.timeAsDouble and never reads the graph's update
        /// mode, unlike Unity, where a Manual graph advances only when evaluated and
        /// UnscaledGameTime uses unscaled time; time while the graph is stopped also counts once it
        /// plays again, though a stopped Unity graph does not advance its playables.
        /// </summary>
        private double Now => state.graph.IsPlaying() ? state.baseTime + (Time.timeAsDouble - state.baseAt) * state.speed : state.baseTime;
        public double GetTime() => state == null ? 0 : Now;
        public void SetTime(double value) { if (state == null) return; state.baseTime = value; state.baseAt = Time.timeAsDouble; }
        public void SetSpeed(double value) { if (state == null) return; state.baseTime = Now; state.baseAt = Time.timeAsDouble; state.speed = value; }
        public void SetApplyFootIK(bool value) { if (state != null) state.footIK = value; }
        public void Destroy() { if (state != null) state.destroyed = true; }
    }

    public partial struct AnimationPlayableOutput
    {
        private PlayableGraph graph;
        public Animator target { get; private set; }
        public AnimationClipPlayable source { get; private set; }

        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target) => new AnimationPlayableOutput { graph = graph, target = target };
        public void SetSourcePlayable(AnimationClipPlayable value) => source = value;
    }
}
