/*
 * Wraps a single GroupComment in its own object for transport.
 */
using UnityEngine;

public class GroupCommentUpdate
{
    public GroupComment groupComment;
}
