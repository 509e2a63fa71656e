/*
 * Links a Toggle to two sets of views: views show and inactiveViews hide while the tab is on and
 * its object is active, and the reverse otherwise. Each view is wrapped in a ViewInfo, which hides
 * through CanvasGroup alpha and raycasts when one is present and through SetActive otherwise.
 * RefreshTab also colours labels and the image from the shared colour asset or the override
 * colours, and drives the deprecated images. SetupView runs once, from Awake or the first
 * RefreshTab, and creates the lists that AddTabView and SetTabViews rely on.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class TabController : MonoBehaviour {

    public GameObject[] views;

    public GameObject[] inactiveViews;

	public Toggle tab;

	public Image image;

    public TMPro.TextMeshProUGUI[] tmpLabels;

    public bool refreshTabWhenToggle;

    [Header("Deprecated")]
    public Image activeImage;

    public Image inactiveImage;

	public Image arrowImage;

    public Text label;

    public TMPro.TextMeshProUGUI tmpLabel;


    private List<ViewInfo> viewInfos;

    private List<ViewInfo> inactiveViewInfos;

    /// <summary>
    /// Color.clear means no override, so a fully clear colour can't be used as an override.
    /// </summary>
    public Color textOverrideColor = Color.clear;
    public Color inactiveTextOverrideColor = Color.clear;

    private bool isViewSetup;

    public bool isOn
    {
        // The getter reports false whenever the object is inactive, even if the toggle is on. The
        // setter changes only the toggle.
        get { return gameObject.activeSelf && tab.isOn; }
        set { tab.isOn = value; }
    }

    void Awake()
    {
        SetupView();
    }

    protected virtual void SetupView()
    {
        // This guard keeps the listener from being added twice, since RefreshTab calls SetupView
        // each time.
        if (isViewSetup)
            return;

        isViewSetup = true;

        viewInfos = new List<ViewInfo>(views.Length);
        AddTabViews(viewInfos, views);

        inactiveViewInfos = new List<ViewInfo>(inactiveViews.Length);
        AddTabViews(inactiveViewInfos, inactiveViews);
        
        if (refreshTabWhenToggle)
        {
            tab.onValueChanged.AddListener((value) => RefreshTab());
            RefreshTab();
        }

        // Removing the toggle's own graphic and transition leaves all tab visuals to RefreshTab.
        tab.graphic = null;
        tab.toggleTransition = Toggle.ToggleTransition.None;
    }

    public void AddTabView(GameObject view)
    {
        viewInfos.Add(new ViewInfo(view));
    }

    /// <summary>
    /// This replaces only the active views and leaves the inactive list as it is. Visibility
    /// updates on the next RefreshTab.
    /// </summary>
    public void SetTabViews(GameObject[] views)
    {
        viewInfos.Clear();
        viewInfos.Capacity = views.Length;
        AddTabViews(viewInfos, views);
    }

    private void AddTabViews(List<ViewInfo> infos, GameObject[] views)
    {
        for (int i = 0; i < views.Length; i++)
        {
            infos.Add(new ViewInfo(views[i]));
        }
    }

    public void SetActive(bool active)
    {
        // Turning the toggle off first makes RefreshTab use the inactive label colour.
        if (!active)
        {
            tab.isOn = false;
        }
        gameObject.SetActive(active);
        RefreshTab();
    }

    public virtual void RefreshTab()
    {
        bool activeView = gameObject.activeSelf && tab.isOn;

        RefreshTab(activeView);
    }

    /// <summary>
    /// activeView decides which views show, but the colours follow tab.isOn alone. If
    /// AssetContainerController has no instance, colouring is skipped while visibility is still
    /// applied.
    /// </summary>
    public virtual void RefreshTab(bool activeView)
    {
        SetupView();

        if (AssetContainerController.Instance != null)
        {
            Color labelColor;

            // Set Labels
            if (tab.isOn)
            {
                labelColor = textOverrideColor == Color.clear ? AssetContainerController.Instance.colorAsset.activeTabText : textOverrideColor;
            } else
            {
                labelColor = inactiveTextOverrideColor == Color.clear ? AssetContainerController.Instance.colorAsset.inactiveTabText : inactiveTextOverrideColor;
            }


            if (label != null)
            {
                label.color = labelColor;
            }

            if (tmpLabel != null)
            {
                tmpLabel.color = labelColor;
            }

            foreach (var tmpLabelBeingColored in tmpLabels)
            {
                tmpLabelBeingColored.color = labelColor;
            }


            // Set Images
            if (image != null)
            {
                image.color = tab.isOn ? Color.white : AssetContainerController.Instance.colorAsset.inactiveTabText;
            }
        }


        // Deprecated Support
        if (this.activeImage != null)
        {
            this.activeImage.gameObject.SetActive(true);
            this.activeImage.enabled = tab.isOn;
        }

        if (this.inactiveImage != null)
        {
            this.inactiveImage.enabled = !tab.isOn;
        }

        if (this.arrowImage != null)
        {
            this.arrowImage.enabled = tab.isOn;
        }


        foreach (ViewInfo info in viewInfos)
        {
            info.SetActive(activeView);
        }

        foreach (ViewInfo info in inactiveViewInfos)
        {
            info.SetActive(!activeView);
        }
    }

    protected class ViewInfo
    {
        public GameObject view;
        public CanvasGroup canvasGroup;
        /// <summary>
        /// This is the CanvasGroup's original blocksRaycasts, so showing the view restores it
        /// instead of forcing it to true.
        /// </summary>
        public bool blocksRaycasts;

        public ViewInfo(GameObject view)
        {
            this.view = view;
            CanvasGroup canvasGroup = view.GetComponent<CanvasGroup>();
            this.canvasGroup = canvasGroup;

            if (canvasGroup != null)
            {
                this.blocksRaycasts = canvasGroup.blocksRaycasts;
            }
        }

        /// <summary>
        /// The CanvasGroup path keeps the object active and only hides it visually and from input.
        /// </summary>
        public void SetActive(bool active)
        {
            if (canvasGroup != null)
            {
                canvasGroup.alpha = active ? 1 : 0;
                canvasGroup.blocksRaycasts = active ? blocksRaycasts : false;
            }
            else
            {
                view.SetActive(active);
            }
        }
    }
}
