/*
 * Drives a shader vignette by pushing radius, color and center into a list of materials and, when
 * setGlobalProperties is on, into global shader properties. Each setter acts only when the value
 * changes. It writes the value to every listed material that has the matching property, then
 * prunes null entries if any were met. Color, Center and Active changes also call every registered
 * observer with the active flag and color. Materials can be added and removed at runtime with
 * reference counting, and Awake must run before any setter because the setters iterate
 * fullMaterialsList.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JALMELIO.Utility;
using UnityEngine;

public class VignetteController : MonoBehaviour
{
    public delegate void VignetteObserver(bool active, Color color);

    [Header("Settings")]
    public bool setGlobalProperties;
    public float targetRadius;

    [Space]
    public Material[] vignetteMaterials;

    /// <summary>
    /// Starts as a copy of vignetteMaterials in Awake and also receives materials added at runtime;
    /// every setter writes to all of its entries.
    /// </summary>
    [NonSerialized] public List<Material> fullMaterialsList;
    /// <summary>
    /// Set when an update meets a null material and reset at the start of each setter, so
    /// ResolveMaterialErrors only prunes after a pass that found one.
    /// </summary>
    private bool materialError;

    // Radius of the vignette
    private float _radius;
    public float Radius
    {
        get
        {
            return _radius;
        }
        set
        {
            // Radius changes update materials but call no observers; only Color, Center and Active
            // notify.
            if (_radius != value)
            {
                _radius = value;
                materialError = false;
                if (setGlobalProperties)
                {
                    Shader.SetGlobalFloat(radiusProperty, _radius);
                }

                for (int count = fullMaterialsList.Count, i = 0; i < count; i++)
                {
                    var material = fullMaterialsList[i];
                    UpdateRadius(material);
                }
                ResolveMaterialErrors();

            }
        }
    }

    /// <summary>
    /// Materials without the property are skipped silently. A null entry instead sets materialError
    /// and logs, and the caller prunes it afterwards; UpdateColor and UpdateCenter follow the same
    /// rule.
    /// </summary>
    protected void UpdateRadius(Material material)
    {
        if (material != null && material.HasProperty(radiusProperty))
        {
            material.SetFloat(radiusProperty, _radius);
        }
        if (material == null)
        {
            materialError = true;
            Logging.LogError("Null material registered in vignette controller!");
        }
    }

    // Color of the vignette, gradient will default to black
    private Color _color = Color.clear;
    public Color Color
    {
        get
        {
            return _color;
        }
        set
        {
            if (_color != value)
            {
                _color = value;
                materialError = false;
                if (setGlobalProperties)
                {
                    Shader.SetGlobalColor(colorProperty, _color);
                }

                for (int count = fullMaterialsList.Count, i = 0; i < count; i++)
                {
                    var material = fullMaterialsList[i];
                    UpdateColor(material);
                }

                ResolveMaterialErrors();
                NotifyObservers();
            }
        }
    }

    protected void UpdateColor(Material material)
    {
        if (material != null && material.HasProperty(colorProperty))
        {
            material.SetColor(colorProperty, _color);
        }
        if (material == null)
        {
            materialError = true;
            Logging.LogError("Null material registered in vignette controller!");
        }
    }

    // Center of the vignette (in world coordinates)
    private Vector3 _center;
    public Vector3 Center
    {
        get
        {
            return _center;
        }
        set
        {
            if (_center != value)
            {
                _center = value;
                if (setGlobalProperties)
                {
                    Shader.SetGlobalVector(centerProperty, _center);
                }
                materialError = false;

                for (int count = fullMaterialsList.Count, i = 0; i < count; i++)
                {
                    var material = fullMaterialsList[i];
                    UpdateCenter(material);
                }

                ResolveMaterialErrors();
                NotifyObservers();
            }
        }
    }

    protected void UpdateCenter(Material material)
    {
        if (material != null && material.HasProperty(centerProperty))
        {
            material.SetVector(centerProperty, _center);
        }
        if (material == null)
        {
            materialError = true;
            Logging.LogError("Null material registered in vignette controller!");
        }
    }

    // Whether or not the vignette is active
    private bool _active;
    public bool Active
    {
        get
        {
            return _active;
        }
        set
        {
            if (_active != value)
            {
                _active = value;
                NotifyObservers();
            }
        }
    }

    private void Awake()
    {
        fullMaterialsList = new List<Material>(vignetteMaterials);

        // _color starts as Color.clear, so assigning white is a real change: it pushes white to
        // every material and notifies observers. Active is already false, so that assignment
        // notifies no one.
        Color = Color.white;

        Active = false;
    }

    #region Unity Lifecycle Events

    public void OnEnable()
    {
        // OnEnable follows Awake, so on the first enable stashedColor is white and nothing
        // changes. After a disable, it restores the color saved then.
        Color = stashedColor;
    }

    // Set the color to white if this game object becomes disabled, but stach the color for the next time it is enabled
    private Color stashedColor = Color.white;
    public void OnDisable()
    {
        // The color is saved before being forced to white, so materials show white while this
        // component is disabled.
        stashedColor = Color;

        Color = Color.white;
    }

    #endregion

    #region Target Methods

    /// <summary>
    /// Membership uses the default equality of each object, so the same reference added twice
    /// counts once.
    /// </summary>
    private HashSet<object> vignetteTargets = new HashSet<object>();
    
    public void AddVignetteTarget(object target)
    {
        vignetteTargets.Add(target);
    }

    public bool IsVignetteTarget(object target)
    {
        return vignetteTargets.Contains(target);
    }

    public Color GetObjectColor(object target)
    {
        // Targets are exempt from the tint and get white; everything else gets the current color.
        return this.IsVignetteTarget(target) ? Color.white : _color;
    }

    public void ClearVignetteTargets()
    {
        vignetteTargets.Clear();
    }

    #endregion

    #region Observer Pattern

    [Header("Shader Properties")]
    public string colorProperty = "_HighlightColor";
    public string radiusProperty = "_Radius";
    public string centerProperty = "_CenterPoint";

    private HashSet<VignetteObserver> vignetteObservers = new HashSet<VignetteObserver>();
    public Dictionary<Material, int> observingMaterials = new Dictionary<Material, int>();

    public void Observe(VignetteObserver callback)
    {
        // HashSet.Add returns false for a delegate already registered. A new observer gets the
        // current state right away, and a repeat registration neither duplicates nor re-invokes
        // it.
        if (vignetteObservers.Add(callback))
        {
            callback.Invoke(Active, Color);
        }
    }

    public void RemoveObservation(VignetteObserver callback)
    {
        vignetteObservers.Remove(callback);
    }

    public void NotifyObservers()
    {
        if (vignetteObservers.Count > 0)
        {
            // Observers are copied to an array first, so a callback can add or remove observers
            // without breaking the loop; such changes take effect from the next notification.
            VignetteObserver[] observers = new VignetteObserver[vignetteObservers.Count];
            vignetteObservers.CopyTo(observers, 0);

            for (int i = 0; i < observers.Length; i++)
            {
                observers[i](Active, Color);
            }
        }
    }

    #endregion

    #region Observing Materials Methods

    /// <summary>
    /// Reference-counts materials: the first add appends the material to fullMaterialsList, and
    /// later adds only raise the count. Every add pushes the current radius, color and center into
    /// the material. For example, two adds and one remove leave the count at 1 and the material
    /// still listed.
    /// </summary>
    public void AddVignetteMaterial(Material materialToAdd)
    {
        if (materialToAdd == null)
        {
            return;
        }

        int count = 1;
        // TryGetValue sets count to 0 on a miss, so the new entry is stored with an explicit 1.
        // One remove after one add then drops it from the list.
        if (!observingMaterials.TryGetValue(materialToAdd, out count))
        {
            observingMaterials.Add(materialToAdd, 1);
            fullMaterialsList.Add(materialToAdd);
            UpdateRadius(materialToAdd);
            UpdateColor(materialToAdd);
            UpdateCenter(materialToAdd);
        }
        else
        {
            observingMaterials[materialToAdd] = count + 1;
            UpdateRadius(materialToAdd);
            UpdateColor(materialToAdd);
            UpdateCenter(materialToAdd);
        }
    }

    public void RemoveVignetteMaterial(Material materialToRemove)
    {
        // A null argument triggers a prune of null entries in fullMaterialsList instead of a
        // lookup.
        if (materialToRemove == null)
        {
            materialError = true;
            ResolveMaterialErrors();
            return;
        }
        
        int count = 0;
        // Only materials registered through AddVignetteMaterial are counted. Those from
        // vignetteMaterials are not in observingMaterials, so they stay in the list.
        if (observingMaterials.TryGetValue(materialToRemove, out count))
        {
            if (count == 1)
            {
                observingMaterials.Remove(materialToRemove);
                fullMaterialsList.Remove(materialToRemove);
            }
            else
            {
                observingMaterials[materialToRemove] = count - 1;
            }
        }
    }

    /// <summary>
    /// Kept between calls and cleared before each pass.
    /// </summary>
    private List<int> removals = new List<int>();
    private void ResolveMaterialErrors()
    {
        if (materialError)
        {
            removals.Clear();
            // Indices are collected from the end down, so removing them in that order never shifts
            // an index still waiting. Nulls at 1 and 3 are removed at 3, then 1.
            for (int i = fullMaterialsList.Count - 1; i >= 0; i--)
            {
                var material = fullMaterialsList[i];
                // A destroyed UnityEngine.Object compares equal to null, so destroyed materials
                // are pruned too.
                if (material == null)
                {
                    removals.Add(i);
                }
            }

            foreach (var removal in removals)
            {
                fullMaterialsList.RemoveAt(removal);
            }
        }
    }

    #endregion
}
