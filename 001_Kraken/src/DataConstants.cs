public static class DataConstants
{
    /// <summary>
    /// Avatar class sent with a chosen avatar; NONE picks the avatar by its id alone.
    /// </summary>
    public enum AvatarClass
    {
        NONE = 0
    }
}
