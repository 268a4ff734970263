/*
 * Shows a modal list of branches and returns the one the user picks through the static Pick
 * method, or null if they cancel. The constructor uses the number of rows to decide once whether
 * to show the search panel, the counter and the compact item style; more than five rows counts as
 * many. Typing in the search box rebuilds the list from the full set and then restores the
 * selection. Double click, OK and Enter all go through Confirm, which closes with a result only
 * when a row is selected.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Welbera.Setup;

/// <summary>เลือกสาขา — พิมพ์ค้นได้ + ปรับลิสต์ให้พอดีเอง ขึ้นกับจำนวนรายการ:
/// ≤5 = การ์ดปกติ, มากกว่านั้น = แถบค้น + กรอบสูงคงที่ + แถวกระชับ</summary>
public partial class BranchPickWindow : Window
{
    const int ManyThreshold = 5;
    /// <summary>
    /// Filtering always starts from this full list, so clearing the search brings back every
    /// branch, and the counter compares against its Count.
    /// </summary>
    readonly IReadOnlyList<SetupEngine.BranchRow> _all;

    public SetupEngine.BranchRow? Selected { get; private set; }

    BranchPickWindow(IReadOnlyList<SetupEngine.BranchRow> branches, SetupEngine.BranchRow current)
    {
        InitializeComponent();
        _all = branches;
        var many = branches.Count > ManyThreshold;
        if (many)
        {
            SearchPanel.Visibility = Visibility.Visible;
            TxtCount.Visibility = Visibility.Visible;
            // แถวกระชับให้พอดีกรอบสูงคงที่ (ถ้าปล่อยแถวสูงเต็ม จะเหลือเห็นแค่ไม่กี่รายการ)
            LstBranches.ItemContainerStyle = (Style)FindResource("BranchItemCompact");
        }
        LstBranches.ItemsSource = branches;
        LstBranches.SelectedItem = current;
        UpdateCount(branches.Count);
        // เลือกไว้แล้ว → เลื่อน/โฟกัสให้เห็นทันที (กัน user เข้าใจผิดว่ายังไม่ได้เลือก)
        Loaded += (_, _) =>
        {
            if (LstBranches.SelectedItem is { } sel) LstBranches.ScrollIntoView(sel);
            if (many) TxtSearch.Focus();
            else LstBranches.Focus();
        };
    }

    /// <summary>
    /// With 12 branches and a search matching 3, this shows the "found 3 of 12" form; when nothing
    /// is filtered out, shown equals the total and the "all 12" form is used.
    /// </summary>
    void UpdateCount(int shown) => TxtCount.Text = shown == _all.Count
        ? $"ทั้งหมด {_all.Count} สาขา"
        : $"พบ {shown} จาก {_all.Count} สาขา";

    void TxtSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        var q = TxtSearch.Text.Trim();
        // The hint checks the raw text, so a box holding only spaces hides the hint while the
        // trimmed query still matches every branch.
        TxtSearchHint.Visibility = TxtSearch.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        var keep = LstBranches.SelectedItem;
        var filtered = q.Length == 0 ? _all.ToList()
            : _all.Where(b => b.Code.Contains(q, StringComparison.OrdinalIgnoreCase)
                           || b.Name.Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();
        // Replacing ItemsSource can drop the selection, so it is saved in keep first. Afterwards a
        // single match is selected; otherwise the old pick is restored only if it passed the
        // filter, and otherwise nothing is selected.
        LstBranches.ItemsSource = filtered;
        // ค้นแล้วเหลือรายการเดียว → เลือกให้เลย
        LstBranches.SelectedItem = filtered.Count == 1 ? filtered[0]
            : keep is not null && filtered.Contains(keep) ? keep : null;
        UpdateCount(filtered.Count);
    }

    public static SetupEngine.BranchRow? Pick(Window owner, IReadOnlyList<SetupEngine.BranchRow> branches,
                                              SetupEngine.BranchRow current)
    {
        var w = new BranchPickWindow(branches, current) { Owner = owner };
        // Selected is set only by Confirm, just before DialogResult becomes true, so cancelling,
        // pressing Escape or closing the window returns null.
        return w.ShowDialog() == true ? w.Selected : null;
    }

    void LstBranches_SelectionChanged(object sender, SelectionChangedEventArgs e)
        => BtnOk.IsEnabled = LstBranches.SelectedItem is not null;

    void LstBranches_MouseDoubleClick(object sender, MouseButtonEventArgs e) => Confirm();
    void BtnOk_Click(object sender, RoutedEventArgs e) => Confirm();
    void BtnCancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    void Confirm()
    {
        // This guard keeps the dialog open when Enter or a double click happens with no row
        // selected.
        if (LstBranches.SelectedItem is not SetupEngine.BranchRow b) return;
        Selected = b;
        DialogResult = true;
    }

    void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) { e.Handled = true; Confirm(); return; }
        if (e.Key == Key.Escape) { e.Handled = true; DialogResult = false; return; }
        // ลูกศรลง จากช่องค้น → กระโดดไปลิสต์
        if (e.Key == Key.Down && TxtSearch.IsKeyboardFocusWithin && LstBranches.Items.Count > 0)
        {
            e.Handled = true;
            if (LstBranches.SelectedIndex < 0) LstBranches.SelectedIndex = 0;
            // This forces the item containers to be generated so ContainerFromIndex can find the
            // newly selected row; if no container is found, the null-conditional skips the focus
            // call.
            LstBranches.UpdateLayout();
            (LstBranches.ItemContainerGenerator.ContainerFromIndex(LstBranches.SelectedIndex)
                as ListBoxItem)?.Focus();
        }
    }

    void Root_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Lets the window be dragged from its root element; DragMove is called only while the left
        // button is held down.
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }
}
