/*
 * Places one UI element per target on a shared canvas and keeps each element over its target.
 * Start clones the prefab under canvasMount for every target and pairs the clone with the target's
 * IWorldCanvasTestSite in a Subcanvas. Each LateUpdate asks every site for a screen position,
 * scale and depth, and sorts the subcanvases farthest first. It then sets sibling order from that
 * sort, so nearer elements draw on top, and finally moves and scales each element.
 */
using System.Collections.Generic;
using UnityEngine;

public class WorldCanvasTestController : MonoBehaviour {
    public Camera camera;
    public Transform canvasMount;
    public List<Transform> targets;
    public GameObject prefab;
    private List<Subcanvas> subcanvases;
    private SubcanvasComparer comparer = new SubcanvasComparer();
	void Start () {
	    int targetCount = targets.Count;
        subcanvases = new List<Subcanvas>(targetCount);
        for (int i = 0; i < targetCount; i++) {
            Transform target = targets[i];
            GameObject clone = Instantiate(prefab) as GameObject;
            clone.name = clone.name + i;
            RectTransform rt = clone.transform as RectTransform;
            rt.SetParent(canvasMount, false);
            IWorldCanvasTestSite site = target.gameObject.GetComponent<IWorldCanvasTestSite>();
            Subcanvas subcanvas = new Subcanvas(site, rt);
            subcanvas.SetCamera(camera);
            subcanvases.Add(subcanvas);
        }
	}
	void LateUpdate () {
	    int subcanvasCount = subcanvases.Count;
        for (int i = 0; i < subcanvasCount; i++)
        {
            // Depth is recomputed before the sort, so the ordering uses this frame's camera
            // position.
            subcanvases[i].RecalculateScreenSpaceValues();
        }
        // Sorting reorders the list itself, so afterwards index i is the depth rank, not the
        // target's index.
        subcanvases.Sort(comparer);
        for (int i = 0; i < subcanvasCount; i++)
        {
            subcanvases[i].OrderInHierarchy(i);
        }
        for (int i = 0; i < subcanvasCount; i++) {
            subcanvases[i].RepositionCanvas();
        }
	}
    private class Subcanvas {
        private IWorldCanvasTestSite site;
        private Transform target;
        private RectTransform canvas;
        private Camera camera;
        private Transform cameraTransform;
        private float depth;
        private Vector3 center;
        private Vector3 scale;
        public Subcanvas(IWorldCanvasTestSite site, RectTransform canvas) {
            this.site = site;
            this.canvas = canvas;
        }
        public float Depth { get { return depth; } }
        public void SetCamera(Camera camera) {
            if (this.camera != camera) {
                this.camera = camera;
                cameraTransform = camera.transform;
            }
        }
        public void RecalculateScreenSpaceValues() {
            site.GetScreenSpaceValues(camera, out center, out scale, out depth);
        }
        public void OrderInHierarchy(int index) {
            canvas.SetSiblingIndex(index);
        }
        public void RepositionCanvas() {
            canvas.position = center;
            canvas.localScale = scale;
        }
    }
    private class SubcanvasComparer : IComparer<Subcanvas> {
        public int Compare (Subcanvas x, Subcanvas y) {
	        // Comparing y to x sorts by descending depth. With depths 3 and 8, the 8 comes first
	        // and gets sibling index 0, behind the 3.
	        return y.Depth.CompareTo(x.Depth);
        }
    }
}
