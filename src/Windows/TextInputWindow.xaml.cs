/*
 * Modal prompt for one text value: the caller sets the title, label and starting text, and reads
 * Value after ShowDialog returns true.
 */
using System.Windows;
using System.Windows.Input;

namespace JalviNex.Windows
{
    public partial class TextInputWindow : Window
    {
        public TextInputWindow(string title, string label, string initialValue = "")
        {
            InitializeComponent();
            HeaderText.Text = title;
            LabelText.Text = label;
            ValueInput.Text = initialValue;
            Loaded += (_, _) =>
            {
                ValueInput.Focus();
                ValueInput.SelectAll();
            };
        }

        /// <summary>
        /// Read live from the box and trimmed, so leading and trailing spaces never reach the
        /// caller.
        /// </summary>
        public string Value => ValueInput.Text.Trim();

        private void Confirm_Click(object sender, RoutedEventArgs e)
        {
            // Blank input keeps the window open and returns focus to the box instead of closing.
            if (string.IsNullOrWhiteSpace(Value))
            {
                ValueInput.Focus();
                return;
            }

            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }
    }
}
