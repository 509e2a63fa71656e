/// <summary>
/// Progression modes: random, sequential or shuffle.
/// </summary>
public enum elias_progression_modes
{
    elias_progression_random,
    elias_progression_sequential,
    elias_progression_shuffle
}
