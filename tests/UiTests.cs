/*
 * Builds small UI hierarchies in code and drives them with pointer events and fixed 0.05 s engine
 * frames: a paged ScrollViewController, a CustomSliderView held on its increase button,
 * TabController toggles in one ToggleGroup, and a NotificationModalController. Each builder keeps
 * the root inactive while it sets fields and adds children, and activates it last, so components
 * that hook up listeners on activation find everything in place. Click sends pointer down, up and
 * click, in that order, straight to the target's own object with no raycasting. The engine is
 * reset before and after every test.
 */
using System;
using System.Collections.Generic;
using JALMELIO.UI;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;

[Collection("Engine")]
public class UiTests : IDisposable
{
    public UiTests()
    {
        Engine.Reset();
    }

    public void Dispose()
    {
        Engine.Reset();
    }

    private static void Click(Component target)
    {
        var pointer = new PointerEventData(EventSystem.current);
        ExecuteEvents.Execute(target.gameObject, pointer, ExecuteEvents.pointerDownHandler);
        ExecuteEvents.Execute(target.gameObject, pointer, ExecuteEvents.pointerUpHandler);
        ExecuteEvents.Execute(target.gameObject, pointer, ExecuteEvents.pointerClickHandler);
    }

    private static void RunFrames(int count)
    {
        for (int i = 0; i < count; i++)
        {
            Engine.Tick(0.05f);
        }
    }

    /// <summary>
    /// Creates an object with a RectTransform. SetParent with worldPositionStays false keeps the
    /// local values as set rather than adjusting them to the parent.
    /// </summary>
    private static RectTransform NewRect(string name, Transform parent)
    {
        var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        if (parent != null)
        {
            rect.SetParent(parent, false);
        }
        return rect;
    }

    /// <summary>
    /// A paged view of three pages, 100 wide, in a 100 x 100 view, with its previous / next buttons; the controller
    /// adds its button listeners in Awake.
    /// </summary>
    private static ScrollViewController NewPagedView(out Button previous, out Button next, out RectTransform content)
    {
        RectTransform view = NewRect("Pages", null);
        view.gameObject.SetActive(false);
        view.sizeDelta = new Vector2(100f, 100f);
        content = NewRect("Content", view);
        // Content is anchored and pivoted at its left edge, so anchoredPosition.x is the scroll
        // offset and page n sits at -100 n.
        content.anchorMin = content.anchorMax = new Vector2(0f, 0.5f);
        content.pivot = new Vector2(0f, 0.5f);
        content.sizeDelta = new Vector2(300f, 100f);
        content.anchoredPosition = Vector2.zero;
        for (int i = 0; i < 3; i++)
        {
            NewRect("Page" + i, content);
        }
        // No ScrollRect is added by hand; the one fetched here arrives with the controller.
        var pages = view.gameObject.AddComponent<ScrollViewController>();
        ScrollRect scrollRect = view.GetComponent<ScrollRect>();
        scrollRect.content = content;
        scrollRect.vertical = false;
        pages.contentView = content.gameObject;
        previous = NewRect("Previous", view).gameObject.AddComponent<Button>();
        next = NewRect("Next", view).gameObject.AddComponent<Button>();
        pages.previousButton = previous;
        pages.nextButton = next;
        view.gameObject.SetActive(true);
        return pages;
    }

    [Fact]
    public void NextPageButtonScrollsThePagedViewOnePageOn()
    {
        Button previous;
        Button next;
        RectTransform content;
        ScrollViewController pages = NewPagedView(out previous, out next, out content);

        // One click on next, then ten frames for the page scroll to settle.
        Click(next);
        RunFrames(10);

        Assert.Equal(1, pages.currentPage);
        // 300 of content in a 100-wide view leaves 200 to scroll, so page 1 at offset 100 is
        // normalized position 0.5.
        Assert.Equal(0.5f, pages.GetComponent<ScrollRect>().horizontalNormalizedPosition, 3);
        Assert.Equal(-100f, content.anchoredPosition.x, 1);
        Assert.True(previous.interactable);
    }

    [Fact]
    public void PagedViewUnderANonInteractableCanvasGroupIgnoresClicks()
    {
        Button previous;
        Button next;
        RectTransform content;
        ScrollViewController pages = NewPagedView(out previous, out next, out content);
        // The click is sent straight to the button's object, so the non-interactable CanvasGroup
        // above it is what has to stop it. The view therefore stays on page 0 at offset 0.
        pages.gameObject.AddComponent<CanvasGroup>().interactable = false;

        Click(next);
        RunFrames(10);

        Assert.Equal(0, pages.currentPage);
        Assert.Equal(0f, content.anchoredPosition.x, 1);
    }

    /// <summary>
    /// Records every value the slider view reports, in order, so the test can read the last one.
    /// </summary>
    private sealed class RecordingSliderSource : ISliderMenuActionSource
    {
        public readonly List<float> values = new List<float>();

        public void OnSliderValueChanged(float value)
        {
            values.Add(value);
        }
    }

