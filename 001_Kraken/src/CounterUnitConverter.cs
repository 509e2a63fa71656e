/*
 * Reads JSON for CounterUnit and its subclasses by picking the concrete class from the integer
 * "type" field, then letting the serializer fill that instance's fields. The whole object is first
 * buffered into a JObject so the type can be read ahead of the other fields. A second reader over
 * the same buffered tokens then feeds Populate. Writing is not handled by this converter.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

public class CounterUnitConverter : JsonConverter {
    public override bool CanConvert(Type objectType) {
        return typeof(CounterUnit).IsAssignableFrom(objectType);
    }
    public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer) {
        JObject jo = JObject.Load(reader);
        // The type code is read before any other field, so it can appear anywhere in the object.
        int jsonType = jo["type"].Value<int>();
        object target = null;
        switch (jsonType) {
            // Several codes share one subclass: PveEnergy, SpeedupToken and ResourceToken all
            // become ResourceTokenCounterUnit, and PointsToken, Shield and Teleport all become
            // InventoryCounterUnit.
            case (int)CounterUnitType.DragonFood:
                target = new DragonFoodCounterUnit();
                break;
            case (int)CounterUnitType.PveEnergy:
            case (int)CounterUnitType.SpeedupToken:
            case (int)CounterUnitType.ResourceToken:
                target = new ResourceTokenCounterUnit();
                break;
            case (int)CounterUnitType.PointsToken:
            case (int)CounterUnitType.Shield:
            case (int)CounterUnitType.Teleport:
                target = new InventoryCounterUnit();
                break;
            case (int)CounterUnitType.Relic:
                target = new RelicCounterUnit();
                break;
            case (int)CounterUnitType.Avatar:
                target = new AvatarCounterUnit();
                break;
            // Any code not listed, including one added later to CounterUnitType, yields a plain
            // CounterUnit, and subclass fields in the JSON are then not kept.
            default:
                target = new CounterUnit();
                break;
        }
        // JObject.Load has already consumed the original reader, so a new reader over the buffered
        // JObject is needed to populate the chosen instance.
        serializer.Populate(jo.CreateReader(), target);
        return target;
    }
    public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) {
        // Any attempt to serialize through this converter throws.
        throw new NotSupportedException();
    }
}
