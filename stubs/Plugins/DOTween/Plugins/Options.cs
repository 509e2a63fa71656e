// Stand-in for DOTween (Demigiant): the per-plugin option structs that tweener types carry.
namespace DG.Tweening.Plugins.Options
{
    public struct FloatOptions
    {
        public bool snapping;
    }

    public struct VectorOptions
    {
        public AxisConstraint axisConstraint;
        public bool snapping;
    }

    public struct ColorOptions
    {
        public bool alphaOnly;
    }

    public struct RectOptions
    {
        public bool snapping;
    }

    public struct QuaternionOptions
    {
        public RotateMode rotateMode;
    }

    public struct NoOptions
    {
    }

    /// <summary>
    /// Orientation here is only a look-ahead flag and amount, whereas DOTween's path options can
    /// also aim at a fixed point or transform.
    /// </summary>
    public struct PathOptions
    {
        public PathMode mode;
        public bool isClosedPath;
        public AxisConstraint lockPositionAxis;
        public AxisConstraint lockRotationAxis;
        public bool hasLookAt;
        public float lookAhead;
        public bool isLocal;
    }
}
