// Stand-in for Tacticsoft's uGUI TableView (the game's customised copy): a vertical list that asks its data
// source for rows, shows the rows in view and reuses the cells of rows scrolled out.
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

namespace Tacticsoft
{
    [RequireComponent(typeof(ScrollRect))]
    public class TableView : MonoBehaviour
    {
        /// <summary>The layout group the row cells are laid out in (the scroll rect's content).</summary>
        public LayoutGroup contentLayoutGroup;

        private ITableViewDataSource m_dataSource;
        private bool m_requiresReload;
        private bool m_requiresRefresh;
        private ScrollRect m_scrollRect;
        private Transform m_reusableCellContainer;
        private float[] m_rowHeights = new float[0];
        private float m_scrollY;
        private bool m_settingScrollRect;
        private Tween m_scrollTween;
        private readonly Dictionary<int, TableViewCell> m_visibleCells = new Dictionary<int, TableViewCell>();
        private readonly Dictionary<string, LinkedList<TableViewCell>> m_reusableCells = new Dictionary<string, LinkedList<TableViewCell>>();

        public ITableViewDataSource dataSource
        {
            get { return m_dataSource; }
            set
            {
                m_dataSource = value;
                m_requiresReload = true;
            }
        }

        public Range visibleRowRange { get; private set; }

        public bool isAnimating { get; private set; }

        /// <summary>How far the content can scroll: its height less the height in view.</summary>
        public float scrollableHeight
        {
            get { return Mathf.Max(0, ContentHeight - ViewportHeight); }
        }

        /// <summary>Distance scrolled from the top.</summary>
        public float scrollY
        {
            get { return m_scrollY; }
            set
            {
                m_scrollY = Mathf.Clamp(value, 0, scrollableHeight);
                if (m_scrollRect != null)
                {
                    m_settingScrollRect = true;
                    float height = scrollableHeight;
                    m_scrollRect.verticalNormalizedPosition = height > 0 ? 1 - m_scrollY / height : 1;
                    m_settingScrollRect = false;
                }
                RefreshVisibleRows();
            }
        }

        /// <summary>Asks the data source again for the rows; the cells in view go back to the pool and are asked for anew.</summary>
        public void ReloadData()
        {
            EnsureSetUp();
            m_requiresReload = false;
            foreach (TableViewCell cell in new List<TableViewCell>(m_visibleCells.Values))
            {
                StoreCellForReuse(cell);
            }
            m_visibleCells.Clear();
            visibleRowRange = new Range(0, 0);
            int rows = m_dataSource != null ? m_dataSource.GetNumberOfRowsForTableView(this) : 0;
            m_rowHeights = new float[rows];
            for (int row = 0; row < rows; row++)
            {
                m_rowHeights[row] = m_dataSource.GetHeightForRowInTableView(this, row);
            }
            UpdateContentSize();
            scrollY = m_scrollY;
        }

        /// <summary>
        /// A cell waiting for reuse under that identifier, taken out of the pool into the content (enabled before its data
        /// source sets it up, as a new cell and one of GetOrCreateCell are), or null.
        /// </summary>
        public TableViewCell GetReusableCell(string reuseIdentifier)
        {
            LinkedList<TableViewCell> cells;
            if (reuseIdentifier == null || !m_reusableCells.TryGetValue(reuseIdentifier, out cells))
            {
                return null;
            }
            while (cells.Count > 0)
            {
                TableViewCell cell = cells.First.Value;
                cells.RemoveFirst();
                if (cell != null)
                {
                    cell.transform.SetParent(Content, false);
                    return cell;
                }
            }
            return null;
        }

        /// <summary>A cell reused from the pool, or else a new copy of the prefab, under parent.</summary>
        public TableViewCell GetOrCreateCell<T>(T prefab, Transform parent, string reuseIdentifier, out T cell) where T : TableViewCell
        {
            cell = null;
            LinkedList<TableViewCell> cells;
            if (reuseIdentifier != null && m_reusableCells.TryGetValue(reuseIdentifier, out cells))
            {
                for (LinkedListNode<TableViewCell> node = cells.First; node != null; node = node.Next)
                {
                    cell = node.Value as T;
                    if (cell != null)
                    {
                        cells.Remove(node);
                        cell.transform.SetParent(parent, false);
                        break;
                    }
                }
            }
            if (cell == null)
            {
                cell = Instantiate(prefab, parent);
                cell.name = prefab.name;
                cell.cellReuseIdentifier = reuseIdentifier;
            }
            return cell;
        }

