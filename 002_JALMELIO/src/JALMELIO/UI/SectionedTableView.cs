/*
 * Presents a sectioned data source through a flat TableView by building a list of rows. A section
 * gets a header or footer entry only when the source gives it a positive height. ReloadData must
 * run after the data changes: it rebuilds the row list, installs this object as the table's data
 * source and reloads the table. The table's callbacks then map each flat index back to a section
 * and row and ask the sectioned source for the height or cell.
 */
using System.Collections.Generic;
using UnityEngine;
using Tacticsoft;

namespace JALMELIO.UI {
	[RequireComponent(typeof(TableView))]
	public class SectionedTableView : MonoBehaviour, ITableViewDataSource {
		public ISectionedTableViewDataSource dataSource = null;
		
		TableView _internalTableView = null;
		TableView InternalTableView {
			get {
				if (_internalTableView == null) {
					_internalTableView = GetComponent<TableView>();
				}
				
				return _internalTableView;
			}
		}
		
		List<Row> rows = new List<Row>();
		public float scrollY {
			get { return InternalTableView.scrollY; }
			set { InternalTableView.scrollY = value; }
		}
		
		public void ReloadData() {
			rows.Clear();
			
			// dataSource must be set before this call. Example: section 0 with 2 rows, header
			// height 30 and footer 0, followed by an empty section 1, gives rows [HEADER 0, ROW
			// 0/0, ROW 0/1].
			int numSections = dataSource.GetNumberOfSections(this);
			for (int i=0; i<numSections; i++) {
				int numRows = dataSource.GetNumberOfRowsInSection(this, i);
				// A section with no rows also gets no header or footer.
				if (numRows <= 0) {
					continue;
				}
				
				if (dataSource.GetSectionHeaderHeight(this, i) > 0) {
					rows.Add(new Row(RowType.HEADER, i, 0));
				}
				
				for (int j=0; j<numRows; j++) {
					rows.Add(new Row(RowType.ROW, i, j));
				}
				
				if (dataSource.GetSectionFooterHeight(this, i) > 0) {
					rows.Add(new Row(RowType.FOOTER, i, 0));
				}
			}
			
			InternalTableView.dataSource = this;
			InternalTableView.ReloadData();
		}
		
		public TableViewCell GetReusableCell(string reuseIdentifier) {
			return InternalTableView.GetReusableCell(reuseIdentifier);
		}
		
		#region ITableViewDataSource
		int ITableViewDataSource.GetNumberOfRowsForTableView(TableView InternalTableView) {
			return rows.Count;
		}
		
		float ITableViewDataSource.GetHeightForRowInTableView(TableView InternalTableView, int index) {
			// The index comes from the table and stays within rows.Count only while the rows match
			// the last ReloadData.
			Row row = rows[index];
			if (row.type == RowType.HEADER) {
				return dataSource.GetSectionHeaderHeight(this, row.section);
			} else if (row.type == RowType.FOOTER) {
				return dataSource.GetSectionFooterHeight(this, row.section);
			} else {
				return dataSource.GetHeightForRow(this, row.section, row.row);
			}
		}
		
		TableViewCell ITableViewDataSource.GetCellForRowInTableView(TableView InternalTableView, int index) {
			Row row = rows[index];
			if (row.type == RowType.HEADER) {
				return dataSource.GetSectionHeader(this, row.section);
			} else if (row.type == RowType.FOOTER) {
				return dataSource.GetSectionFooter(this, row.section);
			} else {
				return dataSource.GetCellForRow(this, row.section, row.row);
			}
		}
		#endregion
		
		private enum RowType {
			HEADER = 0,
			FOOTER = 1,
			ROW = 2
		}
		
		/// <summary>
		/// Header and footer entries store row 0, and only the section is read for them.
		/// </summary>
		private struct Row {
			public RowType type;
			public int section;
			public int row;
			
			public Row(RowType type, int section, int row) {
				this.type = type;
				this.section = section;
				this.row = row;
			}
		}
	}
}
