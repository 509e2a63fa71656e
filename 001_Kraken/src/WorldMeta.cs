/*
 * Serializable record holding one file name for a world.
 */
using System;

[Serializable]
public class WorldMeta
{
    public string filename;

    public WorldMeta()
    {
    }
}
