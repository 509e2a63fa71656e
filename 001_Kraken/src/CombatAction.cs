/// <summary>
/// Combat actions numbered 1 to 5: initiate, reinforce, train, heal, march.
/// </summary>
public enum CombatAction
{
    INITIATE = 1,
    REINFORCE = 2,
    TRAIN = 3,
    HEAL = 4,
    MARCH = 5
}
