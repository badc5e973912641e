using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using Belsavel.Core;
using Belsavel.Native;

namespace Belsavel.UI;

/// <summary>
/// The standalone proofreader: an editor with squiggles under the issues found,
/// a list of suggestions beside it and optional AI rewrites.
/// </summary>
public partial class ProofreadWindow : Window
{
    private readonly CheckService _checker;
    private readonly AiRewriter _ai;
    private readonly nint _sourceWindow;
    private readonly DispatcherTimer _debounce;
    private SquiggleAdorner? _adorner;
    private CancellationTokenSource? _checkCts;
    private CancellationTokenSource? _aiCts;
    private List<Issue> _issues = [];
    private Issue? _selected;
    /// <summary>The text the current <see cref="_issues"/> refer to.</summary>
    private string _shownText = "";
    private int _nextId;

    public ProofreadWindow(CheckService checker, AiRewriter ai, string text, nint sourceWindow, string? sourceApp)
    {
        InitializeComponent();
        DarkChrome.UseDarkTitleBar(this);

        _checker = checker;
        _ai = ai;
        _sourceWindow = sourceWindow;

        _debounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
        _debounce.Tick += (_, _) => { _debounce.Stop(); _ = RunCheckAsync(); };

        ReplaceButton.Content = string.IsNullOrEmpty(sourceApp) ? "Replace" : $"Replace in {sourceApp}";
        ReplaceButton.Visibility = sourceWindow == IntPtr.Zero ? Visibility.Collapsed : Visibility.Visible;

        AiModes.ItemsSource = AiRewriter.Modes;
        AiBar.Visibility = _ai.IsConfigured ? Visibility.Visible : Visibility.Collapsed;

        EngineText.Text = $"{_checker.EngineStatus} · {Languages.All.FirstOrDefault(l => l.Code == _checker.Language)?.Name ?? _checker.Language}";

        Loaded += (_, _) =>
        {
            _adorner = new SquiggleAdorner(Editor);
            AdornerLayer.GetAdornerLayer(Editor)?.Add(_adorner);

            // Setting Text raises OnTextChanged, which starts the debounce; the direct call below
            // then checks the text right away instead of waiting 600 ms.
            Editor.Text = text;      // fires OnTextChanged
            Editor.Focus();
            Editor.CaretIndex = Editor.Text.Length;
            _ = RunCheckAsync();    // make sure the triggering text is checked at once
        };
    }

    // ---- Checking ----------------------------------------------------------

    private void OnTextChanged(object sender, TextChangedEventArgs e)
    {
        // The text changed under the issues already on display; move them so the
        // squiggles that survive the edit stay underneath the words they cover.
        var current = Editor.Text;
        // When both texts are empty there is nothing to rebase, so the diff is skipped; any other
        // edit moves the issues on display and drops those whose span the edit touched, before the
        // debounced re-check replaces them.
        if (_shownText.Length != 0 || current.Length != 0)
        {
            var change = TextDiff.Compute(_shownText, current);
            _issues = _issues.Select(i => TextDiff.Rebase(i, change, current)).Where(i => i is not null).Select(i => i!).ToList();
            _shownText = current;
            RefreshIssues();
        }
        _debounce.Stop();
        _debounce.Start();
    }

    private async Task RunCheckAsync()
    {
        // Cancelling the previous token makes an older check end in OperationCanceledException, so
        // only the newest run updates the status text.
        _checkCts?.Cancel();
        var cts = new CancellationTokenSource();
        _checkCts = cts;

        var text = Editor.Text;
        StatusText.Text = "Checking…";

        try
        {
            var done = false;
            var result = await _checker.CheckAsync(text, provisional =>
            {
                // Rule results land first while the grammar model is still coming in; one posted
                // after the final result is dropped, so it does not replace the final issues.
                Dispatcher.BeginInvoke(() => { if (!done) ShowResult(text, provisional, final: false); });
            }, cts.Token);

            done = true;
            ShowResult(text, result, final: true);
        }
        catch (OperationCanceledException)
        {
            // A newer edit restarted the check; the latest one reports.
        }
        catch (Exception ex)
        {
            Log.Error("Proofread check failed", ex);
            StatusText.Text = "Checking failed — see the log.";
        }
    }

