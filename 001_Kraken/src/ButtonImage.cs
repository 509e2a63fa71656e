using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A button's image that can be drawn desaturated (greyed out) through its material's _Saturation
/// (1 is full colour, 0 grey); the image gets its own material copy so other images keep theirs.
/// </summary>
public class ButtonImage : Image
{
    private static readonly string SATURATION_PROPERTY = "_Saturation";

    [SerializeField, Range(0f, 1f)]
    private float saturation = 1f;
    private Material ownMaterial;

    public float Saturation
    {
        get { return saturation; }
        set
        {
            value = Mathf.Clamp01(value);
            if (saturation != value)
            {
                saturation = value;
                ApplySaturation();
            }
        }
    }

    protected override void Start()
    {
        base.Start();
        ApplySaturation();
    }

    private void ApplySaturation()
    {
        Material source = material;
        if (source == null || !source.HasProperty(SATURATION_PROPERTY))
        {
            return;
        }
        if (ownMaterial == null || ownMaterial != source)
        {
            ownMaterial = new Material(source);
            material = ownMaterial;
        }
        ownMaterial.SetFloat(SATURATION_PROPERTY, saturation);
        SetMaterialDirty();
    }
}
