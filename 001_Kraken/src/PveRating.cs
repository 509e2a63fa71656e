/// <summary>
/// PVE difficulty ratings from EASY at 1 to IMPOSSIBLE at 4.
/// </summary>
public enum PveRating {

    EASY = 1,
    MEDIUM = 2,
    HARD = 3,
    IMPOSSIBLE = 4
}
