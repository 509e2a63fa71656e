/*
 * Draws the line segments that link research nodes to their prerequisites in a grid dialog.
 * CreateConnections walks each requirement's prerequisite tree and routes a right-angled path on a
 * connection grid that has twice as many rows as the node grid. It drops any path that would pass
 * through another node. Each path's segments come from GetConnection, which reuses one pooled
 * segment per index pair, and go to a listener robot that watches the prerequisite's user progress
 * and fills the segments one after another once it is met. StartObserving and StopObserving switch
 * those robots on and off, and Clean returns everything to the pool and forgets the cached grid
 * measurements.
 */
using JALMELIO;
using JALMELIO.Extension;
using JALMELIO.Observation;
using JALMELIO.Prerequisite;
using JALMELIO.Utility;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

[Serializable]
public class ResearchTreeDialogConnectionMapper
{
    [Header("Components")]
    public ObjectPool connectionPool;
    /// <summary>
    /// connectionContainer receives segments as they are created; ActivateConnection moves filled
    /// segments into activeConnectionContainer.
    /// </summary>
    public RectTransform connectionContainer, activeConnectionContainer;

    [Header("Layout")]
    public GridLayoutGroup gridLayout;

    /// <summary>
    /// float.MinValue marks "not yet computed": the getter measures gridLayout on first read, and
    /// Clean writes the sentinel back so a changed layout is measured again. The same scheme
    /// applies to the three properties below.
    /// </summary>
    private float _leftOffset = float.MinValue;
    public float LeftOffset
    {
        get
        {
            if (_leftOffset == float.MinValue)
            {
                // Horizontal centre of the first cell, e.g. left padding 10 and cell width 100
                // give 60.
                _leftOffset = gridLayout.padding.left + gridLayout.cellSize.x / 2;
            }

            return _leftOffset;
        }

        private set { _leftOffset = value; }
    }

    private float _topOffset = float.MinValue;
    public float TopOffset
    {
        get
        {
            if (_topOffset == float.MinValue)
            {
                _topOffset = gridLayout.padding.top + gridLayout.cellSize.y / 2;
            }

            return _topOffset;
        }

        private set { _topOffset = value; }
    }

    private float _indexWidth = float.MinValue;
    public float IndexWidth
    {
        get
        {
            if (_indexWidth == float.MinValue)
            {
                // One full column step, since each connection column lines up with one node
                // column.
                _indexWidth = gridLayout.cellSize.x + gridLayout.spacing.x;
            }

            return _indexWidth;
        }

        private set { _indexWidth = value; }
    }

    private float _indexHeight = float.MinValue;
    public float IndexHeight
    {
        get
        {
            if (_indexHeight == float.MinValue)
            {
                // Half of a row step, because connection rows are twice as dense as node rows:
                // even connection rows pass through node centres and odd rows lie midway in the
                // gaps.
                _indexHeight = gridLayout.cellSize.y / 2 + gridLayout.spacing.y / 2;
            }

            return _indexHeight;
        }

        private set { _indexHeight = value; }
    }

    /// <summary>
    /// Segments already placed, keyed by start and end connection index, so links that share a
    /// stretch of path reuse one segment object.
    /// </summary>
    Dictionary<ResearchConnectionKey, ResearchTreeDialogConnection> connectionLocations = new Dictionary<ResearchConnectionKey, ResearchTreeDialogConnection>();
    List<ResearchTreeDialogConnectionListenerRobot> connectionListeners = new List<ResearchTreeDialogConnectionListenerRobot>();

    /// <summary>
    /// Scratch list for the path being routed; it is cleared before and after each prerequisite.
    /// </summary>
    List<ResearchConnectionKey> workingSegmentList = new List<ResearchConnectionKey>();

    /// <summary>
    /// Maps a connection-grid index to the node layout index at that spot, or to -1 for odd
    /// connection rows, which sit between node rows. With 4 columns, index 9 (row 2, column 1)
    /// gives 1*4+1 = 5, while index 13 (row 3) gives -1.
    /// </summary>
    private int ConToReqIndex(int index, int columnCount)
    {
        int column = index % columnCount;
        int row = index / columnCount;

        if (row % 2 == 0)
        {
            row /= 2;
            return row * columnCount + column;
        }
        else
        {
            return -1;
        }
    }

