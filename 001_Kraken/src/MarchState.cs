/// <summary>
/// March states: SPEEDUP, WIN and LOSS, numbered from 1.
/// </summary>
public enum MarchState
{
    SPEEDUP = 1,
    WIN = 2,
    LOSS = 3
}
