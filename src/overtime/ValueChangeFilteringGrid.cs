using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;

namespace overtime {
  /// <summary>
  /// The month grid. Mono raises CellValueChanged whenever a cell is given another string instance,
  /// even an equal one, where .NET raises it only for a changed value. The form's handler writes
  /// its normalised text back into the edited cell, so under Mono it would call itself until the
  /// stack overflows. This grid passes the event on only when the cell's text differs from the
  /// last text seen for that cell (keyed by its DataRow, which survives sorting).
  /// </summary>
  class ValueChangeFilteringGrid : DataGridView {
    readonly Dictionary<(object, int), string> seen = new Dictionary<(object, int), string>();

    protected override void OnDataBindingComplete(DataGridViewBindingCompleteEventArgs e) {
      seen.Clear();
      foreach (DataGridViewRow row in Rows) {
        foreach (DataGridViewCell cell in row.Cells) seen[(Key(row), cell.ColumnIndex)] = TextOf(cell.Value);
      }
      base.OnDataBindingComplete(e);
    }

    protected override void OnCellValueChanged(DataGridViewCellEventArgs e) {
      if (e.RowIndex >= 0 && e.ColumnIndex >= 0) {
        DataGridViewRow row = Rows[e.RowIndex];
        var key = (Key(row), e.ColumnIndex);
        string now = TextOf(row.Cells[e.ColumnIndex].Value);
        if (seen.TryGetValue(key, out string was) && was == now) return;
        seen[key] = now;
      }
      base.OnCellValueChanged(e);
    }

    static object Key(DataGridViewRow row) => (row.DataBoundItem as DataRowView)?.Row ?? (object)row;

    static string TextOf(object value) => value is DBNull ? null : value?.ToString();
  }
}