    /// <summary>
    /// requirementLayout is the row-major node grid with null for empty cells, and columnCount must
    /// be its width. Only level 1 prerequisites are drawn, and a requirement without level 1 stats
    /// raises a NullReferenceException.
    /// </summary>
    public void CreateConnections(RequirementCategory requirementCategory, List<Requirement> requirementLayout, int columnCount)
    {
        // create connections
        foreach (Requirement requirement in requirementLayout)
        {
            if (requirement == null) continue;

            RequirementLevel reqLevel;
            if (!requirement.levels.TryGetValue(1, out reqLevel))
            {
                throw new NullReferenceException(string.Format(
                    "Requirement {0} is missing stats for level: {1}",
                    requirement.id, 1));
            }
            if (reqLevel.prerequisites == null || reqLevel.prerequisites.requirements == null) continue;

            // Depth-first flattening of nested prerequisite sets, so only the leaf prerequisites
            // get lines.
            Stack<BasePrerequisite> prereqIterator = new Stack<BasePrerequisite>();
            prereqIterator.Push(reqLevel.prerequisites.requirements);

            while(prereqIterator.Count > 0)
            {
                BasePrerequisite top = prereqIterator.Pop();

                if(top is SetPrerequisite)
                {
                    foreach(BasePrerequisite subPrereq in (top as SetPrerequisite).prerequisites)
                    {
                        prereqIterator.Push(subPrereq);
                    }
                }
                else
                {
                    BasicPrerequisite basic = top as BasicPrerequisite;
                    Requirement prereqRequirement = null;

                    if (Singleton<TechTreeStore>.Instance.techTree.requirements.TryGetValue(basic.prerequisiteId, out prereqRequirement) && prereqRequirement.active)
                    {
                        // Links across types or categories, or to a prerequisite in a lower row,
                        // do not fit this grid, so they are skipped without logging.
                        if (requirement.type != prereqRequirement.type || requirement.category != prereqRequirement.category)
                        {
                            continue;
                        }
                        if (requirement.row < prereqRequirement.row)
                        {
                            continue;
                        }

                        bool hitOtherItem = false;
                        workingSegmentList.Clear();

                        // Node row r maps to connection row 2(r-1), hence the factor columnCount *
                        // 2. With 4 columns, row 3 column 3 gives 2*8 + 2 = 18.
                        int fromIndex = (prereqRequirement.row - 1) * columnCount * 2 + (prereqRequirement.column - 1);
                        int toIndex = (requirement.row - 1) * columnCount * 2 + (requirement.column - 1);

                        // first build segments to go from toIndex -> fromIndex
                        for (int i = toIndex; i != fromIndex;)
                        {
                            int nextIndex = 0;

                            if (fromIndex % columnCount != i % columnCount)
                            {
                                // Without lowHorizontal the path climbs until it is within one
                                // connection row of the prerequisite and then turns sideways. With
                                // lowHorizontal it climbs one row from the dependent, crosses
                                // sideways there, then climbs the rest. Example with 4 columns,
                                // from 18 to 0 by default: 18→14→10→6, then 6→5→4, then 4→0.
                                if((i / columnCount - fromIndex / columnCount <= 1 && !requirement.lowHorizontal) 
                                    || ((toIndex / columnCount - i / columnCount >= 1 || i / columnCount <= fromIndex / columnCount) && requirement.lowHorizontal))
                                {
                                    // segment to next column based on direction
                                    int diff = fromIndex % columnCount - i % columnCount;
                                    // diff / |diff| is +1 or -1, one column step toward the
                                    // prerequisite.
                                    nextIndex = i + diff / Mathf.Abs(diff);
                                }
                                else
                                {
                                    nextIndex = i - columnCount;
                                }
                            }
                            else
                            {
                                // just go up
                                nextIndex = i - columnCount;
                            }

                            // Only steps that land on node rows can meet a node, and reaching the
                            // prerequisite's own cell ends the walk instead of counting as a hit.
                            // In the example above, step 10 is node index 6, so a node there
                            // cancels the whole link.
                            int requirementLayoutIndex = ConToReqIndex(nextIndex, columnCount);
                            if (requirementLayoutIndex >= 0 && requirementLayoutIndex < requirementLayout.Count 
                                && requirementLayout[requirementLayoutIndex] != null && prereqRequirement.id != requirementLayout[requirementLayoutIndex].id)
                            {
                                // hit another node, stop trying to build this connection
                                hitOtherItem = true;
                                break;
                            }
                            else
                            {
                                workingSegmentList.Add(new ResearchConnectionKey(i, nextIndex));
                                i = nextIndex;
                            }
                        }

                        // if we did not hit something, make the segment
                        if (!hitOtherItem)
                        {
                            // One robot per drawn link, holding its segments in the order they
                            // were collected.
                            ResearchTreeDialogConnectionListenerRobot robot = new ResearchTreeDialogConnectionListenerRobot();
                            robot.AcceptOperationalParameters(this, basic);

                            for (int i = 0, count = workingSegmentList.Count; i < count; i++)
                            {
                                ResearchTreeDialogConnection connection = GetConnection(workingSegmentList[i], columnCount);
                                robot.ConnectVisualOuputComponent(connection);
                            }

                            connectionListeners.Add(robot);
                        }

                        workingSegmentList.Clear();
                    }
                    else
                    {
                        Logging.LogError("{0}: Prerequisite does not exist in techtree or is inactive! Requirement: {1} Prerequisite: {2}", Logging.GetLogPrefix(this), requirement.id, basic.prerequisiteId);
                    }
                } 
            }
        }
    }

