/*
 * Shows a scrolling list of competition instances as task cards and rebuilds it from
 * CompetitionStore whenever competition progress changes while the dialog is shown. Setup stores
 * the scroll target, the sort comparer and the group filter. OnShow starts observing, builds the
 * list without animation and polls for fresh competitions. Each rebuild runs SetupCells, then
 * SetupCompetitionCells, then ReorderCells, which splits ids into inserts and removals, lays cells
 * out top to bottom and can play a DOTween sequence. While isSettingUp, isRewardAnimating or
 * currentListAnimation marks the list busy, a rebuild request only sets hasPendingUpdate, and it
 * is replayed once the blocker clears.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using JALMELIO.Extension;
using JALMELIO.UI;
using Newtonsoft.Json.Linq;

/// <summary>
/// Main window for the quest listing
/// Features:
///   - Ongoing quests
/// </summary>
public class TaskListDialogController : KrakenDialogController {

	public const int ROW_SPACING = 0;


    [Header("Data")]
    public int[] competitionGroupFilter;
    /// <summary>
    /// Built from the inspector array in Setup, so Setup must run before any rebuild reads it.
    /// </summary>
    private HashSet<int> _competitionGroupFilter;

    /* === DATA === */
    private Dictionary<int, object> data = new Dictionary<int, object>();
    /// <summary>
    /// Card controllers, wrappers and the data dictionary above are all keyed by competition
    /// instance id and kept in step; a wrapper is the animated container parented under
    /// contentView.
    /// </summary>
    private Dictionary<int, ITaskListItem> cardControllers = new Dictionary<int, ITaskListItem>();
    private Dictionary<int, GameObject> wrapperCells = new Dictionary<int, GameObject>();

    [Header("Scroll View")]
    public ExtendedScrollRect scrollView;
    public GameObject contentView;

    [Header("Cards")]
    /* === CARD TEMPLATES === */
    public TaskListItemController taskCardPrefab;

    /// <summary>
    /// Zero means no scroll target; SetupInitialScrollTo resets it to zero after use.
    /// </summary>
    private int pendingScrollId = 0;

    private bool _isRewardAnimating = false;
    public bool isRewardAnimating {
        get { return _isRewardAnimating; }
        set {
            _isRewardAnimating = value;
            // Clearing the flag flushes any rebuild that was deferred while rewards animated.
            if (!isRewardAnimating) {
                AttemptUpdateCellsIfPendingUpdate();
            }
        }
    }


    private bool isSettingUp = false;

    /// <summary>
    /// Non-null while a list sequence plays; its OnKill callback sets it back to null.
    /// </summary>
    private Tween currentListAnimation = null;

    /// <summary>
    /// Set when a rebuild is requested while CanUpdateCells is false.
    /// </summary>
    private bool hasPendingUpdate = false;

    private IComparer<int> sortComparer;

	/// <summary>
	/// Must be called before OnShow, because it creates the comparer and filter set that every
	/// rebuild uses.
	/// </summary>
	public override void Setup(params object[] args) {

        // A single argument is read as the id of the instance to scroll to on show.
        if (args.Length == 1) {
            pendingScrollId = (int)args[0];
        }

        // A y of 1 puts the list at its top.
        scrollView.normalizedPosition = new Vector2(0.5f, 1);

		// The comparer holds a reference to the same data dictionary, so it sees every entry that
		// later rebuilds add or remove.
		sortComparer = new TaskListDialogController.CompetitionInstanceComparer(data);
        _competitionGroupFilter = new HashSet<int>(competitionGroupFilter);
    }

    protected override void OnDestroy() {
        StopObserving();

        base.OnDestroy();
    }

    private void StartObserving() {
        hasPendingUpdate = false;
        QuestStore.Instance.observableQuestInfo.Observe(OnQuestInfoUpdate);
        CompetitionStore.Instance.competitionProgresses.Observe(OnCompetitionUpdate);
    }

    private void StopObserving() {
        QuestStore.Instance.observableQuestInfo.RemoveObservation(OnQuestInfoUpdate);
        CompetitionStore.Instance.competitionProgresses.RemoveObservation(OnCompetitionUpdate);
        hasPendingUpdate = false;
    }

    public override void OnShow() {

        base.OnShow();

        StartObserving();

        // StartObserving has just cleared hasPendingUpdate, so this setter only resets the flag
        // here and triggers no rebuild.
        isRewardAnimating = false;

        // The initial build places cells directly with no animation.
        SetupCells(true);

        KrakenScreenController.Instance.toastOverlay.DismissCategory(ToastType.QuestComplete);

        // Deferred to a coroutine because the new cells need a frame to lay out before scrolling.
        if (pendingScrollId != 0) {
            StartCoroutine(SetupInitialScrollTo());
        }

        // The indicator stops only on poll success; failures go to the default failure callback.
        ActivityIndicatorController.StartActivityIndicator(gameObject);

        PollManager.PollCompetitions(CompetitionStore.Instance.competitionInstances.Keys,
            CompetitionStore.Instance.lastInstanceUpdatedDate, delegate (JObject data) {
                ActivityIndicatorController.StopActivityIndicator(gameObject);
            }, KrakenUtility.GetDefaultFailureCallback(gameObject));
    }

    public override void OnHide() {
        base.OnHide();

        // Observers and pending updates are dropped first, so the OnKill handler that completing
        // fires has nothing queued to rebuild.
        StopObserving();

        if (currentListAnimation != null) {
            // Completing with callbacks runs the cleanups of removed cells held in the sequence,
            // which a kill, even a completing one, skips.
            Tween animation = currentListAnimation;
            // The local copy is needed because the sequence's OnKill callback sets
            // currentListAnimation to null.
            animation.Complete(true);
            animation.Kill();
            currentListAnimation = null;
        }
    }

    public override void OnPop() {
        // Popping discards all cells and data, so the next show rebuilds every card from scratch.
        ClearCells();

        base.OnPop();
    }

    public void OnQuestInfoUpdate() {
    }

    public void OnCompetitionUpdate() {
        // Animated rebuild; deferred through hasPendingUpdate if the list is busy.
        SetupCells(false);
    }

    public void ClearCells() {
        foreach (var cardController in cardControllers.Values) {
            cardController.Clean();
        }
        cardControllers.Clear();
        data.Clear();

        // Destroys every child of the content view, which are the wrappers created by
        // GetOrCreateCell.
        foreach (Transform cell in contentView.transform) {
            Destroy(cell.gameObject);
        }
        wrapperCells.Clear();

    }

    /// <summary>
    /// Runs in phases: removals slide left and fade together, their cleanups follow, survivors move
    /// to new positions, then inserted cells slide in. With animate false every change is applied
    /// at once.
    /// </summary>
    private void ReorderCells(ICollection<int> itemsToInsert, ICollection<int> itemsToRemove, bool animate) {
        Sequence animation = animate ? DOTween.Sequence() : null;
        Sequence removeCellsAnimation = animate ? DOTween.Sequence() : null;
        Sequence removeCellsCleanup = animate ? DOTween.Sequence() : null;
        bool hasRemovals = false;


        // remove invalid cells
        foreach (int removalId in itemsToRemove) {
            ITaskListItem cardController = cardControllers[removalId];
            var cell = wrapperCells[removalId];

            // Removed ids leave the dictionaries straight away, so the layout pass below positions
            // only surviving cells while the removed objects stay alive until cleanup.
            data.Remove(removalId);
            cardControllers.Remove(removalId);

            wrapperCells.Remove(removalId);

            if (animate) {
                RectTransform cellRect = cell.transform as RectTransform;
                CanvasGroup cellGroup = cell.GetComponent<CanvasGroup>();

                // removal animation
                // these are done in parallel so as we wait for all to finish at once
                removeCellsAnimation.Join(cellRect.DOLocalMoveX(-cellRect.rect.width, 0.5f));
                removeCellsAnimation.Join(cellGroup.DOFade(0, 0.5f));

                // after the animation is done cleanup
                removeCellsCleanup.AppendCallback(() => {
                    cardController.Clean();
                    Destroy(cell);
                });
                hasRemovals = true;

            }
            else {
                // do immediate removal
                cardController.Clean();
                Destroy(cell);
            }
        }
        // Cleanups are appended after the joined removal tweens, so cells are destroyed only after
        // every slide and fade has finished.
        if (animate && hasRemovals) {
            animation.Append(removeCellsAnimation);
            animation.Append(removeCellsCleanup);
        }

        // go over active rows and place them in correct order
        var orderedActiveCellIds = wrapperCells.Keys.OrderBy((int key) => key, sortComparer);
        Sequence reorderCellsAnimation = animate ? DOTween.Sequence() : null;

        int currentIndex = 0;
        // Cells stack downward from the top, so y is zero or negative.
        float y = 0;
        bool hasReorderCellAnimations = false;

        foreach (int cellId in orderedActiveCellIds) {
            var cell = wrapperCells[cellId];
            RectTransform cellRect = cell.transform as RectTransform;


            // put this in place in the heirarchy
            cellRect.SetSiblingIndex(currentIndex++);

            if (animate) {
                // New cells start one width to the left and fully transparent at their final y,
                // ready for the insert phase.
                if (itemsToInsert.Contains(cellId)) {
                    //  to put in position for insert
                    cellRect.anchoredPosition = new Vector2(-cellRect.rect.width, y);
                    var group = cell.GetComponent<CanvasGroup>();
                    group.alpha = 0;
                }
                else if (cellRect.anchoredPosition.y != y) {
                    // simple reorder animation
                    reorderCellsAnimation.Join(cellRect.DOAnchorPosY(y, 0.5f));
                    // Only cells whose y actually changed get a tween.
                    hasReorderCellAnimations = true;
                }
            }
            else {
                // Without animation every cell snaps to x 0 and full opacity, which also settles
                // cells left mid-tween.
                cellRect.anchoredPosition = new Vector2(0, y);
                cell.GetComponent<CanvasGroup>().alpha = 1;
            }

            // With heights 100, 120 and 80 the cells sit at y 0, -100 and -220, and y ends at
            // -300.
            y -= cellRect.rect.height;
        }

        if (animate && hasReorderCellAnimations) {
            animation.Append(reorderCellsAnimation);
        }

        // tween grid
        RectTransform contentRect = scrollView.content;
        float oldSizeDeltaY = contentRect.sizeDelta.y;
        // The content height becomes the absolute total, 300 in the example above.
        Vector2 newSizeDelta = new Vector2(contentRect.sizeDelta.x, System.Math.Abs(y));
        if (y != oldSizeDeltaY) {
            if (animate) {
                // Join runs the resize alongside the step appended last, or from the start if
                // nothing was appended.
                animation.Join(contentRect.DOSizeDelta(newSizeDelta, 0.5f));
            }
            else {
                contentRect.sizeDelta = newSizeDelta;
            }

        }

        // insert new cells
        bool hasInsertCellAnimations = false;
        // Insert ids were already placed by the layout loop; this phase only slides them to x 0
        // and fades them in.
        if (animate && itemsToInsert.Count > 0) {
            Sequence insertCellsAnimations = DOTween.Sequence();

            foreach (int insertId in itemsToInsert) {
                var cell = wrapperCells[insertId];
                RectTransform cellRect = cell.transform as RectTransform;
                CanvasGroup cellGroup = cell.GetComponent<CanvasGroup>();

                insertCellsAnimations.Join(cellRect.DOAnchorPosX(0, 0.5f));
                insertCellsAnimations.Join(cellGroup.DOFade(1, 0.5f));
            }

            animation.Append(insertCellsAnimations);
            hasInsertCellAnimations = true;
        }

        if (animate) {
            if (hasRemovals || hasReorderCellAnimations || hasInsertCellAnimations) {
                // The list stays busy until the sequence dies; only then are the busy flags
                // cleared and a deferred rebuild allowed.
                animation.OnKill(() => {
                    currentListAnimation = null;
                    isSettingUp = false;
                    AttemptUpdateCellsIfPendingUpdate();
                });

                currentListAnimation = animation.Play();

            }
            else {
                // With nothing to animate the sequence is never played, so the list is released
                // immediately.
                isSettingUp = false;
                AttemptUpdateCellsIfPendingUpdate();
            }
        }
        else {
            isSettingUp = false;
            AttemptUpdateCellsIfPendingUpdate();
        }
    }

    /// <summary>
    /// Collects the instances to show, updates their cards and passes the differences to
    /// ReorderCells.
    /// </summary>
    private void SetupCompetitionCells(bool animate) {

        HashSet<int> activeCellIds = new HashSet<int>();
        HashSet<int> itemsToInsert = new HashSet<int>();
        var instances = CompetitionStore.Instance.competitionInstances.Values
            .Where(instance => {
                // An instance with no group mapping counts as group 0, so it shows only if 0 is in
                // the filter.
                var group = CompetitionStore.Instance.competitionInstanceIdToGroup
                    .GetValueOrDefault(instance.instanceId, 0);

                if (!_competitionGroupFilter.Contains(group))
                    return false;

                // An instance is shown if it is visible and either not completed or completed with
                // rewards still pending.
                var competition = CompetitionStore.Instance.competitionProgresses.GetValueOrNull(instance.instanceId);

                return instance.visible && (!instance.completed || (competition != null && instance.HasRewardsPending(competition)));
            });
        foreach (var instance in instances) {

            int id = instance.instanceId;

            // Overwrites the stored instance, so the comparer sorts on the latest data.
            data[id] = instance;
            activeCellIds.Add(id);

            bool created;
            // Existing cards are reused; only newly created ones are animated as inserts.
            TaskListItemController item = (TaskListItemController)GetOrCreateCell(id, taskCardPrefab, out created);
            if (created) {
                itemsToInsert.Add(id);
            }

            UserCompetition competitionProgress = CompetitionStore.Instance.competitionProgresses.GetValueOrNull(id);
            CompetitionTaskViewAdapter adapter = new CompetitionTaskViewAdapter(instance, competitionProgress);

            // Every shown card is refreshed with a new adapter, not just the new ones.
            item.SetupWithData(adapter);
        }

        // Materialised with ToList because ReorderCells removes these ids from data while
        // iterating.
        var itemsToRemove = data.Keys.Where(id => !activeCellIds.Contains(id)).ToList();
        ReorderCells(itemsToInsert, itemsToRemove, animate);
    }

    /// <summary>
    /// Wraps a card in a container with a CanvasGroup, which ReorderCells fades and moves instead
    /// of the card itself.
    /// </summary>
    private GameObject GetWrappedCell(ITaskListItem cell) {
        GameObject container = new GameObject("CellAnimationContainer", new System.Type[] {
            typeof(RectTransform),
            typeof(CanvasGroup)
        });

        RectTransform containerRect = container.GetComponent<RectTransform>();
        RectTransform cellRect = cell.GetGameObject().GetComponent<RectTransform>();

        // all of the container position vector2's should be 0 unless we change the defaults
        // (the default for wheverver it's created is sometimes nonzero and nonobivous)
        containerRect.position = Vector3.zero;
        // Resets the placement the new object starts with before it is positioned.
        containerRect.localPosition = Vector3.zero;
        containerRect.anchoredPosition = Vector3.zero;
        // A top-centre pivot makes anchoredPosition.y the cell's top edge, matching the downward y
        // stacking in ReorderCells.
        containerRect.pivot = new Vector3(0.5f, 1, 0);
        // Both vertical anchors sit at 1, so rect.height equals this copied height, which the
        // layout reads back.
        containerRect.sizeDelta = cellRect.sizeDelta;
        // Anchors stretch the container across the content width and pin it to the top.
        containerRect.anchorMin = new Vector2(0, 1);
        containerRect.anchorMax = new Vector2(1, 1);

        // put cell in wrapper
        cell.GetGameObject().transform.SetParent(container.transform, false);

        return container;
    }

    // returns the cell with the given id, creating it from the given prefab if it is missing
    // 'created' will only be true if the cell was entirely created
    private ITaskListItem GetOrCreateCell(int id, TaskListItemController prefab, out bool created) {

        // A missing id returns null and triggers creation.
        ITaskListItem item = cardControllers.GetValueOrNull(id);
        if (item == null) {

            // The card gets a reference back to this dialog.
            item = Instantiate(prefab) as ITaskListItem;
            item.SetDialog(this);
            cardControllers[id] = item;

            GameObject wrapperCell = GetWrappedCell(item);

            // here we want to parent it to the ScrollContent object
            wrapperCell.transform.SetParent(contentView.transform, false);
            // Adding to wrapperCells here puts the new cell in the next layout pass of
            // ReorderCells.
            wrapperCells.Add(id, wrapperCell);

            created = true;
        }
        else {
            created = false;
        }

        return item;
    }

    /// <summary>
    /// All three must be clear: no reward animation, no list sequence and no rebuild in progress.
    /// </summary>
    private bool CanUpdateCells() {
        return (!isRewardAnimating) &&
            (currentListAnimation == null) &&
              (!isSettingUp);
    }

    private void AttemptUpdateCellsIfPendingUpdate() {
        if (CanUpdateCells() && hasPendingUpdate) {
            // Cleared before rebuilding, since SetupCells sets it again if the list is still busy.
            hasPendingUpdate = false;
            SetupCells();
        }
    }

    private class StoryQuestComparer : IComparer<int> {

        private Dictionary<int, object> data;

        public StoryQuestComparer(Dictionary<int, object> data) {
            this.data = data;
        }

        /// <summary>
        /// Orders by StoryQuest.CompareTo and breaks ties by id so the order is stable.
        /// </summary>
        public int Compare(int first, int second) {
            StoryQuest left = (StoryQuest)data[first];
            StoryQuest right = (StoryQuest)data[second];

            int result = left.CompareTo(right);
            if (result == 0) {
                return first - second;
            }

            return result;
        }
    }

    private class CompetitionInstanceComparer : IComparer<int> {

        private Dictionary<int, object> data;

        public CompetitionInstanceComparer(Dictionary<int, object> data) {
            this.data = data;
        }

        /// <summary>
        /// Sorts by global sort order, then by a date key, then by id.
        /// </summary>
        public int Compare(int first, int second) {
            CompetitionInstance left = (CompetitionInstance)data[first];
            CompetitionInstance right = (CompetitionInstance)data[second];

            UserCompetition leftProgress = CompetitionStore.Instance.competitionProgresses.GetValueOrNull(first);
            UserCompetition rightProgress = CompetitionStore.Instance.competitionProgresses.GetValueOrNull(second);

            // Pending rewards subtract 100, so an order of 150 with rewards pending becomes 50 and
            // sorts ahead of 60.
            int leftSortOrder = left.competition.properties.globalSortOrder - (leftProgress != null && left.HasRewardsPending(leftProgress) ? 100 : 0);
            int rightSortOrder = right.competition.properties.globalSortOrder - (rightProgress != null && right.HasRewardsPending(rightProgress) ? 100 : 0);

            if (leftSortOrder != rightSortOrder) {
                return leftSortOrder - rightSortOrder;
            }

            // The date key is 0 for pending rewards, int.MaxValue for completed instances,
            // otherwise the progression end date or 0 if none is set.
            int leftDate = leftProgress != null && left.HasRewardsPending(leftProgress) ? 0 : left.completed ? int.MaxValue : left.progressionEndDate.HasValue ? left.progressionEndDate.Value : 0;
            int rightDate = rightProgress != null && right.HasRewardsPending(rightProgress) ? 0 : right.completed ? int.MaxValue : right.progressionEndDate.HasValue ? right.progressionEndDate.Value : 0;

            if (leftDate == rightDate) {
                // Equal keys fall back to the id difference, so ids 7 and 3 return 4 and 3 sorts
                // first.
                return first - second;
            }
            return leftDate - rightDate;
        }
    }

    /// <summary>
    /// Skips only an active setup; SetupCells itself defers if other blockers are set.
    /// </summary>
    public void Refresh() {
        if (!isSettingUp) {
            SetupCells();
        }
    }

    private void SetupCells(bool initial = false) {
        // A blocked call is remembered rather than dropped.
        if (!CanUpdateCells()) {
            hasPendingUpdate = true;
            return;
        }

        // Released at the end of ReorderCells, or when its sequence is killed.
        isSettingUp = true;

        // The initial build is unanimated; later updates animate.
        SetupCompetitionCells(!initial);

    }

    private IEnumerator SetupInitialScrollTo() {
        // Required so that instantiated cells have time to position themselves
        yield return new WaitForEndOfFrame();

        var cell = wrapperCells.GetValueOrNull(pendingScrollId);
        if (cell != null) {
            // Scrolls only if the target id has a cell; a filtered-out id is ignored.
            scrollView.ScrollTo(cell.transform as RectTransform, new Vector2(0, 0.95f), true);
        }

        // Cleared so later shows do not scroll again unless Setup supplies a new id.
        pendingScrollId = 0;
    }

}
