// Stand-in for iTween (Pixelplacement): value tweens run by a component on the target, stopped by name.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class iTween : MonoBehaviour
{
    /// <summary>
    /// Only these two ease types exist in this stub, whereas iTween itself defines many more,
    /// easeOutExpo among them.
    /// </summary>
    public enum EaseType
    {
        linear,
        easeOutQuint
    }

    private static readonly List<iTween> running = new List<iTween>();

    private string tweenName;
    private float delay;
    private float time;
    private EaseType easeType;
    private Action<float> apply;
    private Action complete;
    private float elapsed;

    /// <summary>The arguments of a tween, given as name, value, name, value...</summary>
    public static Hashtable Hash(params object[] args)
    {
        Hashtable table = new Hashtable(args.Length / 2);
        if (args.Length % 2 != 0)
        {
            Debug.LogError("iTween: Hash requires an even number of arguments.");
            return null;
        }
        for (int i = 0; i < args.Length - 1; i += 2)
        {
            table.Add(args[i], args[i + 1]);
        }
        return table;
    }

    /// <summary>
    /// Tweens a value from "from" to "to" (over "time", or at "speed" units a second) and sends each step
    /// to the method named "onupdate" on the target.
    /// </summary>
    public static void ValueTo(GameObject target, Hashtable args)
    {
        if (target == null || args == null || !args.Contains("from") || !args.Contains("to"))
        {
            Debug.LogError("iTween: ValueTo requires a target and \"from\" and \"to\" values.");
            return;
        }
        object from = args["from"];
        object to = args["to"];
        Func<float, object> value;
        float distance;
        if (from is Vector2 && to is Vector2)
        {
            Vector2 a = (Vector2)from;
            Vector2 b = (Vector2)to;
            value = p => a + (b - a) * p;
            distance = (b - a).magnitude;
        }
        else if (from is Vector3 && to is Vector3)
        {
            Vector3 a = (Vector3)from;
            Vector3 b = (Vector3)to;
            value = p => a + (b - a) * p;
            distance = (b - a).magnitude;
        }
        else
        {
            // Only Vector2, Vector3 and numbers are tweened here; iTween also tweens Color and
            // Rect values, which Convert.ToSingle cannot convert, so such a call throws in this
            // stub.
            float a = Convert.ToSingle(from);
            float b = Convert.ToSingle(to);
            value = p => a + (b - a) * p;
            distance = Math.Abs(b - a);
        }
        // Updates always go to the target here: iTween's "onupdatetarget", "oncomplete" and
        // "looptype" arguments are ignored, so no completion callback is ever set.
        string onUpdate = args["onupdate"] as string;
        Action<float> apply = p =>
        {
            if (!string.IsNullOrEmpty(onUpdate))
            {
                target.SendMessage(onUpdate, value(p), SendMessageOptions.DontRequireReceiver);
            }
        };
        Launch(target, args["name"] as string, Duration(args, distance), Number(args, "delay", 0), Ease(args), apply, null);
    }

    /// <summary>Stops and removes every running tween of that name.</summary>
    public static void StopByName(string name)
    {
        foreach (iTween tween in running.ToArray())
        {
            if (tween != null && tween.tweenName == name)
            {
                tween.Stop();
            }
        }
    }

    internal static iTween Launch(GameObject target, string name, float time, float delay, EaseType easeType, Action<float> apply, Action complete)
    {
        iTween tween = target.AddComponent<iTween>();
        tween.tweenName = name;
        tween.time = time;
        tween.delay = delay;
        tween.easeType = easeType;
        tween.apply = apply;
        tween.complete = complete;
        running.Add(tween);
        return tween;
    }

    internal void Stop()
    {
        running.Remove(this);
        apply = null;
        complete = null;
        Destroy(this);
    }

    private void Update()
    {
        if (apply == null)
        {
            return;
        }
        elapsed += Time.deltaTime;
        if (elapsed < delay)
        {
            return;
        }
        float percentage = time > 0 ? Mathf.Clamp01((elapsed - delay) / time) : 1;
        apply(Evaluate(easeType, percentage));
        if (percentage >= 1)
        {
            Action done = complete;
            Stop();
            if (done != null)
            {
                done();
            }
        }
    }

    private void OnDestroy()
    {
        running.Remove(this);
    }

    private static float Evaluate(EaseType easeType, float t)
    {
        switch (easeType)
        {
            case EaseType.easeOutQuint:
                t -= 1;
                return t * t * t * t * t + 1;
            default:
                return t;
        }
    }

    private static float Duration(Hashtable args, float distance)
    {
        if (args.Contains("speed"))
        {
            float speed = Number(args, "speed", 0);
            return speed > 0 ? distance / speed : 0;
        }
        return Number(args, "time", 1);
    }

    private static float Number(Hashtable args, string key, float fallback)
    {
        return args.Contains(key) ? Convert.ToSingle(args[key]) : fallback;
    }

    private static EaseType Ease(Hashtable args)
    {
        object ease = args["easetype"];
        if (ease is EaseType)
        {
            return (EaseType)ease;
        }
        EaseType parsed;
        if (ease is string && Enum.TryParse((string)ease, out parsed))
        {
            return parsed;
        }
        // With no "easetype" this stub tweens linearly, where iTween's default ease is
        // easeOutExpo.
        return EaseType.linear;
    }
}
