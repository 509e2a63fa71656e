/*
 * Plain data holders for a saved map position and for a packet of such bookmarks keyed by integer
 * id.
 */
using System.Collections.Generic;
using UnityEngine;

public class Bookmark
{
    public enum Type
    {
        DEFAULT,
        OPPONENT,
        CLAN_MATE,
        PVE,
        MARCH
    }

    public int bookmarkId;
    public int worldId;
    public int x;
    public int y;
    public string name;
    public int bookmarkType;
}

public class BookmarksPacket
{
    public Dictionary<int, Bookmark> bookmarks;
}
