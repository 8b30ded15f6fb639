using System;

namespace overtime {
  /// <summary>The three report handlers, as 結果出力 (FormExcel) runs them.</summary>
  public partial class OverTime {
    internal void ExportTsuki() => buttonTsukiExcel_Click(this, EventArgs.Empty);

    internal void ExportTsukiGou() => buttonTsukiGouExcel_Click(this, EventArgs.Empty);

    internal void ExportNen() => buttonNenExcel_Click(this, EventArgs.Empty);
  }
}
