// Stand-in for DOTween (Demigiant): the base of every tween; the playhead, loops, delay and callbacks.
using System;
using DG.Tweening.Core;

namespace DG.Tweening
{
    public abstract class Tween
    {
        internal object target;
        internal float delay;
        internal float duration;
        internal int loops = 1;
        internal LoopType loopType = LoopType.Restart;
        internal Ease easeType = Ease.OutQuad;
        internal float easeOvershootOrAmplitude = 1.70158f;
        internal float easePeriod;
        internal bool isSpeedBased;
        internal bool isRelative;
        internal bool autoKill = true;

        internal TweenCallback onStart;
        internal TweenCallback onComplete;
        internal TweenCallback onKill;
        internal TweenCallback<int> onWaypointChange;

        internal bool active = true;
        internal bool isPlaying = true;
        internal bool isComplete;
        internal bool startupDone;
        internal bool playedOnce;
        internal Sequence sequenceParent;

        internal float elapsedDelay;
        internal float fullPosition;
        private int renderedLoop;
        private float renderedPosition;
        private bool rendered;

        /// <summary>Time of the whole tween, loops included, without its delay (infinite loops give infinity).</summary>
        internal float FullDuration
        {
            get { return loops < 0 ? float.PositiveInfinity : duration * loops; }
        }

        /// <summary>Prepares the tween the first time it plays: start values, speed-based duration.</summary>
        internal abstract bool Startup();

        /// <summary>Renders one loop of the tween between two times of that loop.</summary>
        internal abstract void RenderLoop(int loopIndex, float fromTime, float toTime, bool loopJustStarted, bool withCallbacks);

        /// <summary>Called by the update loop for a tween that is not inside a sequence.</summary>
        internal void Advance(float deltaTime)
        {
            if (!active || !isPlaying)
            {
                return;
            }
            if (elapsedDelay < delay)
            {
                elapsedDelay += deltaTime;
                if (elapsedDelay < delay)
                {
                    return;
                }
                deltaTime = elapsedDelay - delay;
            }
            if (!EnsureStarted())
            {
                return;
            }
            Goto(fullPosition + deltaTime, true);
        }

        internal bool EnsureStarted()
        {
            if (!startupDone)
            {
                startupDone = true;
                if (!Startup())
                {
                    TweenManager.Kill(this);
                    return false;
                }
            }
            if (!playedOnce)
            {
                playedOnce = true;
                if (onStart != null)
                {
                    onStart();
                }
            }
            return true;
        }

        /// <summary>
        /// Moves the playhead to the given time since the start (delay excluded), rendering every loop
        /// passed on the way, and completes the tween when it reaches its end.
        /// </summary>
        internal void Goto(float position, bool withCallbacks)
        {
            if (!active)
            {
                return;
            }
            float fullDuration = FullDuration;
            bool reachedEnd = position >= fullDuration;
            if (reachedEnd)
            {
                position = fullDuration;
            }
            if (position < 0)
            {
                position = 0;
            }
            int loopIndex;
            float loopPosition;
            if (reachedEnd)
            {
                loopIndex = Math.Max(loops - 1, 0);
                loopPosition = duration;
            }
            else if (duration <= 0)
            {
                loopIndex = 0;
                loopPosition = 0;
            }
            else
            {
                loopIndex = (int)(position / duration);
                loopPosition = position - loopIndex * duration;
            }
            fullPosition = position;

            if (!rendered || loopIndex < renderedLoop || (loopIndex == renderedLoop && loopPosition < renderedPosition))
            {
                // First render, or the playhead went back: start that loop afresh.
                bool justStarted = !rendered || loopIndex != renderedLoop || loopPosition == 0;
                rendered = true;
                renderedLoop = loopIndex;
                renderedPosition = 0;
                RenderLoop(loopIndex, 0, loopPosition, justStarted, withCallbacks);
            }
            else
            {
                while (renderedLoop < loopIndex)
                {
                    RenderLoop(renderedLoop, renderedPosition, duration, false, withCallbacks);
                    renderedLoop++;
                    renderedPosition = 0;
                    RenderLoop(renderedLoop, 0, 0, true, withCallbacks);
                }
                RenderLoop(loopIndex, renderedPosition, loopPosition, false, withCallbacks);
            }
            renderedLoop = loopIndex;
            renderedPosition = loopPosition;

            if (reachedEnd && !isComplete)
            {
                isComplete = true;
                isPlaying = false;
                if (onComplete != null && (withCallbacks || sequenceParent == null))
                {
                    onComplete();
                }
                if (autoKill && sequenceParent == null && active)
                {
                    TweenManager.Kill(this);
                }
            }
            else if (!reachedEnd)
            {
                isComplete = false;
            }
        }

        /// <summary>Puts the tween back to its start for another loop of the sequence holding it.</summary>
        internal void RewindInSequence()
        {
            if (!rendered)
            {
                return;
            }
            if (startupDone)
            {
                RenderLoop(0, 0, 0, true, false);
            }
            rendered = false;
            renderedLoop = 0;
            renderedPosition = 0;
            fullPosition = 0;
            isComplete = false;
        }

        /// <summary>Eased position of a loop, mirrored on the way back of a yoyo loop.</summary>
        internal float EasedPosition(int loopIndex, float time)
        {
            if (loopType == LoopType.Yoyo && loopIndex % 2 == 1)
            {
                time = duration - time;
            }
            return EaseManager.Evaluate(easeType, time, duration, easeOvershootOrAmplitude, easePeriod);
        }
    }

    public abstract class Tweener : Tween
    {
    }
}
