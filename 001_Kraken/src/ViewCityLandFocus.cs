/// <summary>
/// Lands of the starting city that the tutorial brings into view, by what stands on them; the
/// values are the land ids of the city layout every player starts with.
/// </summary>
public static class ViewCityLandFocus
{
    /// <summary>
    /// The land of the barracks, where troops are trained.
    /// </summary>
    public const int TROOPS = 3;
}