    [Fact]
    public void HoldingTheIncreaseButtonStepsTheAmountSliderUpToItsMaximum()
    {
        RectTransform root = NewRect("AmountSlider", null);
        root.gameObject.SetActive(false);
        Slider slider = NewRect("Slider", root).gameObject.AddComponent<Slider>();
        slider.wholeNumbers = true;
        slider.minValue = 0f;
        slider.maxValue = 10f;
        var increase = NewRect("Increase", root).gameObject.AddComponent<CustomSliderButton>();
        var decrease = NewRect("Decrease", root).gameObject.AddComponent<CustomSliderButton>();
        var view = root.gameObject.AddComponent<CustomSliderView>();
        view.slider = slider;
        view.increaseSliderButton = increase;
        view.decreaseSliderButton = decrease;
        // With a 0.5 s hold threshold, six 0.05 s frames (0.3 s) are still inside it, so the held
        // button has not moved the slider yet. Forty frames in all (2 s) must bring it to its
        // maximum of 10.
        view.holdThresholdTime = 0.5f;
        view.initialScaling = 1f;
        view.currentScaling = 1f;
        view.scalingFactor = 2f;
        view.timeScaleThreshold = 1f;
        view.timeUntilNextScale = 1f;
        root.gameObject.SetActive(true);
        var source = new RecordingSliderSource();
        // The source is attached before the press, so every change made while the button is held
        // reaches it.
        view.SetActionSource(source);

        var pointer = new PointerEventData(EventSystem.current);
        ExecuteEvents.Execute(increase.gameObject, pointer, ExecuteEvents.pointerDownHandler);
        RunFrames(6);
        float whileHeldBeforeThreshold = slider.value;
        RunFrames(34);
        ExecuteEvents.Execute(increase.gameObject, pointer, ExecuteEvents.pointerUpHandler);
        // Five frames after release let the view update its buttons before the checks.
        RunFrames(5);

        Assert.Equal(0f, whileHeldBeforeThreshold);
        Assert.Equal(10f, slider.value);
        Assert.Equal(10f, source.values[source.values.Count - 1]);
        // At the maximum, the increase button is disabled while the decrease button stays usable.
        Assert.False(increase.interactable);
        Assert.True(decrease.interactable);
    }

    /// <summary>
    /// Builds a Toggle in the shared group and a TabController that owns a single view. isOn and
    /// the group are set on the toggle before the controller is added, and the inactive views and
    /// labels are empty arrays rather than null.
    /// </summary>
    private static TabController NewTab(string name, Transform parent, ToggleGroup group, GameObject view, bool on)
    {
        RectTransform rect = NewRect(name, parent);
        Toggle toggle = rect.gameObject.AddComponent<Toggle>();
        toggle.isOn = on;
        toggle.group = group;
        TabController tab = rect.gameObject.AddComponent<TabController>();
        tab.tab = toggle;
        tab.views = new[] { view };
        tab.inactiveViews = new GameObject[0];
        tab.tmpLabels = new TMPro.TextMeshProUGUI[0];
        tab.refreshTabWhenToggle = true;
        return tab;
    }

    [Fact]
    public void ChoosingATabSwitchesTheOtherTabOffAndShowsOnlyItsViews()
    {
        RectTransform tabs = NewRect("Tabs", null);
        tabs.gameObject.SetActive(false);
        ToggleGroup group = tabs.gameObject.AddComponent<ToggleGroup>();
        GameObject firstView = NewRect("FirstView", tabs).gameObject;
        GameObject secondView = NewRect("SecondView", tabs).gameObject;
        TabController first = NewTab("First", tabs, group, firstView, true);
        TabController second = NewTab("Second", tabs, group, secondView, false);
        tabs.gameObject.SetActive(true);
        // One frame after activation lets the tabs settle into their starting state, with the
        // first tab on.
        RunFrames(1);

        // Clicking the second toggle turns it on, the ToggleGroup turns the first one off, and
        // each TabController shows or hides its view to match.
        Click(second.tab);

        Assert.True(second.isOn);
        Assert.False(first.isOn);
        Assert.True(secondView.activeSelf);
        Assert.False(firstView.activeSelf);

        // Clicking the tab that is already on must leave it on, because the group keeps one toggle
        // on, and its view stays shown.
        Click(second.tab);

        Assert.True(second.isOn);
        Assert.True(secondView.activeSelf);
    }

    /// <summary>
    /// Wires the modal's message text and both buttons, with the goto label as a child of the goto
    /// button, before activating it.
    /// </summary>
    private static NotificationModalController NewNotificationModal()
    {
        RectTransform modal = NewRect("NotificationModal", null);
        modal.gameObject.SetActive(false);
        var controller = modal.gameObject.AddComponent<NotificationModalController>();
        controller.messageText = NewRect("Message", modal).gameObject.AddComponent<TMPro.TextMeshProUGUI>();
        controller.okButton = NewRect("Ok", modal).gameObject.AddComponent<Button>();
        controller.gotoButton = NewRect("Goto", modal).gameObject.AddComponent<Button>();
        controller.gotoButtonText = NewRect("GotoText", controller.gotoButton.transform).gameObject.AddComponent<TMPro.TextMeshProUGUI>();
        modal.gameObject.SetActive(true);
        return controller;
    }

    [Fact]
    public void NoticeOkButtonRunsTheActionTheNoticeWasShownWith()
    {
        NotificationModalController modal = NewNotificationModal();
        int acknowledged = 0;

        // A type 0 notice is expected to show its text, hide the goto button, and run the given
        // action once when OK is clicked.
        modal.Setup(new StartupNotice { type = 0, text = "Maintenance at noon" }, (UnityAction)(() => acknowledged++));
        Click(modal.okButton);

        Assert.Equal(1, acknowledged);
        Assert.Equal("Maintenance at noon", modal.messageText.text);
        Assert.False(modal.gotoButton.gameObject.activeSelf);
    }

    [Fact]
    public void BlockingNoticeShowsNoOkButtonEvenWhenGivenAnAction()
    {
        NotificationModalController modal = NewNotificationModal();

        // With type 1 the OK button stays hidden even though an action is supplied, so there is no
        // button to run that action.
        modal.Setup(new StartupNotice { type = 1, text = "Update required" }, (UnityAction)(() => { }));

        Assert.False(modal.okButton.gameObject.activeSelf);
    }
}
