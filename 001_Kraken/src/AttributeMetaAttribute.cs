using System;

/// <summary>
/// Data description of an AttributeKey member: the key the server's attribute dictionaries use
/// for it, whether its values are kept per index (troop, biome, ...), whether several sources add
/// up or only the largest counts, and the factor the stored values are divided by.
/// </summary>
[AttributeUsage(AttributeTargets.Field)]
public class AttributeMetaAttribute : Attribute
{
    public string DatabaseKey { get; private set; }
    public AttributeIndexType IndexType { get; set; }
    public bool IsCumulative { get; set; }
    public float Scale { get; set; }

    public AttributeMetaAttribute(string databaseKey)
    {
        DatabaseKey = databaseKey;
        IndexType = AttributeIndexType.NONE;
        IsCumulative = true;
        Scale = 1f;
    }
}
