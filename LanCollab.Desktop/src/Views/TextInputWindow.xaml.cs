/*
 * Modal prompt for one line of text: the constructor fills the title, description and starting
 * text, focuses and selects the text once loaded, and the caller reads the trimmed ResultText
 * after ShowDialog returns true.
 */
using System.Windows;

namespace LanCollab.Desktop.Views
{
    // 文本输入弹窗（可作为 owner 的模态子窗）
    public partial class TextInputWindow : Window
    {
        public TextInputWindow(string title, string description, string initialText)
        {
            InitializeComponent();
            Title = title;
            TitleText.Text = title;
            DescText.Text = description;
            // A null initial text becomes empty, so the box never holds null.
            InputBox.Text = initialText ?? "";
            Loaded += (_, _) =>
            {
                InputBox.Focus();
                InputBox.SelectAll();
            };
        }

        /// <summary>
        /// Leading and trailing spaces are dropped, so "  abc " gives "abc" and whitespace-only
        /// input gives an empty string.
        /// </summary>
        public string ResultText => InputBox.Text.Trim();

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
