/*
 * Works out the pixel height a GridLayoutGroup needs for a given number of cells from its
 * constraint, cell size and spacing.
 */
using UnityEngine;
using UnityEngine.UI;

namespace JALMELIO.Extension
{
    public static class GridLayoutGroupExtension
    {
        public static float GetHeight(this GridLayoutGroup grid, int count, float maxWidth = 0f)
        {
            float gridRows = 0f;

            // Determine constraint type and amount
            if (grid.constraint == GridLayoutGroup.Constraint.FixedRowCount)
            {
                // A fixed row count is used as is, whatever count is.
                gridRows = grid.constraintCount;
            }
            else
            {
                // For a flexible grid with maxWidth 300, cell width 90 and spacing 10, columns are
                // floor(310 / 100) = 3. Seven cells then need ceil(7 / 3) = 3 rows, and Max(1, …)
                // keeps both divisors from being zero.
                int gridCols;
                if (grid.constraint == GridLayoutGroup.Constraint.FixedColumnCount)
                {
                    gridCols = grid.constraintCount;
                }
                else
                {
                    // Flexible: derive the column count from the available width
                    gridCols = Mathf.FloorToInt((maxWidth + grid.spacing.x) / Mathf.Max(1, grid.cellSize.x + grid.spacing.x));
                }

                // Calculate gridRows from colCount
                gridRows = Mathf.Ceil((float)(count) / Mathf.Max(1, gridCols));
            }

            // Spacing sits only between rows, hence the subtraction: 3 rows of height 50 with
            // spacing 10 give 3 × 60 − 10 = 170.
            return gridRows * (grid.cellSize.y + grid.spacing.y) - grid.spacing.y;
        }
    }
}
