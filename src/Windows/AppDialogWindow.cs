/*
 * Defines dialog kinds and choices; each defaults to its first member.
 */
using System.Windows;

namespace JalviNex.Windows;

public enum AppDialogKind
{
    Information,
    Warning,
    Error,
    Question,
    Success
}

public enum AppDialogChoice
{
    Primary,
    Secondary,
    Cancel
}
