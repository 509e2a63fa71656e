/// <summary>
/// Local notification kinds, with Generic at 0. No member uses 7, and Nudge stands apart at 100, so
/// numbers outside the members cast to unnamed values.
/// </summary>
public enum LocalNotificationType
{
    Generic = 0,
    ExploreComplete = 1,
    ConstructionComplete = 2,
    TroopTrainingComplete = 3,
    TroopHealingComplete = 4,
    ResearchComplete = 5,
    CraftComplete = 6,
    UnlockingComplete = 8,
    EventStarted = 9,
    EventEnding = 10,
    ShieldExpiring = 11,
    ShieldExpired = 12,
    EnergyFull = 13,
    ShieldExpiryWarning = 14,
    FoodCapReached = 15,
    OreCapReached = 16,
    Nudge = 100
}
