/*
 * Callbacks to view, reject or accept a user who asks to join.
 */
using UnityEngine;

public interface IClanJoinRequestUserViewDelegate
{
    void ViewUser(User user);

    void Reject(User user);

    void Accept(User user);
}
