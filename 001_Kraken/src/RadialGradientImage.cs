using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// An image with a radial gradient (a ring's glow): Radius is the gradient's radius as a fraction
/// of the image's size, Offset moves its centre. Both feed the material's _Radius and _Offset.
/// </summary>
public class RadialGradientImage : Image
{
    [SerializeField]
    private float radius = 0.5f;
    [SerializeField]
    private Vector2 offset = Vector2.zero;
    private Material ownMaterial;

    public float Radius
    {
        get { return radius; }
        set
        {
            radius = value;
            ApplyGradient();
        }
    }

    public Vector2 Offset
    {
        get { return offset; }
        set
        {
            offset = value;
            ApplyGradient();
        }
    }

    protected override void Start()
    {
        base.Start();
        ApplyGradient();
    }

    private void ApplyGradient()
    {
        Material source = material;
        if (source == null || !source.HasProperty("_Radius"))
        {
            return;
        }
        if (ownMaterial == null || ownMaterial != source)
        {
            ownMaterial = new Material(source);
            material = ownMaterial;
        }
        ownMaterial.SetFloat("_Radius", radius);
        ownMaterial.SetVector("_Offset", new Vector4(offset.x, offset.y, 0f, 0f));
        SetMaterialDirty();
    }
}
