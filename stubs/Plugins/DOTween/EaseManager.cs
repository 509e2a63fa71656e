// Stand-in for DOTween (Demigiant): the ease curves (Robert Penner's equations, as DOTween uses them).
using System;

namespace DG.Tweening.Core
{
    internal static class EaseManager
    {
        private const float PiOver2 = (float)(Math.PI / 2);
        private const float TwoPi = (float)(Math.PI * 2);

        /// <summary>Eased position (0 to 1, beyond for back/elastic) for the time elapsed of the duration.</summary>
        internal static float Evaluate(Ease ease, float time, float duration, float overshootOrAmplitude, float period)
        {
            if (duration <= 0)
            {
                return 1;
            }
            float t = time / duration;
            switch (ease)
            {
                case Ease.Linear:
                    return t;
                case Ease.InSine:
                    return 1 - (float)Math.Cos(t * PiOver2);
                case Ease.OutSine:
                    return (float)Math.Sin(t * PiOver2);
                case Ease.InOutSine:
                    return -0.5f * ((float)Math.Cos(Math.PI * t) - 1);
                case Ease.OutQuad:
                    return -t * (t - 2);
                case Ease.OutQuart:
                    t -= 1;
                    return -(t * t * t * t - 1);
                case Ease.InOutQuart:
                    t *= 2;
                    if (t < 1)
                    {
                        return 0.5f * t * t * t * t;
                    }
                    t -= 2;
                    return -0.5f * (t * t * t * t - 2);
                case Ease.InQuint:
                    return t * t * t * t * t;
                case Ease.InExpo:
                    return time == 0 ? 0 : (float)Math.Pow(2, 10 * (t - 1));
                case Ease.OutExpo:
                    return time >= duration ? 1 : 1 - (float)Math.Pow(2, -10 * t);
                case Ease.OutBack:
                    t -= 1;
                    return t * t * ((overshootOrAmplitude + 1) * t + overshootOrAmplitude) + 1;
                case Ease.InOutBack:
                {
                    float s = overshootOrAmplitude * 1.525f;
                    t *= 2;
                    if (t < 1)
                    {
                        return 0.5f * (t * t * ((s + 1) * t - s));
                    }
                    t -= 2;
                    return 0.5f * (t * t * ((s + 1) * t + s) + 2);
                }
                case Ease.OutElastic:
                    return OutElastic(t, duration, overshootOrAmplitude, period);
                case Ease.InOutElastic:
                    return InOutElastic(t, duration, overshootOrAmplitude, period);
                case Ease.OutBounce:
                    return OutBounce(t);
                // Any other value gives the plain linear share in this stub, unlike DOTween, whose
                // fallback curve is OutQuad.
                default:
                    return t;
            }
        }

        private static float OutElastic(float t, float duration, float amplitude, float period)
        {
            if (t <= 0)
            {
                return 0;
            }
            if (t >= 1)
            {
                return 1;
            }
            if (period == 0)
            {
                period = duration * 0.3f;
            }
            float s = ElasticShift(ref amplitude, period);
            return amplitude * (float)Math.Pow(2, -10 * t) * (float)Math.Sin((t * duration - s) * TwoPi / period) + 1;
        }

        private static float InOutElastic(float t, float duration, float amplitude, float period)
        {
            if (t <= 0)
            {
                return 0;
            }
            if (t >= 1)
            {
                return 1;
            }
            t *= 2;
            if (period == 0)
            {
                period = duration * (0.3f * 1.5f);
            }
            float s = ElasticShift(ref amplitude, period);
            if (t < 1)
            {
                return -0.5f * (amplitude * (float)Math.Pow(2, 10 * (t - 1)) * (float)Math.Sin(((t - 1) * duration - s) * TwoPi / period));
            }
            return amplitude * (float)Math.Pow(2, -10 * (t - 1)) * (float)Math.Sin(((t - 1) * duration - s) * TwoPi / period) * 0.5f + 1;
        }

        /// <summary>The elastic curves' phase shift for the amplitude (raised to 1 when below it) and period.</summary>
        private static float ElasticShift(ref float amplitude, float period)
        {
            if (amplitude < 1)
            {
                amplitude = 1;
                return period / 4;
            }
            return period / TwoPi * (float)Math.Asin(1 / amplitude);
        }

        private static float OutBounce(float t)
        {
            if (t < 1 / 2.75f)
            {
                return 7.5625f * t * t;
            }
            if (t < 2 / 2.75f)
            {
                t -= 1.5f / 2.75f;
                return 7.5625f * t * t + 0.75f;
            }
            if (t < 2.5f / 2.75f)
            {
                t -= 2.25f / 2.75f;
                return 7.5625f * t * t + 0.9375f;
            }
            t -= 2.625f / 2.75f;
            return 7.5625f * t * t + 0.984375f;
        }
    }
}