    /// <summary>
    /// Dictionary key made of the (start, end) connection indices; the pair follows the walk
    /// direction.
    /// </summary>
    class ResearchConnectionKey : JALMELIO.Tuple<int, int>
    {
        public ResearchConnectionKey(int startIndex, int endIndex) : base(startIndex, endIndex) { }
    }

    /// <summary>
    /// Logs and returns null when the pair is diagonal or more than one step apart. Otherwise it
    /// returns the cached segment or positions a new pooled one and caches it.
    /// </summary>
    private ResearchTreeDialogConnection GetConnection(ResearchConnectionKey locationKey, int columnCount)
    {
        int first = locationKey.First;
        int second = locationKey.Second;

        if (first % columnCount != second % columnCount && first / columnCount != second / columnCount)
        {
            Logging.LogError("{0}: Attempting to create non-right angle connection (Indexes): {1}", Logging.GetLogPrefix(this), locationKey);
            return null;
        }
        if(Mathf.Abs(first % columnCount - second % columnCount) != 1 && Mathf.Abs(first / columnCount - second / columnCount) != 1)
        {
            Logging.LogError("{0}: Attempting to create index hopping connection (Indexes): {1}", Logging.GetLogPrefix(this), locationKey);
            return null;
        }

        ResearchTreeDialogConnection connection = null;
        if (!connectionLocations.TryGetValue(locationKey, out connection))
        {
            connection = connectionPool.GetObject<ResearchTreeDialogConnection>();
            RectTransform tf = connection.transform as RectTransform;
            tf.SetParent(connectionContainer, false);

            // Converts connection indices to container positions, with y negated because rows grow
            // downward from the top. With LeftOffset 60, IndexWidth 110 and column 2, x is 60 +
            // 2*110 = 280.
            Vector2 v = new Vector2(LeftOffset + first % columnCount * IndexWidth, -TopOffset - first / columnCount * IndexHeight);
            Vector2 u = new Vector2(LeftOffset + second % columnCount * IndexWidth, -TopOffset - second / columnCount * IndexHeight);
            connection.SetupPosition(v, u);

            connectionLocations.Add(locationKey, connection);
        }

        return connection;
    }

    public void ActivateConnection(ResearchTreeDialogConnection connection)
    {
        // worldPositionStays true keeps the segment where it is on screen while it changes
        // container.
        connection.transform.SetParent(activeConnectionContainer, true);
    }

    public void StartObserving()
    {
        // The list is copied because a robot whose prerequisite is already met can fill its
        // segments and remove itself from connectionListeners during this call, which would break
        // enumeration of the live list.
        List<ResearchTreeDialogConnectionListenerRobot> polledRobots = new List<ResearchTreeDialogConnectionListenerRobot>(connectionListeners);
        foreach (ResearchTreeDialogConnectionListenerRobot robot in polledRobots)
        {
            robot.InitializeObservationDirective();
        }
    }

    public void StopObserving()
    {
        foreach (ResearchTreeDialogConnectionListenerRobot robot in connectionListeners)
        {
            robot.RevokeObservationDirective();
        }
    }

    /// <summary>
    /// Called by a robot once all its segments have been handled.
    /// </summary>
    private void RemoveConnectionListener(ResearchTreeDialogConnectionListenerRobot listener)
    {
        connectionListeners.Remove(listener);
    }

    public void Clean()
    {
        connectionPool.Reset();
        connectionLocations.Clear();

        foreach(ResearchTreeDialogConnectionListenerRobot robot in connectionListeners)
        {
            // Passing false keeps robots from removing themselves from the list being enumerated;
            // the list is cleared right after.
            robot.SendToPasture(false);
        }
        connectionListeners.Clear();

        LeftOffset = float.MinValue;
        TopOffset = float.MinValue;
        IndexWidth = float.MinValue;
        IndexHeight = float.MinValue;
    }

