/*
 * Request helpers that equip, clear, dispel and craft user equipment through the shared remote
 * client. Slots are identified by an ExperienceUnitType and an ExperienceUnitSlot, both sent as
 * their int values. hero_type is added only when a hero type is given. Every result reaches the
 * caller as a raw JObject.
 */
using System.Collections.Generic;
using JALMELIO;
using Newtonsoft.Json;

public class EquipmentManager : BaseManager
{
  public static void EquipEquipment(int equipmentId, ExperienceUnitType equipmentType, ExperienceUnitSlot slot, int? heroType,
    RemoteSuccessCallback<Newtonsoft.Json.Linq.JObject> success,
    RemoteFailureCallback<Newtonsoft.Json.Linq.JObject> failure = null,
    bool retry = true)
  {
    // The enums are sent as ints under slot_type and slot. hero_type joins the body only when
    // heroType has a value, so null leaves the field out entirely rather than sending a null.
    var param = new Dictionary<string, object>()
    {
      { "user_equipment_id", equipmentId },
      { "slot_type", (int)equipmentType },
      { "slot", (int)slot },
    };

    if (heroType != null)
    {
      param.Add("hero_type", heroType.Value);
    }

    KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/equipment/equip/", param, success, failure: failure, retry: retry);
  }

  public static void ClearEquipment(ExperienceUnitType equipmentType, ExperienceUnitSlot slot, int? heroType,
    RemoteSuccessCallback<Newtonsoft.Json.Linq.JObject> success,
    RemoteFailureCallback<Newtonsoft.Json.Linq.JObject> failure = null,
    bool retry = true)
  {
    // No equipment id is sent here. The slot is named by type, position and, if given, hero type,
    // following the same optional hero_type rule as EquipEquipment.
    var param = new Dictionary<string, object>()
    {
      { "slot_type", (int)equipmentType },
      { "slot", (int)slot },
    };

    if (heroType != null)
    {
      param.Add("hero_type", heroType.Value);
    }

    KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/equipment/clear/", param, success, failure: failure, retry: retry);
  }

  public static void DispelEquipment(int equipmentId,
    RemoteSuccessCallback<Newtonsoft.Json.Linq.JObject> success,
    RemoteFailureCallback<Newtonsoft.Json.Linq.JObject> failure = null,
    bool retry = true)
  {
    Dictionary<string, object> param = new Dictionary<string, object>()
    {
      { "user_equipment_id", equipmentId },
    };

    KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/equipment/dispel/", param, success, failure: failure, retry: retry);
  }

  public static void CraftEquipment(int equipmentId, int level, bool usePoints,
    RemoteSuccessCallback<Newtonsoft.Json.Linq.JObject> success,
    RemoteFailureCallback<Newtonsoft.Json.Linq.JObject> failure = null,
    bool retry = true)
  {
    // level is sent as expected_level, beside the equipment id and the use_points flag.
    var param = new Dictionary<string, object>()
    {
      { "user_equipment_id", equipmentId },
      { "expected_level", level },
      { "use_points", usePoints },
    };

    KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/equipment/craft/", param, success, failure: failure, retry: retry);
  }
}
