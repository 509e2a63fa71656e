// The start: the world map menu's gestures (the TouchKit recognizers its prefab joins to the menu), written down as the prefab holds them.
using UnityEngine;

namespace Host
{
    /// <summary>
    /// On the world map menu: while the menu shows, TouchKit's pan and tap recognizers pass each pan
    /// and tap to the menu's OnRecognize handlers (a pan moves the map, a tap goes to its tile).
    /// </summary>
    public class WorldMapGestures : MonoBehaviour
    {
        private TKPanRecognizer pan;
        private TKTapRecognizer tap;

        void OnEnable()
        {
            WorldMapMenuController menu = GetComponent<WorldMapMenuController>();
            pan = new TKPanRecognizer();
            pan.gestureRecognizedEvent += menu.OnRecognize;
            tap = new TKTapRecognizer();
            tap.gestureRecognizedEvent += menu.OnRecognize;
            TouchKit.addGestureRecognizer(pan);
            TouchKit.addGestureRecognizer(tap);
        }

        void OnDisable()
        {
            TouchKit.removeGestureRecognizer(pan);
            TouchKit.removeGestureRecognizer(tap);
        }
    }
}