    private void ShowResult(string text, CheckResult result, bool final)
    {
        // A provisional result posted through BeginInvoke can arrive after an edit; comparing
        // against the live text drops stale results instead of painting issues at offsets that no
        // longer fit.
        if (Editor.Text != text) return; // the text moved on while this was checking
        _shownText = text;
        _issues = result.Issues.ToList();
        RefreshIssues();

        if (!final)
        {
            StatusText.Text = "Checking grammar…";
            return;
        }

        if (text.Trim().Length == 0)
            StatusText.Text = "Type or paste text to check it.";
        else if (_issues.Count == 0)
            StatusText.Text = "No issues found. Looking good!";
        else
            StatusText.Text = $"{_issues.Count} suggestion{(_issues.Count == 1 ? "" : "s")}";
    }

    private void RefreshIssues()
    {
        if (_selected is not null && !_issues.Contains(_selected)) _selected = null;

        // Each refresh hands out fresh ids from an ever-growing counter, so a ReplacementViewModel
        // is matched only to the issue list it was built with; after a refresh IssueFor finds no
        // match for an old id and the click does nothing.
        IssueList.ItemsSource = _issues.Select(i => new IssueViewModel(_nextId++, i)).ToList();
        _adorner?.SetIssues(_issues, _selected);

        AcceptAllButton.IsEnabled = _issues.Any(i => i.Replacements.Count > 0);
    }

    // ---- Applying suggestions ----------------------------------------------

    private Issue? IssueFor(object sender) => (sender as FrameworkElement)?.DataContext switch
    {
        IssueViewModel v => v.Issue,
        ReplacementViewModel r => (IssueList.ItemsSource as IEnumerable<IssueViewModel>)?.FirstOrDefault(v => v.Id == r.IssueId)?.Issue,
        _ => null
    };

