/*
 * Pairs a biome with a variation number and converts it to and from "biome-variation" string keys;
 * for example, biome 5 with variation 2 gives "5-2".
 */
using UnityEngine;
using System;

public struct RealmMapBiomeVariation {
    public static RealmMapBiomeVariation Unknown = new RealmMapBiomeVariation(RealmMapBiome.Unknown, 0);
    public static RealmMapBiomeVariation Empty = new RealmMapBiomeVariation(RealmMapBiome.Empty, 0);
    public RealmMapBiome biome;
    public int variation;
    
    public RealmMapBiomeVariation(RealmMapBiome biome, int variation) {
        this.biome = biome;
        this.variation = variation;
    }
    
    public String ToKey()
    {
        return ((Int32)this.biome) + "-" + this.variation;
    }
    
    public static RealmMapBiomeVariation FromKey( String key )
    {
        // A null or empty key maps to Unknown instead of throwing. For any other key, a
        // non-numeric token makes Int32.Parse throw, and a key with no '-' fails on toks[1].
        if(string.IsNullOrEmpty(key))
        {
            return RealmMapBiomeVariation.Unknown;
        }

        RealmMapBiomeVariation result = new RealmMapBiomeVariation();
        
        // Splitting into at most two parts puts everything after the first '-' into the variation
        // token.
        string[] toks = key.Split(new []{'-'}, 2);
        result.biome = (RealmMapBiome)Int32.Parse(toks[0]);
        result.variation = Int32.Parse(toks[1]);
        
        return result;
    }

    public static int ParseBiomeIndex(string key)
    {
        if(string.IsNullOrEmpty(key))
        {
            // Returns 0 for a null or empty key. Other keys parse only the part before the first
            // '-'.
            return 0;
        }

        string[] toks = key.Split(new []{'-'}, 2);
        
        return Int32.Parse(toks[0]);
    }
}
