// Stand-in for DOTween (Demigiant): a sequence of tweens, intervals and callbacks laid on one timeline.
using System.Collections.Generic;
using DG.Tweening.Core;

namespace DG.Tweening
{
    public sealed class Sequence : Tween
    {
        private sealed class Item
        {
            internal float position;
            internal Tween tween;
            internal TweenCallback callback;
        }

        private readonly List<Item> items = new List<Item>();
        internal float lastInsertPosition;

        internal Sequence()
        {
            easeType = Ease.Linear;
            TweenManager.Add(this);
        }

        internal void InsertTween(float position, Tween tween)
        {
            if (tween == null || !tween.active || tween.sequenceParent != null)
            {
                return;
            }
            // A nested tween is played by the sequence only.
            TweenManager.Remove(tween);
            tween.sequenceParent = this;
            tween.isPlaying = false;
            items.Add(new Item { position = position, tween = tween });
            lastInsertPosition = position;
            float end = position + tween.delay + tween.FullDuration;
            if (end > duration)
            {
                duration = end;
            }
        }

        internal void InsertCallback(float position, TweenCallback callback)
        {
            items.Add(new Item { position = position, callback = callback });
            lastInsertPosition = position;
            if (position > duration)
            {
                duration = position;
            }
        }

        internal void AppendInterval(float interval)
        {
            lastInsertPosition = duration;
            duration += interval;
        }

        internal override bool Startup()
        {
            items.Sort((a, b) => a.position.CompareTo(b.position));
            return true;
        }

        internal override void RenderLoop(int loopIndex, float fromTime, float toTime, bool loopJustStarted, bool withCallbacks)
        {
            bool backwards = loopType == LoopType.Yoyo && loopIndex % 2 == 1;
            if (loopJustStarted && loopIndex > 0 && !backwards)
            {
                // A new loop that starts over: the nested tweens go back to their start.
                for (int i = items.Count - 1; i >= 0; i--)
                {
                    if (items[i].tween != null)
                    {
                        items[i].tween.RewindInSequence();
                    }
                }
            }
            float from = duration * EaseManager.Evaluate(easeType, fromTime, duration, easeOvershootOrAmplitude, easePeriod);
            float to = duration * EaseManager.Evaluate(easeType, toTime, duration, easeOvershootOrAmplitude, easePeriod);
            // On a backwards yoyo pass this stub only moves the nested tweens back and never fires
            // the sequence's inserted callbacks. DOTween also fires a callback when a backwards
            // pass crosses its position.
            if (backwards)
            {
                from = duration - from;
                to = duration - to;
                for (int i = items.Count - 1; i >= 0 && active; i--)
                {
                    Tween tween = items[i].tween;
                    if (tween != null && tween.startupDone && to < items[i].position + tween.delay + tween.FullDuration)
                    {
                        tween.Goto(to - items[i].position - tween.delay, false);
                    }
                }
                return;
            }
            for (int i = 0; i < items.Count && active; i++)
            {
                Item item = items[i];
                if (item.callback != null)
                {
                    bool reached = item.position <= to && (item.position > from || (loopJustStarted && item.position == from));
                    if (reached && withCallbacks)
                    {
                        item.callback();
                    }
                    continue;
                }
                Tween tween = item.tween;
                if (!tween.active)
                {
                    continue;
                }
                float local = to - item.position - tween.delay;
                if (local < 0 || (tween.isComplete && local >= tween.FullDuration))
                {
                    continue;
                }
                if (!tween.EnsureStarted())
                {
                    continue;
                }
                tween.Goto(local, withCallbacks);
            }
        }

        /// <summary>Killing a sequence kills the tweens nested in it.</summary>
        internal void KillChildren()
        {
            for (int i = 0; i < items.Count; i++)
            {
                Tween tween = items[i].tween;
                if (tween != null && tween.active)
                {
                    tween.active = false;
                    if (tween.onKill != null)
                    {
                        tween.onKill();
                    }
                }
            }
        }
    }
}
