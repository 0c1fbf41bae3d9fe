/*
 * A modal single-line prompt. The caller sets Title and Prompt, calls ShowDialog, and reads Result
 * only when it returns true. OK stores the trimmed text, which can still be empty, and setting
 * DialogResult closes the window. Cancel leaves Result as "".
 */
using System.Windows;

namespace NORVALOR.Shared.Views
{
    /// <summary>
    /// 替代 Microsoft.VisualBasic.Interaction.InputBox 的简洁输入框，避免引入额外程序集。
    /// 返回用户在文本框中输入的内容，未取消时返回非空字符串。
    /// </summary>
    public partial class TextInputDialog : Window
    {
        public TextInputDialog()
        {
            InitializeComponent();
            // Focusing in the constructor lets the user start typing as soon as the dialog opens.
            InputBox.Focus();
        }

        public string Result { get; private set; } = "";

        public string Prompt { get => PromptText.Text; set => PromptText.Text = value; }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            Result = InputBox.Text.Trim();
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    }
}
