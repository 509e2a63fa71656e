/// <summary>
/// A typed, identified location on the world map that can be built from raw values or from a
/// gathering, scout result or combat. The gathering version is always a RESOURCE_NODE. The combat
/// version points at the defender. Biome id and name are looked up from WorldService on first read
/// and cached per Spot, keyed by the coordinates at that moment.
/// </summary>
public class Spot
{
    public int x;
    public int y;
    public SiteType type;
    public int id;

    private int? _biomeId = null;
    private string _biomeName = null;

    public Spot()
    {
        x = y = 0;
        // Sets the SiteType value whose underlying number is 0.
        type = 0;
        id = 0;
    }

    public Spot(int x, int y, SiteType type, int id)
    {
        this.x = x;
        this.y = y;
        this.type = type;
        this.id = id;
    }

    public Spot(ResourceGathering gathering)
    {
        this.x = gathering.x;
        this.y = gathering.y;
        this.type = SiteType.RESOURCE_NODE;
        this.id = gathering.instanceId;
    }

    public Spot(ScoutResult scout)
    {
        this.x = scout.x;
        this.y = scout.y;
        this.type = scout.targetType;
        this.id = scout.targetId;
    }

    public Spot(Combat combat)
    {
        this.x = combat.x;
        this.y = combat.y;
        this.type = combat.defenderType;
        this.id = combat.defenderId;
    }

    public int BiomeId
    {
        get
        {
            if (_biomeId == null)
            {
                // Cached after the first lookup, so changing x or y later does not update the
                // biome.
                _biomeId = WorldService.GetBiomeId(x, y);
            }
            return _biomeId.Value;
        }
    }

    public string BiomeName
    {
        get
        {
            // Null marks "not yet looked up", so a null name from WorldService is requested again
            // on every read.
            if (_biomeName == null)
            {
                _biomeName = WorldService.GetBiomeName(x, y);
            }
            return _biomeName;
        }
    }
}
