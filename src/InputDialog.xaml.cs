/*
 * A modal single-line input prompt; the static Show builds, fills and runs the dialog and returns
 * the entered text.
 */
using System.Windows;
using System.Windows.Controls;

namespace Jemergency
{
    /// <summary>
    /// InputDialog.xaml 的交互逻辑
    /// </summary>
    public partial class InputDialog : Window
    {
        public InputDialog()
        {
            InitializeComponent();
            textboxInput.Focus();
        }
        
        private void button_Click(object sender, RoutedEventArgs e)
        {
            // Only buttonOK gives a true result, and any other button counts as cancel.
            if (sender == buttonOK)
                DialogResult = true;
            else
                DialogResult = false;
            this.Close();
        }

        public static string Show(string title, string message, string? default_value)
        {
            var dialog = new InputDialog();
            dialog.Title = title;
            dialog.Topmost = true;
            dialog.labelHint.Content = message;
            // The box is filled in only when the default is neither null nor empty.
            if(default_value?.Length > 0)
                dialog.textboxInput.Text = default_value;
            // The text is returned only when OK was pressed; cancelling or closing the window
            // gives an empty string.
            if (dialog.ShowDialog() == true)
            {
                return dialog.textboxInput.Text;
            }
            return "";
        }

    }
}
