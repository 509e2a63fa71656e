/// <summary>
/// Wraps a single TroopTraining value in its own object.
/// </summary>
public class PollTroopTrainingPacket
{
    public TroopTraining troopTraining;
}
