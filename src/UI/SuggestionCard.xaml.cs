/*
 * A proofreading card shown in a window derived from NoActivateWindow. It fills one item list
 * either with a single issue (ShowIssue) or with every issue of a field (ShowList), and records
 * which mode is active in ListMode and IssueId. Button clicks in the card's markup only raise
 * events carrying the issue id or replacement text, so the owner decides what applying, ignoring
 * or disabling actually does.
 */
using System.Windows;
using System.Windows.Controls;
using Belsavel.Monitor;

namespace Belsavel.UI;

public partial class SuggestionCard : NoActivateWindow
{
	public SuggestionCard()
	{
		InitializeComponent();
	}

	public event Action<int /* issueId */, string /* replacement */>? ApplyRequested;
	public event Action<int>? IgnoreRequested;
	public event Action<int>? SecondaryRequested;
	public event Action? AcceptAllRequested;
	public event Action? DisableAppRequested;
	public event Action? OpenEditorRequested;
	public event Action? CloseRequested;

	/// <summary>
	/// True after ShowList and false after ShowIssue; IssueId is the shown issue's id in single
	/// mode and null in list mode.
	/// </summary>
	public bool ListMode { get; private set; }
	public int? IssueId { get; private set; }

	/// <summary>Replace the card content with a single issue.</summary>
	public void ShowIssue(OverlayIssue issue, string footer, string processName)
	{
		ListMode = false;
		IssueId = issue.Id;
		Header.Visibility = Visibility.Collapsed;
		Items.ItemsSource = new[] { new IssueViewModel(issue.Id, issue.Issue) };
		SetFooter(footer, processName);
	}

	/// <summary>Replace the card content with every issue in the field.</summary>
	public void ShowList(FieldSnapshot snapshot, string footer)
	{
		ListMode = true;
		IssueId = null;
		Header.Visibility = Visibility.Visible;
		var count = snapshot.Issues.Count;
		// Pluralizes by count: 1 gives "1 suggestion", 3 gives "3 suggestions", and 0 gives the
		// no-issues text instead.
		HeaderText.Text = count == 0 ? "No issues — looking good" : $"{count} suggestion{(count == 1 ? "" : "s")}";
		// Accept-all is offered only when at least one issue has a replacement to apply.
		AcceptAll.Visibility = snapshot.Issues.Any(i => i.Issue.Replacements.Count > 0)
			? Visibility.Visible : Visibility.Collapsed;
		Items.ItemsSource = snapshot.Issues.Select(i => new IssueViewModel(i.Id, i.Issue)).ToList();
		SetFooter(footer, snapshot.ProcessName);
	}

	private void SetFooter(string footer, string processName)
	{
		FooterText.Text = footer;
		DisableApp.Content = "Off in " + processName;
		DisableApp.ToolTip = "Stop checking in " + processName;
	}

	private void OnReplacement(object sender, RoutedEventArgs e)
	{
		// The clicked element's DataContext must be a ReplacementViewModel, which supplies both
		// the issue id and the replacement text; other senders are ignored.
		if ((sender as FrameworkElement)?.DataContext is ReplacementViewModel r)
			ApplyRequested?.Invoke(r.IssueId, r.Value);
	}

	private void OnIssueAction(object sender, RoutedEventArgs e)
	{
		if (sender is not Button { DataContext: IssueViewModel issue } button) return;
		// The button's Tag picks the event: "ignore" raises IgnoreRequested, and any other tag,
		// including none, raises SecondaryRequested.
		if ((string?)button.Tag == "ignore") IgnoreRequested?.Invoke(issue.Id);
		else SecondaryRequested?.Invoke(issue.Id);
	}

	private void OnAcceptAll(object sender, RoutedEventArgs e) => AcceptAllRequested?.Invoke();
	private void OnClose(object sender, RoutedEventArgs e) => CloseRequested?.Invoke();
	private void OnDisableApp(object sender, RoutedEventArgs e) => DisableAppRequested?.Invoke();
	private void OnOpenEditor(object sender, RoutedEventArgs e) => OpenEditorRequested?.Invoke();
}
