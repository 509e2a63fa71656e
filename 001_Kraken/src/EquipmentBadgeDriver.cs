/// <summary>
/// Badges one equipment slot of a dragon: one when the piece equipped there can be upgraded now
/// (the player can afford it and no other piece is being crafted).
/// </summary>
public class EquipmentBadgeDriver : AbstractBadgeDriver
{
    public ExperienceUnitSlot equipmentSlot;

    public override void StartObserving()
    {
        base.StartObserving();
        Singleton<EquipmentStore>.Instance.equippedEquipment.Observe(UpdateBadge);
        Singleton<EquipmentStore>.Instance.crafts.Observe(UpdateBadge);
        UpdateBadge();
    }

    public override void StopObserving()
    {
        base.StopObserving();
        Singleton<EquipmentStore>.Instance.equippedEquipment.RemoveObservation(UpdateBadge);
        Singleton<EquipmentStore>.Instance.crafts.RemoveObservation(UpdateBadge);
    }

    public override void UpdateBadge()
    {
        EquipmentStore store = Singleton<EquipmentStore>.Instance;
        UserExperienceUnit equipped = store.GetEquippedEquipment(equipmentSlot);
        int count = (equipped != null && store.crafts.Count == 0 && store.IsCraftable(equipped.id)) ? 1 : 0;
        Show(count, null);
    }
}
