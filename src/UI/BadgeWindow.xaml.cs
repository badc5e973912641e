/*
 * Turns a FieldSnapshot into the badge's look: a check mark or checking ellipsis when there are no
 * issues, otherwise the issue count, coloured by whether every issue is a style issue.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Belsavel.Core;
using Belsavel.Monitor;

namespace Belsavel.UI;

/// <summary>Small round badge next to a watched field: issue count or a check mark.</summary>
public partial class BadgeWindow : NoActivateWindow
{
    /// <summary>
    /// Each brush is frozen once and shared by every badge; a frozen brush cannot change and is
    /// usable from any thread.
    /// </summary>
    private static readonly Brush Clean = Frozen(Color.FromRgb(16, 185, 129));
    private static readonly Brush Busy = Frozen(Color.FromRgb(109, 113, 120));
    private static readonly Brush Problems = Frozen(Color.FromRgb(242, 85, 90));
    private static readonly Brush StyleOnly = Frozen(Color.FromRgb(91, 141, 239));

    public BadgeWindow()
    {
        InitializeComponent();
    }

    public event Action? Clicked;

    public void Update(FieldSnapshot snapshot)
    {
        var count = snapshot.Issues.Count;
        if (count == 0)
        {
            // With no issues, the badge is grey with "…" while Checking is set, otherwise green
            // with the check mark.
            Circle.Fill = snapshot.Checking ? Busy : Clean;
            Check.Visibility = snapshot.Checking ? Visibility.Collapsed : Visibility.Visible;
            Count.Visibility = snapshot.Checking ? Visibility.Visible : Visibility.Collapsed;
            Count.Text = "…";
            ToolTip = snapshot.Checking ? "Belsavel is checking…" : "Belsavel: no issues found";
            return;
        }

        // Blue only when every issue is Style; any other kind among them makes it red.
        Circle.Fill = snapshot.Issues.All(i => i.Issue.Kind == IssueKind.Style) ? StyleOnly : Problems;
        Check.Visibility = Visibility.Collapsed;
        Count.Visibility = Visibility.Visible;
        // For example, 7 shows "7" at size 12, 42 shows "42" at 10.5, and 150 shows "99+" at 10.5.
        Count.Text = count > 99 ? "99+" : count.ToString();
        Count.FontSize = count > 9 ? 10.5 : 12;
        ToolTip = $"Belsavel: {count} suggestion{(count == 1 ? "" : "s")} — click to review";
    }

    private void OnClick(object sender, MouseButtonEventArgs e) => Clicked?.Invoke();

    private static Brush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }
}
