/*
 * Builds and shows a borderless modal message box through three static entry points, all of which
 * go through Create. Create fills in the texts, hides unused buttons and picks the header icon and
 * colours for the kind. ShowDialog blocks until a button handler records the pressed button in
 * Choice and sets DialogResult, which closes the window. Callers read Choice rather than the
 * ShowDialog return, because the primary and secondary buttons both report true.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace JalviNex.Windows
{
    public partial class AppDialog : Window
    {
        /// <summary>
        /// Starts as Cancel, so a dialog closed without a button handler running, or through the
        /// header close button, reports Cancel.
        /// </summary>
        public AppDialogChoice Choice { get; private set; } = AppDialogChoice.Cancel;

        private AppDialog()
        {
            InitializeComponent();
        }

        public static void ShowMessage(
            Window? owner,
            string title,
            string message,
            AppDialogKind kind = AppDialogKind.Information,
            string primaryText = "确定")
        {
            var dialog = Create(owner, title, message, kind, primaryText, null, null);
            dialog.ShowDialog();
        }

        public static bool Confirm(
            Window? owner,
            string title,
            string message,
            string primaryText = "确定",
            string cancelText = "取消",
            AppDialogKind kind = AppDialogKind.Question)
        {
            var dialog = Create(owner, title, message, kind, primaryText, null, cancelText);
            dialog.ShowDialog();
            // Only the primary button counts as consent; the cancel button or the header close
            // button gives false.
            return dialog.Choice == AppDialogChoice.Primary;
        }

        public static AppDialogChoice ShowChoice(
            Window? owner,
            string title,
            string message,
            string primaryText,
            string secondaryText,
            string cancelText = "取消",
            AppDialogKind kind = AppDialogKind.Question)
        {
            var dialog = Create(owner, title, message, kind, primaryText, secondaryText, cancelText);
            dialog.ShowDialog();
            return dialog.Choice;
        }

        private static AppDialog Create(
            Window? owner,
            string title,
            string message,
            AppDialogKind kind,
            string primaryText,
            string? secondaryText,
            string? cancelText)
        {
            var dialog = new AppDialog();

            // WPF refuses an owner window that has not been shown, so a hidden or absent owner
            // falls back to centring on the screen.
            if (owner is not null && owner.IsVisible)
            {
                dialog.Owner = owner;
                dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }

            dialog.HeaderTitleText.Text = title;
            dialog.MessageText.Text = message;
            dialog.PrimaryButton.Content = primaryText;
            // A null text collapses its button entirely; ShowMessage passes null for both, which
            // leaves the primary button alone in the footer.
            dialog.SecondaryButton.Visibility = secondaryText is null ? Visibility.Collapsed : Visibility.Visible;
            dialog.CancelButton.Visibility = cancelText is null ? Visibility.Collapsed : Visibility.Visible;
            if (secondaryText is not null) dialog.SecondaryButton.Content = secondaryText;
            if (cancelText is not null) dialog.CancelButton.Content = cancelText;

            dialog.ApplyKind(kind);
            return dialog;
        }

        private void ApplyKind(AppDialogKind kind)
        {
            // The default arm covers Information and any other value, and shares the primary
            // palette with Question but has its own glyph.
            var (glyph, background, foreground) = kind switch
            {
                AppDialogKind.Warning => ("\uE7BA", Brush("WarningSoftBrush"), Brush("WarningBrush")),
                AppDialogKind.Error => ("\uE783", BrushHex("#FFF1F0"), Brush("DangerBrush")),
                AppDialogKind.Question => ("\uE897", Brush("PrimarySoftBrush"), Brush("PrimaryBrush")),
                AppDialogKind.Success => ("\uE73E", BrushHex("#EAF8F1"), BrushHex("#0A8F5B")),
                _ => ("\uE946", Brush("PrimarySoftBrush"), Brush("PrimaryBrush"))
            };

            IconGlyph.Text = glyph;
            IconContainer.Background = background;
            IconGlyph.Foreground = foreground;
        }

        private Brush Brush(string resourceKey)
        {
            // FindResource searches up the resource tree and throws when the key is missing, so
            // every key used in ApplyKind must be resolvable from this window.
            return (Brush)FindResource(resourceKey);
        }

        private static Brush BrushHex(string color)
        {
            // Parses a literal colour string; a string that is not a valid colour makes
            // ConvertFromString throw.
            var converted = ColorConverter.ConvertFromString(color);
            return new SolidColorBrush((Color)converted);
        }

        private void Primary_Click(object sender, RoutedEventArgs e)
        {
            Choice = AppDialogChoice.Primary;
            DialogResult = true;
        }

        private void Secondary_Click(object sender, RoutedEventArgs e)
        {
            Choice = AppDialogChoice.Secondary;
            // Reports true like the primary button, so only Choice tells the two apart.
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Choice = AppDialogChoice.Cancel;
            DialogResult = false;
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove needs the left button to be down, hence the check; this lets the borderless
            // window be moved by its header.
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        }
    }
}
