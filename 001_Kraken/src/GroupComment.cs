/*
 * A chat message with a last-modify time; Clone returns a shallow member-wise copy.
 */
using System;

public class GroupComment : ChatMessage, ICloneable
{
    public int lastModifyTime;

    public object Clone()
    {
        return this.MemberwiseClone();
    }
}