    private void OnReplacement(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: ReplacementViewModel replacement } element
            && IssueFor(element) is { } issue)
        {
            Apply(issue, replacement.Value);
        }
        e.Handled = true;
    }

    private void Apply(Issue issue, string replacement)
    {
        var text = Editor.Text;
        // The editor may have changed since this issue was computed.
        if (issue.End > text.Length || text.Substring(issue.Offset, issue.Length) != issue.Text) return;

        Editor.Select(issue.Offset, issue.Length);
        // Assigning SelectedText rather than Text edits in place, so OnTextChanged rebases the
        // other issues around this one change instead of treating it as a full replacement.
        Editor.SelectedText = replacement;        // keeps focus and the caret where it belongs
        Editor.CaretIndex = issue.Offset + replacement.Length;
    }

    private void OnAcceptAll(object sender, RoutedEventArgs e)
    {
        // One pass per suggestion, right to left: a replacement never shifts the
        // text an earlier (further-left) suggestion refers to.
        var available = AcceptAllPlan.Pick(_issues);
        // Suggestions go through AcceptAllPlan.Pick first, and the order here is only by offset,
        // so every issue handed to Apply is assumed to have at least one replacement; Apply then
        // re-checks each span against the current text and skips any that no longer match.
        foreach (var issue in _issues.Where(available.Contains).OrderByDescending(i => i.Offset).ToList())
            Apply(issue, issue.Replacements[0]);
    }

    private void OnIssueAction(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (sender is not Button { Tag: var tag } || IssueFor(sender) is not { } issue) return;

        if ((string?)tag == "ignore")
        {
            _checker.Ignore(issue);
            _issues.Remove(issue);
        }
        else if (issue.Kind == IssueKind.Spelling)
        {
            _checker.AddToDictionary(issue.Text);
            // Adding a word to the dictionary clears every spelling issue for that word, with case
            // ignored, because the check would no longer flag any of them.
            _issues.RemoveAll(i => i.Kind == IssueKind.Spelling &&
                                   i.Text.Equals(issue.Text, StringComparison.OrdinalIgnoreCase));
        }
        else
        {
            _checker.DisableRule(issue.RuleId);
            _issues.RemoveAll(i => i.RuleId == issue.RuleId);
        }
        RefreshIssues();
    }

    private void OnIssueClicked(object sender, MouseButtonEventArgs e)
    {
        if (IssueFor(sender) is not { } issue) return;
        _selected = issue;
        Editor.Focus();
        Editor.Select(issue.Offset, issue.Length);
        Editor.ScrollToLine(Editor.GetLineIndexFromCharacterIndex(issue.Offset));
        _adorner?.SetIssues(_issues, _selected);
    }

    private void OnSelectionChanged(object sender, RoutedEventArgs e)
    {
        var caret = Editor.CaretIndex;
        // The end bound is inclusive, so a caret placed right after the last character of an issue
        // still selects it.
        var current = _issues.FirstOrDefault(i => caret >= i.Offset && caret <= i.End);
        if (current == _selected) return;
        _selected = current;
        _adorner?.SetIssues(_issues, _selected);
    }

    // ---- AI rewrite ----------------------------------------------------------

    private async void OnRewrite(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not RewriteMode mode) return;

        var selection = Editor.SelectionLength > 0;
        var source = selection ? Editor.SelectedText : Editor.Text;
        if (source.Trim().Length == 0) return;

        _aiCts?.Cancel();
        var cts = new CancellationTokenSource();
        _aiCts = cts;

        IssuesPanel.Visibility = Visibility.Collapsed;
        RewritePanel.Visibility = Visibility.Visible;
        RewriteTitle.Text = $"{mode.Label}: writing…";
        RewriteText.Text = "";
        UseRewrite.IsEnabled = false;
        // The span and its original text are kept so that Use can later confirm the selection
        // still holds the same words before replacing only that part.
        UseRewrite.Tag = (selection, Editor.SelectionStart, Editor.SelectionLength, source);
        try
        {
            var result = await _ai.RewriteAsync(source, mode, _checker.Language, cts.Token);
            // A newer rewrite or a discard may have cancelled this one while the service still
            // returned a result; that late result is not shown.
            if (cts.IsCancellationRequested) return;
            RewriteTitle.Text = selection ? $"{mode.Label} (selection)" : mode.Label;
            RewriteText.Text = result;
            UseRewrite.IsEnabled = result.Length > 0;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            Log.Warn("AI rewrite failed", ex);
            RewriteTitle.Text = "AI rewrite failed";
            RewriteText.Text = ex.Message;
        }
    }

    private void OnUseRewrite(object sender, RoutedEventArgs e)
    {
        if (UseRewrite.Tag is (bool wasSelection, int start, int length, string original) &&
            RewriteText.Text is string result)
        {
            var current = Editor.Text;
            // If the selected passage was edited in the meantime, nothing is replaced, rather than
            // splicing the result into the wrong place or over the rest of the text.
            if (wasSelection && start + length <= current.Length && current.Substring(start, length) == original)
            {
                Editor.Select(start, length);
                Editor.SelectedText = result;
            }
            else if (!wasSelection)
            {
                Editor.Text = result;     // the whole text was rewritten
            }
        }
        OnDiscardRewrite(sender, e);
    }

    private void OnDiscardRewrite(object sender, RoutedEventArgs e)
    {
        _aiCts?.Cancel();    // a no-op once a result has landed
        RewritePanel.Visibility = Visibility.Collapsed;
        IssuesPanel.Visibility = Visibility.Visible;
    }

    // ---- Common tasks ----------------------------------------------------------

    private void OnCopy(object sender, RoutedEventArgs e)
    {
        try { Clipboard.SetText(Editor.Text); StatusText.Text = "Copied to the clipboard."; }
        catch (Exception ex) { Log.Warn("Copy failed", ex); }
    }

    private async void OnReplaceInApp(object sender, RoutedEventArgs e)
    {
        // If the source window is gone, or there never was one, the text is copied to the
        // clipboard instead, so the user can still take it elsewhere.
        if (_sourceWindow == IntPtr.Zero || !NativeMethods.IsWindow(_sourceWindow))
        {
            OnCopy(sender, e);
            return;
        }

        var text = Editor.Text;
        // The window is hidden and the source window given focus before pasting, so the paste goes
        // to the program the text came from; the short delay gives that focus change time to take
        // effect.
        Hide();
        NativeMethods.SetForegroundWindow(_sourceWindow);
        await Task.Delay(150);

        // The user's clipboard is saved and restored around the paste, since pasting goes through
        // the clipboard.
        var backup = ClipboardHelper.Backup();
        await ClipboardHelper.PasteAsync(text);
        ClipboardHelper.Restore(backup);
        Close();
    }

    private void OnCloseCommand(object sender, ExecutedRoutedEventArgs e) => Close();

    protected override void OnClosed(EventArgs e)
    {
        // Pending checks and rewrites are cancelled so that their continuations do not update a
        // closed window.
        _checkCts?.Cancel();
        _aiCts?.Cancel();
        _debounce.Stop();
        base.OnClosed(e);
    }
}
