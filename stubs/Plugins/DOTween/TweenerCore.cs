// Stand-in for DOTween (Demigiant): a tweener of one value, read with a getter and written with a setter.
using DG.Tweening.Plugins.Core;

namespace DG.Tweening.Core
{
    public class TweenerCore<T1, T2, TPlugOptions> : Tweener where TPlugOptions : struct
    {
        public T2 startValue;
        public T2 endValue;
        public T2 changeValue;
        public TPlugOptions plugOptions;
        public DOGetter<T1> getter;
        public DOSetter<T1> setter;

        internal TweenPlugin<T1, T2, TPlugOptions> plugin;

        internal TweenerCore(DOGetter<T1> getter, DOSetter<T1> setter, T2 endValue, float duration, TweenPlugin<T1, T2, TPlugOptions> plugin)
        {
            this.getter = getter;
            this.setter = setter;
            this.endValue = endValue;
            this.duration = duration;
            this.plugin = plugin;
            TweenManager.Add(this);
        }

        internal override bool Startup()
        {
            startValue = plugin.ConvertToStartValue(this, getter());
            if (isRelative)
            {
                plugin.SetRelativeEndValue(this);
            }
            plugin.SetChangeValue(this);
            if (isSpeedBased)
            {
                // With SetSpeedBased the duration given is units per second.
                float speed = duration;
                duration = speed > 0 ? plugin.GetSpeedBasedDuration(this, speed) : 0;
            }
            return true;
        }

        internal override void RenderLoop(int loopIndex, float fromTime, float toTime, bool loopJustStarted, bool withCallbacks)
        {
            plugin.Apply(this, loopIndex, fromTime, toTime, withCallbacks);
        }
    }
}
