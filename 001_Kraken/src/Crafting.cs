/// <summary>
/// Model for a Crafting routine that's taking place.
/// </summary>
public class Crafting
{
    /// <summary>
    /// Active crafting timer for one equipment item.
    /// </summary>
    public int equipmentId;
    public int equipmentLevel;
    public int startDate;
    public int completionDate;

    public UserExperienceUnit UserEquipment
    {
        // Throws if equipmentId is not in the user's equipment store.
        get { return Singleton<EquipmentStore>.Instance.userEquipment[equipmentId]; }
    }
}
