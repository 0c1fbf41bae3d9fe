/*
 * Modal text-input dialog. It shows a prompt, focuses the box with the default text selected, and
 * on OK or Enter stores the trimmed text in Value and closes with DialogResult true.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace LanCollab.Desktop.Views;

public partial class InputDialog : DialogWindowBase
{
    public string Prompt { get => PromptText.Text; set => PromptText.Text = value; }
    public string Value { get; private set; } = "";

    public InputDialog(string prompt, string title = "请输入", string defaultValue = "")
    {
        InitializeComponent();
        Title = title;
        Prompt = prompt;
        InputBox.Text = defaultValue;
        Loaded += (_, _) => { InputBox.Focus(); InputBox.SelectAll(); };
        InputBox.KeyDown += (_, e) => { if (e.Key == Key.Enter) Ok_Click(this, new RoutedEventArgs()); };
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Blank or whitespace-only input is ignored, so OK and Enter do nothing until some text is
        // typed.
        if (string.IsNullOrWhiteSpace(InputBox.Text)) return;
        Value = InputBox.Text.Trim();
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; }
}
