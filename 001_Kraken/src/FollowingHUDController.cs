using System.Collections.Generic;
using JALMELIO.Utility;
using UnityEngine;

/// <summary>
/// Keeps HUD clients under hudMount pinned to their targets. Each client has at most one entry, and
/// the map and the list always change together.
/// </summary>
public class FollowingHUDController : MonoBehaviour {
    public Camera camera;
    public Canvas canvas;
    public Transform hudMount;

    private const int initialSize = 32;
    public float globalHUDScale = 1f;
    private FollowingHUDElementComparer comparer = new FollowingHUDElementComparer();
    private LinkedList<FollowingHUDElement> followElements = new LinkedList<FollowingHUDElement>();
    private List<FollowingHUDElement> sortList = new List<FollowingHUDElement>(initialSize);
    private Dictionary<IFollowingHUDClient, LinkedListNode<FollowingHUDElement>> clientToElementMap = new Dictionary<IFollowingHUDClient, LinkedListNode<FollowingHUDElement>>(initialSize);

    public bool FollowTarget(IFollowingHUDClient client, Transform target) {
        LinkedListNode<FollowingHUDElement> element;

        // First, make sure we stop following this client and put it back at the bottom of the hierarchy.
        if (clientToElementMap.TryGetValue(client, out element)) {
            ForceRemoveClient(client, element);
        }

        // Set client as a child of the HUD
        RectTransform clientTransform = client.FollowTransform;
        // worldPositionStays false keeps the client's local layout when it is moved under the
        // mount.
        clientTransform.SetParent(hudMount, false);

        // Add client to FollowElements
        FollowingHUDElement followElement = new FollowingHUDElement(client, target);
        element = new LinkedListNode<FollowingHUDElement>(followElement);
        followElements.AddLast(element);
        clientToElementMap[client] = element;

        return true;
    }

    public bool StopFollowing(IFollowingHUDClient client) {
        LinkedListNode<FollowingHUDElement> element;
        if (!clientToElementMap.TryGetValue(client, out element)) {
            return false;
        }

        RemoveClient(client, element);
        return true;
    }

    private void RemoveClient(IFollowingHUDClient client, LinkedListNode<FollowingHUDElement> node) {
        followElements.Remove(node);
        clientToElementMap.Remove(client);
    }
    
    private void ForceRemoveClient(IFollowingHUDClient client, LinkedListNode<FollowingHUDElement> node) {
        Logging.LogError("Forcefully removing client from KrakenHUDController");

        RemoveClient(client, node);
        client.ForceStopFollowing();
    }

    public void UpdateFollowers() {
        // With no camera, as outside city and realm views, nothing is moved or removed.
        if (camera != null) {
            // If the client doesn't have a target, remove it. Also, continuously update the position and scale of the following clients
            LinkedListNode<FollowingHUDElement> node = followElements.First;
            while (node != null) {
                // The next node is saved first because ForceRemoveClient unlinks the current one.
                LinkedListNode<FollowingHUDElement> nextNode = node.Next;

                FollowingHUDElement element = node.Value;

                if (element.TargetTransform != null) {
                    element.Update(camera, canvas, globalHUDScale);
                } else {
                    // Force clients to clean up after themselves if they no longer have  a target.
                    IFollowingHUDClient client = element.Client;
                    ForceRemoveClient(client, node);
                }

                node = nextNode;
            }

            // Sort: Draw HUDs on a target depending on their z-depth.
            int count = followElements.Count;
            sortList.Clear();
            sortList.AddRange(followElements);
            sortList.Sort(comparer);

            // Set the orders for each of the clients
            for (int index = 0; index < count; ++index) {
                // Sibling indices assume every client is a direct child of hudMount.
                sortList[index].OrderInHierarchy(index);
            }
        }
    }
}