    /// <summary>
    /// Watches one prerequisite's user requirement. Once the prerequisite evaluates true, the robot
    /// stops watching, fills its segments one at a time and then detaches itself.
    /// </summary>
    class ResearchTreeDialogConnectionListenerRobot
    {
        private ResearchTreeDialogConnectionMapper robotOverlord;
        private BasicPrerequisite guidingPrincipal;

        /// <summary>
        /// Once true this never resets, so later StartObserving calls only replay the fill for this
        /// robot.
        /// </summary>
        private bool guidingPrincipalAchieved;
        /// <summary>
        /// False during the first evaluation inside InitializeObservationDirective, so Fill can
        /// tell a fill on that initial check from one caused by a later change.
        /// </summary>
        private bool observationDirectiveInitiated;

        private List<ResearchTreeDialogConnection> orderedVisualComponents = new List<ResearchTreeDialogConnection>();

        public void AcceptOperationalParameters(ResearchTreeDialogConnectionMapper newOverlord, BasicPrerequisite newGuidingPrincipal)
        {
            this.robotOverlord = newOverlord;
            this.guidingPrincipal = newGuidingPrincipal;

            observationDirectiveInitiated = false;
        }

        public void ConnectVisualOuputComponent(ResearchTreeDialogConnection visualComponent)
        {
            orderedVisualComponents.Add(visualComponent);
        }

        public void InitializeObservationDirective()
        {
            if(!guidingPrincipalAchieved)
            {
                // Subscribes first and then evaluates the current value; a missing record is
                // evaluated as level 0.
                Singleton<RequirementStore>.Instance.userRequirements.ObserveKey(guidingPrincipal.prerequisiteId, EvaluateGuidingPrincipal);
                UserRequirement guardingRequirement = null;
                Singleton<RequirementStore>.Instance.userRequirements.BackingDictionary().TryGetValue(guidingPrincipal.prerequisiteId, out guardingRequirement);
                EvaluateGuidingPrincipal(null, guardingRequirement);

                observationDirectiveInitiated = true;
            }
        }

        public void RevokeObservationDirective()
        {
            Singleton<RequirementStore>.Instance.userRequirements.RemoveObservationOnKey(guidingPrincipal.prerequisiteId, EvaluateGuidingPrincipal);
            observationDirectiveInitiated = false;
        }

        #region Behavioral Stream
        public void EvaluateGuidingPrincipal(UserRequirement oldRequirement, UserRequirement newRequirement)
        {
            if(!guidingPrincipalAchieved)
            {
                // evaluate prereq now that it is confirmed unfulfilled and our userrequirement being tracked has changed
                guidingPrincipalAchieved = guidingPrincipal._Eval(newRequirement != null ? newRequirement.level : 0);

                // if achieved, stop listening since most of this logic will die and no longer needed.
                if (guidingPrincipalAchieved)
                {
                    // The prerequisite is met for good, so further updates on this key are no
                    // longer needed.
                    Singleton<RequirementStore>.Instance.userRequirements.RemoveObservationOnKey(guidingPrincipal.prerequisiteId, EvaluateGuidingPrincipal);
                }
            }

            // if principal achieved trigger segments to show in order
            if (guidingPrincipalAchieved)
            {
                TriggerVisualIndicator();
            }
        }

        public void TriggerVisualIndicator()
        {
            if (orderedVisualComponents.Count > 0)
            {
                // Takes the last collected segment, the one touching the prerequisite, so the line
                // fills from prerequisite toward dependent. Fill gets this method as its callback,
                // so each finished segment starts the next one, and a true result moves the
                // segment to the active container.
                ResearchTreeDialogConnection visualComponent = orderedVisualComponents[orderedVisualComponents.Count - 1];
                orderedVisualComponents.RemoveAt(orderedVisualComponents.Count - 1);

                if (visualComponent.Fill(TriggerVisualIndicator, !observationDirectiveInitiated))
                {
                    robotOverlord.ActivateConnection(visualComponent);
                }
            }
            else
            {
                // All segments are used up, so the robot unsubscribes and leaves the mapper's
                // list.
                SendToPasture();
            }
        }

        /// <summary>
        /// Clean passes false to keep the mapper's list intact while it enumerates it.
        /// </summary>
        public void SendToPasture(bool overlordIsConcerned = true)
        {
            orderedVisualComponents.Clear();

            RevokeObservationDirective();

            if (overlordIsConcerned)
            {
                robotOverlord.RemoveConnectionListener(this);
            }
        }
        #endregion
    }
}
