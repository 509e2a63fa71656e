/*
 * Supplies a sectioned table view with its layout: section and row counts, header, footer and row
 * heights, and the cells for each, addressed by section index and, for rows, by row index as well.
 */
using Tacticsoft;

namespace JALMELIO.UI
{
	public interface ISectionedTableViewDataSource
	{
		int GetNumberOfSections(SectionedTableView tableView);

		int GetNumberOfRowsInSection(SectionedTableView tableView, int section);

		float GetSectionHeaderHeight(SectionedTableView tableView, int section);

		float GetSectionFooterHeight(SectionedTableView tableView, int section);

		float GetHeightForRow(SectionedTableView tableView, int section, int row);

		TableViewCell GetSectionHeader(SectionedTableView tableView, int section);

		TableViewCell GetSectionFooter(SectionedTableView tableView, int section);

		TableViewCell GetCellForRow(SectionedTableView tableView, int section, int row);
	}
}