        /// <summary>The cell showing that row, or null when the row is not in view.</summary>
        public TableViewCell GetCellAtRow(int row)
        {
            TableViewCell cell;
            return m_visibleCells.TryGetValue(row, out cell) ? cell : null;
        }

        /// <summary>The scroll position that brings the row to the top of the view.</summary>
        public float GetScrollYForRow(int row)
        {
            return Mathf.Min(RowTop(row), scrollableHeight);
        }

        /// <summary>The row's height changed: the data source is asked for it again.</summary>
        public void NotifyCellDimensionsChanged(int row)
        {
            if (m_dataSource == null || row < 0 || row >= m_rowHeights.Length)
            {
                return;
            }
            m_rowHeights[row] = m_dataSource.GetHeightForRowInTableView(this, row);
            TableViewCell cell = GetCellAtRow(row);
            if (cell != null)
            {
                SetCellHeight(cell, m_rowHeights[row]);
            }
            UpdateContentSize();
            m_requiresRefresh = true;
        }

        /// <summary>
        /// Scrolls to targetY at the given velocity (units per second), the move taking between minDuration
        /// and maxDuration seconds.
        /// </summary>
        public void AnimateToScrollY(float targetY, float velocity, float minDuration, float maxDuration)
        {
            StopScrollAnimation();
            float distance = Mathf.Abs(targetY - m_scrollY);
            float duration = velocity > 0 ? distance / velocity : maxDuration;
            duration = Mathf.Clamp(duration, minDuration, maxDuration);
            isAnimating = true;
            m_scrollTween = DOTween.To(() => scrollY, y => scrollY = y, targetY, duration)
                .SetEase(Ease.OutQuad)
                .OnKill(() =>
                {
                    isAnimating = false;
                    m_scrollTween = null;
                });
        }

        /// <summary>Every cell, in view or pooled, is cleaned and dropped; the next reload makes new ones.</summary>
        public void Clean()
        {
            StopScrollAnimation();
            List<TableViewCell> cells = new List<TableViewCell>(m_visibleCells.Values);
            foreach (LinkedList<TableViewCell> pooled in m_reusableCells.Values)
            {
                cells.AddRange(pooled);
            }
            m_visibleCells.Clear();
            m_reusableCells.Clear();
            visibleRowRange = new Range(0, 0);
            foreach (TableViewCell cell in cells)
            {
                if (cell != null)
                {
                    cell.Clean();
                    Destroy(cell.gameObject);
                }
            }
        }

        private void Awake()
        {
            EnsureSetUp();
        }

        // The table may be filled before its Awake (an inactive object); it sets itself up on first use.
        private void EnsureSetUp()
        {
            if (m_reusableCellContainer != null)
            {
                return;
            }
            m_scrollRect = GetComponent<ScrollRect>();
            if (contentLayoutGroup == null)
            {
                contentLayoutGroup = GetComponentInChildren<LayoutGroup>(true);
            }
            GameObject container = new GameObject("ReusableCells");
            container.SetActive(false);
            container.transform.SetParent(transform, false);
            m_reusableCellContainer = container.transform;
            if (m_scrollRect != null)
            {
                m_scrollRect.onValueChanged.AddListener(OnScrollRectValueChanged);
            }
        }

        private void Update()
        {
            if (m_requiresReload)
            {
                ReloadData();
            }
            else if (m_requiresRefresh)
            {
                scrollY = m_scrollY;
            }
        }

        private void OnDestroy()
        {
            StopScrollAnimation();
        }

        private void OnScrollRectValueChanged(Vector2 position)
        {
            if (!m_settingScrollRect)
            {
                scrollY = (1 - position.y) * scrollableHeight;
            }
        }

        private void StopScrollAnimation()
        {
            if (m_scrollTween != null)
            {
                m_scrollTween.Kill();
            }
        }

        private Transform Content
        {
            get
            {
                if (contentLayoutGroup != null)
                {
                    return contentLayoutGroup.transform;
                }
                return m_scrollRect != null && m_scrollRect.content != null ? (Transform)m_scrollRect.content : transform;
            }
        }

        private float Spacing
        {
            get
            {
                HorizontalOrVerticalLayoutGroup group = contentLayoutGroup as HorizontalOrVerticalLayoutGroup;
                return group != null ? group.spacing : 0;
            }
        }

        private float PaddingTop
        {
            get { return contentLayoutGroup != null && contentLayoutGroup.padding != null ? contentLayoutGroup.padding.top : 0; }
        }

