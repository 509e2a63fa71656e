/// <summary>
/// Toast looks; Default, which is zero, is the only one.
/// </summary>
public enum ToastStyle
{
    Default = 0
}
