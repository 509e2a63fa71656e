// Stand-in for DOTween (Demigiant): the enums the game's tweens are set up with.
namespace DG.Tweening
{
    /// <summary>
    /// This enum holds only some of DOTween's eases and starts at Linear, so its numeric values
    /// differ from the library's, where Unset comes first.
    /// </summary>
    public enum Ease
    {
        Linear,
        InSine,
        OutSine,
        InOutSine,
        OutQuad,
        InOutQuart,
        OutQuart,
        InQuint,
        InExpo,
        OutExpo,
        OutElastic,
        InOutElastic,
        OutBack,
        InOutBack,
        OutBounce
    }

    public enum LoopType
    {
        Restart,
        Yoyo,
        Incremental
    }

    public enum RotateMode
    {
        Fast,
        FastBeyond360
    }

    public enum PathType
    {
        Linear,
        CatmullRom
    }

    public enum PathMode
    {
        Ignore,
        Full3D,
        TopDown2D
    }

    [System.Flags]
    public enum AxisConstraint
    {
        None = 0,
        X = 2,
        Y = 4,
        Z = 8
    }

    public delegate void TweenCallback();

    public delegate void TweenCallback<in T>(T value);
}

namespace DG.Tweening.Core
{
    public delegate T DOGetter<out T>();

    public delegate void DOSetter<in T>(T pNewValue);
}