        private float PaddingBottom
        {
            get { return contentLayoutGroup != null && contentLayoutGroup.padding != null ? contentLayoutGroup.padding.bottom : 0; }
        }

        private float ViewportHeight
        {
            get
            {
                RectTransform rectTransform = m_scrollRect != null && m_scrollRect.viewport != null ? m_scrollRect.viewport : transform as RectTransform;
                return rectTransform != null ? rectTransform.rect.height : 0;
            }
        }

        // The scroll rect's content is as tall as the rows (the layout would make it so), which keeps its
        // normalized position and the table's scrollY in step.
        private void UpdateContentSize()
        {
            if (m_scrollRect != null && m_scrollRect.content != null)
            {
                m_settingScrollRect = true;
                m_scrollRect.content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, ContentHeight);
                m_settingScrollRect = false;
            }
        }

        private float ContentHeight
        {
            get
            {
                float height = PaddingTop + PaddingBottom;
                for (int row = 0; row < m_rowHeights.Length; row++)
                {
                    height += m_rowHeights[row] + (row > 0 ? Spacing : 0);
                }
                return height;
            }
        }

        private float RowTop(int row)
        {
            float top = PaddingTop;
            for (int i = 0; i < row && i < m_rowHeights.Length; i++)
            {
                top += m_rowHeights[i] + Spacing;
            }
            return top;
        }

        private int RowAtY(float y)
        {
            float top = PaddingTop;
            for (int row = 0; row < m_rowHeights.Length; row++)
            {
                top += m_rowHeights[row];
                if (y < top)
                {
                    return row;
                }
                top += Spacing;
            }
            return m_rowHeights.Length - 1;
        }

        /// <summary>Rows that left the view give their cells back to the pool; rows that came in get cells.</summary>
        private void RefreshVisibleRows()
        {
            m_requiresRefresh = false;
            Range range = new Range(0, 0);
            if (m_rowHeights.Length > 0)
            {
                int first = RowAtY(m_scrollY);
                int last = RowAtY(m_scrollY + ViewportHeight);
                range = new Range(first, last - first + 1);
            }
            foreach (int row in new List<int>(m_visibleCells.Keys))
            {
                if (row < range.from || row >= range.from + range.count)
                {
                    TableViewCell cell = m_visibleCells[row];
                    m_visibleCells.Remove(row);
                    StoreCellForReuse(cell);
                }
            }
            visibleRowRange = range;
            for (int row = range.from; row < range.from + range.count; row++)
            {
                if (!m_visibleCells.ContainsKey(row))
                {
                    AddRow(row);
                }
            }
        }

        private void AddRow(int row)
        {
            TableViewCell cell = m_dataSource != null ? m_dataSource.GetCellForRowInTableView(this, row) : null;
            if (cell == null)
            {
                return;
            }
            RemoveFromPool(cell);
            m_visibleCells[row] = cell;
            cell.transform.SetParent(Content, false);
            // Cells keep the order of their rows among the content's children.
            int index = 0;
            foreach (KeyValuePair<int, TableViewCell> visible in m_visibleCells)
            {
                if (visible.Key < row && visible.Value.transform.parent == Content)
                {
                    index = Mathf.Max(index, visible.Value.transform.GetSiblingIndex() + 1);
                }
            }
            cell.transform.SetSiblingIndex(index);
            SetCellHeight(cell, m_rowHeights[row]);
            if (!cell.gameObject.activeSelf)
            {
                cell.gameObject.SetActive(true);
            }
        }

        private void StoreCellForReuse(TableViewCell cell)
        {
            if (cell == null)
            {
                return;
            }
            EnsureSetUp();
            cell.StoreForReuse();
            cell.transform.SetParent(m_reusableCellContainer, false);
            LinkedList<TableViewCell> cells;
            if (!m_reusableCells.TryGetValue(cell.reuseIdentifier, out cells))
            {
                cells = new LinkedList<TableViewCell>();
                m_reusableCells[cell.reuseIdentifier] = cells;
            }
            if (!cells.Contains(cell))
            {
                cells.AddLast(cell);
            }
        }

        private void RemoveFromPool(TableViewCell cell)
        {
            LinkedList<TableViewCell> cells;
            if (m_reusableCells.TryGetValue(cell.reuseIdentifier, out cells))
            {
                cells.Remove(cell);
            }
        }

        private static void SetCellHeight(TableViewCell cell, float height)
        {
            LayoutElement layoutElement = cell.GetComponent<LayoutElement>();
            if (layoutElement != null)
            {
                layoutElement.preferredHeight = height;
            }
        }
    }
}
