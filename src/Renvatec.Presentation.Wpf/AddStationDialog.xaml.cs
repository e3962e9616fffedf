using System.Text.RegularExpressions;
using System.Windows;

namespace Renvatec.Presentation.Wpf;

/// <summary>添加从站时优先给出当前总线中尚未使用的 ID。</summary>
public partial class AddStationDialog : Window
{
    private readonly HashSet<byte> _existingIds;

    public AddStationDialog(IEnumerable<byte> existingIds)
    {
        InitializeComponent();
        _existingIds = existingIds.ToHashSet();
        // Picks the lowest unused ID in 1–247. FirstOrDefault yields 0 when all 247 are taken, so
        // 1 is shown and Create then rejects it as a duplicate.
        var firstFree = Enumerable.Range(1, 247)
            .FirstOrDefault(id => !_existingIds.Contains((byte)id));
        SlaveIdBox.Text = (firstFree == 0 ? 1 : firstFree).ToString();
        Loaded += (_, _) =>
        {
            SlaveIdBox.Focus();
            SlaveIdBox.SelectAll();
        };
    }

    public byte SlaveId { get; private set; }

    private void Create_Click(object sender, RoutedEventArgs e)
    {
        if (!byte.TryParse(SlaveIdBox.Text.Trim(), out var slaveId) ||
            slaveId is < 1 or > 247)
        {
            ErrorText.Text = "Slave ID 必须是 1–247。";
            return;
        }

        if (_existingIds.Contains(slaveId))
        {
            ErrorText.Text = $"从站 {slaveId} 已存在，请输入其他 Slave ID。";
            return;
        }

        SlaveId = slaveId;
        DialogResult = true;
    }

    private void SlaveIdBox_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
    {
        // Only digit keystrokes pass, but "300" is still all digits, so Create_Click checks the
        // range.
        e.Handled = !Regex.IsMatch(e.Text, "^[0-9]+$");
    }
}
