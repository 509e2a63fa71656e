using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Sets an Animator's parameters and keeps their values, so that values set before the animator
/// has its controller (loaded asynchronously), or before a new controller is swapped in, are
/// applied once it is there. Triggers set meanwhile fire once on arrival.
/// </summary>
[RequireComponent(typeof(Animator))]
public class AnimatorParameterController : MonoBehaviour
{
    private Animator _animator;
    private readonly Dictionary<string, bool> bools = new Dictionary<string, bool>();
    private readonly Dictionary<string, float> floats = new Dictionary<string, float>();
    private readonly HashSet<string> pendingTriggers = new HashSet<string>();

    public Animator animator
    {
        get
        {
            if (_animator == null)
            {
                _animator = GetComponent<Animator>();
            }
            return _animator;
        }
    }

    /// <summary>
    /// True once the animator has a controller to take parameters.
    /// </summary>
    public bool Ready
    {
        get { return animator != null && animator.runtimeAnimatorController != null; }
    }

    public RuntimeAnimatorController runtimeAnimatorController
    {
        get { return animator.runtimeAnimatorController; }
        set
        {
            animator.runtimeAnimatorController = value;
            ApplyParameters();
        }
    }

    void OnEnable()
    {
        // An animator loses its parameter values while its object is inactive.
        ApplyParameters();
    }

    public void SetBool(string name, bool value)
    {
        bools[name] = value;
        if (Ready)
        {
            animator.SetBool(name, value);
        }
    }

    public void SetFloat(string name, float value)
    {
        floats[name] = value;
        if (Ready)
        {
            animator.SetFloat(name, value);
        }
    }

    public void SetTrigger(string name)
    {
        if (Ready)
        {
            animator.SetTrigger(name);
        }
        else
        {
            pendingTriggers.Add(name);
        }
    }

    /// <summary>
    /// Forgets every kept value and removes the controller, for reuse of the object.
    /// </summary>
    public void Reset()
    {
        bools.Clear();
        floats.Clear();
        pendingTriggers.Clear();
        if (animator != null)
        {
            animator.runtimeAnimatorController = null;
        }
    }

    private void ApplyParameters()
    {
        if (!Ready)
        {
            return;
        }
        foreach (var pair in bools)
        {
            animator.SetBool(pair.Key, pair.Value);
        }
        foreach (var pair in floats)
        {
            animator.SetFloat(pair.Key, pair.Value);
        }
        foreach (string trigger in pendingTriggers)
        {
            animator.SetTrigger(trigger);
        }
        pendingTriggers.Clear();
    }
}
