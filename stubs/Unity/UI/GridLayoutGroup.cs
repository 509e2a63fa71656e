// Stand-in for UnityEngine.UI.GridLayoutGroup (uGUI): children in cells of one size, row by row from the upper left, laid out when LayoutRebuilder runs.
namespace UnityEngine.UI
{
    public class GridLayoutGroup : LayoutGroup
    {
        public enum Corner
        {
            UpperLeft = 0,
            UpperRight = 1,
            LowerLeft = 2,
            LowerRight = 3
        }

        public enum Axis
        {
            Horizontal = 0,
            Vertical = 1
        }

        public enum Constraint
        {
            Flexible = 0,
            FixedColumnCount = 1,
            FixedRowCount = 2
        }

        [SerializeField] protected Corner m_StartCorner = Corner.UpperLeft;
        [SerializeField] protected Axis m_StartAxis = Axis.Horizontal;
        [SerializeField] protected Vector2 m_CellSize = new Vector2(100f, 100f);
        [SerializeField] protected Vector2 m_Spacing = Vector2.zero;
        [SerializeField] protected Constraint m_Constraint = Constraint.Flexible;
        [SerializeField] protected int m_ConstraintCount = 2;

        public Vector2 cellSize { get { return m_CellSize; } set { m_CellSize = value; } }
        public Vector2 spacing { get { return m_Spacing; } set { m_Spacing = value; } }
        public Constraint constraint { get { return m_Constraint; } set { m_Constraint = value; } }
        public int constraintCount { get { return m_ConstraintCount; } set { m_ConstraintCount = Mathf.Max(1, value); } }

        /// <summary>
        /// The number of columns: fixed, derived from a fixed row count, or as many as fit in the width.
        /// </summary>
        private int ColumnCount()
        {
            int count = rectChildren.Count;
            if (m_Constraint == Constraint.FixedColumnCount)
            {
                return m_ConstraintCount;
            }
            if (m_Constraint == Constraint.FixedRowCount)
            {
                return Mathf.Max(1, Mathf.CeilToInt(count / (float)m_ConstraintCount - 0.001f));
            }
            float width = rectTransform.rect.width;
            return Mathf.Max(1, Mathf.FloorToInt((width - padding.horizontal + m_Spacing.x + 0.001f) / (m_CellSize.x + m_Spacing.x)));
        }

        public override void CalculateLayoutInputHorizontal()
        {
            base.CalculateLayoutInputHorizontal();
            // For a flexible grid uGUI reports a minimum of one column and a preferred
            // ceil(sqrt(n)); here both are the columns that fit the current width.
            int columns = Mathf.Min(ColumnCount(), Mathf.Max(1, rectChildren.Count));
            float size = padding.horizontal + (m_CellSize.x + m_Spacing.x) * columns - m_Spacing.x;
            SetLayoutInputForAxis(size, size, -1f, 0);
        }

        public override void CalculateLayoutInputVertical()
        {
            int columns = ColumnCount();
            // With a fixed row count the rows come back from the columns: 4 children and 3 rows
            // give 2 columns and 2 rows, where uGUI keeps 3.
            int rows = Mathf.CeilToInt(rectChildren.Count / (float)columns - 0.001f);
            float size = padding.vertical + (m_CellSize.y + m_Spacing.y) * rows - m_Spacing.y;
            SetLayoutInputForAxis(size, size, -1f, 1);
        }

        public override void SetLayoutHorizontal()
        {
            SetCellsAlongAxis(0);
        }

        public override void SetLayoutVertical()
        {
            SetCellsAlongAxis(1);
        }

        private void SetCellsAlongAxis(int axis)
        {
            int columns = ColumnCount();
            int rows = Mathf.Max(1, Mathf.CeilToInt(rectChildren.Count / (float)columns - 0.001f));
            if (m_StartAxis == Axis.Vertical)
            {
                int swap = columns;
                // With 6 children, a fixed 2 columns and a vertical start axis, the swap gives 3
                // columns of 2, where uGUI gives 2 columns of 3.
                columns = Mathf.Max(1, Mathf.CeilToInt(rectChildren.Count / (float)rows - 0.001f));
                rows = swap;
            }
            int cornerX = (int)m_StartCorner % 2;
            int cornerY = (int)m_StartCorner / 2;
            int usedColumns = Mathf.Min(columns, rectChildren.Count);
            int usedRows = Mathf.Min(rows, Mathf.CeilToInt(rectChildren.Count / (float)Mathf.Max(1, columns) - 0.001f));
            float requiredX = usedColumns * m_CellSize.x + (usedColumns - 1) * m_Spacing.x;
            float requiredY = usedRows * m_CellSize.y + (usedRows - 1) * m_Spacing.y;
            float startX = GetStartOffset(0, requiredX);
            float startY = GetStartOffset(1, requiredY);
            for (int i = 0; i < rectChildren.Count; i++)
            {
                int x;
                int y;
                if (m_StartAxis == Axis.Horizontal)
                {
                    x = i % columns;
                    y = i / columns;
                }
                else
                {
                    x = i / rows;
                    y = i % rows;
                }
                if (cornerX == 1)
                {
                    x = usedColumns - 1 - x;
                }
                if (cornerY == 1)
                {
                    y = usedRows - 1 - y;
                }
                if (axis == 0)
                {
                    SetChildAlongAxis(rectChildren[i], 0, startX + (m_CellSize.x + m_Spacing.x) * x, m_CellSize.x);
                }
                else
                {
                    SetChildAlongAxis(rectChildren[i], 1, startY + (m_CellSize.y + m_Spacing.y) * y, m_CellSize.y);
                }
            }
        }
    }
}
