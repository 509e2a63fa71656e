// Stand-in for Tacticsoft's uGUI TableView (the game's customised copy): what the table asks its data source.
namespace Tacticsoft
{
    public interface ITableViewDataSource
    {
        int GetNumberOfRowsForTableView(TableView tableView);

        float GetHeightForRowInTableView(TableView tableView, int row);

        TableViewCell GetCellForRowInTableView(TableView tableView, int row);
    }

    /// <summary>A run of rows: count rows from the row from.</summary>
    public struct Range
    {
        public int from;
        public int count;

        public Range(int from, int count)
        {
            this.from = from;
            this.count = count;
        }
    }
}
