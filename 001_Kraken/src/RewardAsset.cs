/// <summary>
/// Maps an asset variant to the name string for that variant. It returns null for NONE or any value
/// without a matching case, so callers must handle a missing name.
/// </summary>
public class RewardAsset
{
    public static readonly string ASSET_BTN = "Btn";
    public static readonly string ASSET_ICON = "Icon";
    public static readonly string ASSET_POI = "POI";

    public enum VariantType
    {
        NONE = 0,
        BTN = 1,
        ICON = 2,
        POI = 3,
    }

    public static string GetAssetVariantType(VariantType variant)
    {
        switch (variant)
        {
            case VariantType.BTN:
                return ASSET_BTN;
            case VariantType.ICON:
                return ASSET_ICON;
            case VariantType.POI:
                return ASSET_POI;
        }
        return null;
    }
}
