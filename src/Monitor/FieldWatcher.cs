using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Automation;
using System.Windows.Automation.Text;
using Belsavel.Core;
using Belsavel.Native;
using Rectangle = System.Drawing.Rectangle;

namespace Belsavel.Monitor;

/// <summary>
/// Follows keyboard focus into other apps' text fields through UI Automation, checks their text as
/// the user types and locates each issue on screen. Every UIA call runs on one worker thread: UIA
/// callbacks and the public methods only queue work for it, so a hung app never freezes the UI.
/// </summary>
public sealed class FieldWatcher : IDisposable
{
    private const int PollMs = 250;
    private const int MaxChars = 100_000;
    // Locating takes a few cross-process calls per issue; past this many the rest stay unlocated.
    private const int MaxLocated = 200;

    private readonly CheckService _checker;
    private readonly AppSettings _settings;
    private readonly BlockingCollection<Action> _queue = new();
    private readonly SemaphoreSlim _applyGate = new(1, 1);
    private readonly AutomationFocusChangedEventHandler _focusHandler;
    private Thread? _thread;
    private int _disposed;
    private volatile bool _paused;
    private volatile FieldSnapshot _current = FieldSnapshot.Inactive;
    private AutomationElement? _pendingFocus;

    // Everything below is touched only on the worker thread.
    private bool _focusRegistered;
    private Field? _field;
    private int _fieldId, _fieldCounter, _issueCounter, _checkVersion;
    private string? _text;
    private Rectangle _fieldRect;
    private List<OverlayIssue> _issues = [];
    private long? _dueAt;
    private bool _checkRunning;
    private CancellationTokenSource? _checkCts;

    public FieldWatcher(CheckService checker, AppSettings settings)
    {
        _checker = checker;
        _settings = settings;
        _focusHandler = OnFocusChanged;
    }

    /// <summary>Raised on the watcher's worker thread with each new snapshot.</summary>
    public event Action<FieldSnapshot>? SnapshotChanged;

    /// <summary>A sentence for the tray balloon when a suggestion could not be applied.</summary>
    public event Action<string>? ApplyFailed;

    public bool Paused
    {
        get => _paused;
        set
        {
            _paused = value;
            // Focus did not move meanwhile, so no focus event will come: the focused element is asked for.
            Post(Refocus);
        }
    }

    public void Start()
    {
        if (_thread != null || Volatile.Read(ref _disposed) == 1) return;
        _thread = new Thread(Run) { IsBackground = true, Name = "Belsavel field watcher" };
        // UIA clients belong in the MTA; an STA thread would need a message pump for UIA's calls.
        _thread.SetApartmentState(ApartmentState.MTA);
        _thread.Start();
    }

    public void Reset() => Post(() =>
    {
        // The excluded apps or the on/off switch may have changed, so the focused element is
        // judged again; the same field keeps its FieldId, and its issues until the new result
        // replaces them with their ids kept.
        Refocus();
        if (_field == null) return;
        CancelCheck();
        // No debounce: the user is waiting for the effect of what they just changed.
        _dueAt = Environment.TickCount64;
    });

    public Task<(bool tracked, string? text)> GetFocusedStateAsync() => OnWorker<(bool tracked, string? text)>(() =>
    {
        if (_field is not { } field) return (false, null);
        try { return (true, ReadText(field)); }
        catch (Exception ex) when (IsUiaFailure(ex))
        {
            Lost(ex);
            return (false, null);
        }
    }, (false, null));

    public Task ApplyAsync(int issueId, string replacement) => ApplyAllAsync([(issueId, replacement)]);

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 1) return;
        _queue.CompleteAdding();
        // The worker drains the queue, cancels the check and removes the focus handler. One stuck
        // in a call to a hung app is left behind: it is a background thread, and waiting longer
        // would freeze shutdown.
        if (_thread == null || _thread.Join(TimeSpan.FromSeconds(2))) _queue.Dispose();
        else Log.Warn("The field watcher did not stop in time");
    }

    // -- Worker loop --------------------------------------------------------

    private void Run()
    {
        try
        {
            Automation.AddAutomationFocusChangedEventHandler(_focusHandler);
            _focusRegistered = true;
        }
        catch (Exception ex) { Log.Error("Could not follow keyboard focus; checking as you type is off", ex); }

        Safe(Refocus);

        var nextPoll = Environment.TickCount64 + PollMs;
        while (true)
        {
            var now = Environment.TickCount64;
            if (now >= nextPoll)
            {
                nextPoll = now + PollMs;
                Safe(Step);
            }
            Safe(CheckIfDue);
            // Wakes for the next poll, a due check or queued work, whichever comes first.
            var wake = Math.Min(nextPoll, _dueAt ?? long.MaxValue);
            var wait = (int)Math.Clamp(wake - Environment.TickCount64, 0, PollMs);
            if (_queue.TryTake(out var work, wait)) Safe(work);
            else if (_queue.IsCompleted) break;
        }

        CancelCheck();
        if (_focusRegistered)
        {
            try { Automation.RemoveAutomationFocusChangedEventHandler(_focusHandler); }
            catch (Exception ex) { Log.Warn("Removing the focus handler failed", ex); }
        }
    }

    private void OnFocusChanged(object? sender, AutomationFocusChangedEventArgs e)
    {
        // Runs on a UIA thread that must not be held up. Only the latest element matters, so a
        // burst of focus changes is judged once.
        Interlocked.Exchange(ref _pendingFocus, sender as AutomationElement);
        Post(() =>
        {
            if (Interlocked.Exchange(ref _pendingFocus, null) is { } element) Evaluate(element);
        });
    }

    // -- Tracking -----------------------------------------------------------

    private sealed record Field(AutomationElement Element, int[] RuntimeId, string ProcessName, TextPattern? Text, ValuePattern? Value);

    private void Refocus()
    {
        AutomationElement? element = null;
        try { element = AutomationElement.FocusedElement; }
        catch (Exception ex) when (IsUiaFailure(ex)) { Log.Debug($"No focused element: {ex.GetType().Name}"); }
        Evaluate(element);
    }

    private void Evaluate(AutomationElement? element)
    {
        var next = Inspect(element);
        if (next == null)
        {
            StopTracking();
            return;
        }
        // Focus returning to the tracked field, or a Reset, keeps its FieldId and results.
        if (_field != null && Automation.Compare(_field.RuntimeId, next.RuntimeId)) return;
        CancelCheck();
        _field = next;
        _fieldId = ++_fieldCounter;
        _text = null;
        _issues = [];
        Step();
    }

    private Field? Inspect(AutomationElement? element)
    {
        string app = "?", type = "?", verdict;
        Field? field = null;
        try { verdict = Judge(); }
        catch (Exception ex) when (IsUiaFailure(ex)) { verdict = $"element gone ({ex.GetType().Name})"; }
        Log.Debug($"Focus: {app}, {type}: {verdict}");
        return field;

        string Judge()
        {
            if (element == null) return "nothing focused";
            var pid = element.Current.ProcessId;
            if (pid == Environment.ProcessId)
            {
                app = "Belsavel";
                return "Belsavel's own window";
            }
            if (ProcessName(pid) is not { } name) return "the app has exited";
            app = name;
            var controlType = element.Current.ControlType;
            type = controlType.ProgrammaticName;
            if (!_settings.Enabled) return "checking is turned off";
            if (_paused) return "paused";
            if (controlType != ControlType.Edit && controlType != ControlType.Document) return "not a text field";
            if (element.Current.IsPassword) return "password field";
            if (_settings.ExcludedApps.Any(x => x.Equals(name, StringComparison.OrdinalIgnoreCase)
                                                || x.Equals(name + ".exe", StringComparison.OrdinalIgnoreCase)))
                return "excluded app";
            var text = element.TryGetCurrentPattern(TextPattern.Pattern, out var tp) ? tp as TextPattern : null;
            var value = element.TryGetCurrentPattern(ValuePattern.Pattern, out var vp) ? vp as ValuePattern : null;
            if (text == null && value == null) return "no text or value pattern";
            if (value != null && value.Current.IsReadOnly) return "read-only";
            // A text-only document has no ValuePattern to ask; its text's own attribute tells a web
            // page being read from a document being written.
            if (value == null && text!.DocumentRange.GetAttributeValue(TextPattern.IsReadOnlyAttribute) is true)
                return "read-only";
            field = new Field(element, element.GetRuntimeId(), name, text, value);
            return "tracked";
        }
    }

    private void StopTracking()
    {
        CancelCheck();
        _field = null;
        _text = null;
        _issues = [];
        _fieldRect = Rectangle.Empty;
        Publish();
    }

    private void Lost(Exception ex)
    {
        Log.Debug($"Lost the field in {_field?.ProcessName}: {ex.GetType().Name}");
        StopTracking();
    }

    /// <summary>Reads the text, moves the underlines and publishes what changed.</summary>
    private void Step()
    {
        if (!PollText()) return;
        Relocate();
        Publish();
    }

    /// <summary>False when the field is gone.</summary>
    private bool PollText()
    {
        if (_field is not { } field) return false;
        string text;
        try { text = ReadText(field); }
        catch (Exception ex) when (IsUiaFailure(ex))
        {
            Lost(ex);
            return false;
        }
        if (text == _text) return true;

        if (_text != null && _issues.Count > 0)
        {
            var edit = TextDiff.Compute(_text, text);
            var kept = new List<OverlayIssue>(_issues.Count);
            foreach (var item in _issues)
                if (TextDiff.Rebase(item.Issue, edit, text) is { } moved) kept.Add(item with { Issue = moved });
            _issues = kept;
        }
        var first = _text == null;
        _text = text;
        CancelCheck();
        // A field just focused holds finished text and is checked at once; typing waits for a pause.
        _dueAt = Environment.TickCount64 + (first ? 0 : Math.Max(0, _settings.CheckDelayMs));
        return true;
    }

    private static string ReadText(Field field)
    {
        if (field.Text != null) return field.Text.DocumentRange.GetText(MaxChars) ?? "";
        var value = field.Value!.Current.Value ?? "";
        return value.Length > MaxChars ? value[..MaxChars] : value;
    }

    // -- Checking -----------------------------------------------------------

    private void CancelCheck()
    {
        _checkCts?.Cancel();
        _checkCts = null;
        // A result still on its way carries the old version and is dropped when it arrives.
        _checkVersion++;
        _checkRunning = false;
        _dueAt = null;
    }

    private void CheckIfDue()
    {
        if (_dueAt is not { } due || Environment.TickCount64 < due) return;
        _dueAt = null;
        if (_field == null || _text == null) return;
        var cts = new CancellationTokenSource();
        _checkCts = cts;
        _checkRunning = true;
        _ = RunCheckAsync(_text, ++_checkVersion, cts.Token);
    }

    private async Task RunCheckAsync(string text, int version, CancellationToken ct)
    {
        try
        {
            var result = await _checker.CheckAsync(text,
                spelling => Post(() => OnResult(version, text, spelling, final: false)), ct).ConfigureAwait(false);
            Post(() => OnResult(version, text, result, final: true));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception ex)
        {
            Log.Warn("Checking the focused field failed", ex);
            Post(() => OnResult(version, text, null, final: true));
        }
    }

    private void OnResult(int version, string text, CheckResult? result, bool final)
    {
        // The field is read again first: a result is only shown on the text it was computed for,
        // and any change since has bumped the version.
        if (version != _checkVersion || !PollText() || version != _checkVersion || text != _text) return;
        if (final) _checkRunning = false;
        if (result != null) _issues = WithIds(result.Issues);
        Relocate();
        Publish();
    }

    /// <summary>An issue the new result still finds keeps its id, so the overlay can hold on to it.</summary>
    private List<OverlayIssue> WithIds(IEnumerable<Issue> issues)
    {
        var known = new Dictionary<(int, int, string, string), OverlayIssue>();
        foreach (var o in _issues) known.TryAdd((o.Issue.Offset, o.Issue.Length, o.Issue.RuleId, o.Issue.Text), o);
        var result = new List<OverlayIssue>();
        foreach (var issue in issues)
        {
            result.Add(known.TryGetValue((issue.Offset, issue.Length, issue.RuleId, issue.Text), out var old)
                ? new OverlayIssue(old.Id, issue, old.Rects)
                : new OverlayIssue(++_issueCounter, issue, []));
        }
        return result;
    }

    // -- Locating and publishing ---------------------------------------------

    private void Relocate()
    {
        if (_field is not { } field) return;
        try { _fieldRect = ToRectangle(field.Element.Current.BoundingRectangle); }
        catch (Exception ex) when (IsUiaFailure(ex))
        {
            Lost(ex);
            return;
        }
        if (field.Text == null || _issues.Count == 0) return;

        try
        {
            // One cursor walks through the issues in offset order, so each move spans only the gap
            // since the previous issue; some apps move character by character.
            var cursor = field.Text.DocumentRange.Clone();
            cursor.MoveEndpointByRange(TextPatternRangeEndpoint.End, cursor, TextPatternRangeEndpoint.Start);
            var at = 0;
            var reachable = true;
            for (var i = 0; i < _issues.Count; i++)
            {
                var item = _issues[i];
                Rectangle[] rects = [];
                var gap = item.Issue.Offset - at;
                if (reachable && i < MaxLocated && gap >= 0)
                {
                    // Moving the start past the collapsed end drags the end along; a short move
                    // means the app's text is shorter than ours (e.g. it counts "\r\n" as one).
                    reachable = gap == 0
                        || cursor.MoveEndpointByUnit(TextPatternRangeEndpoint.Start, TextUnit.Character, gap) == gap;
                    if (reachable)
                    {
                        at = item.Issue.Offset;
                        var range = cursor.Clone();
                        if (range.MoveEndpointByUnit(TextPatternRangeEndpoint.End, TextUnit.Character, item.Issue.Length) == item.Issue.Length)
                            rects = Visible(range.GetBoundingRectangles());
                    }
                }
                if (!rects.SequenceEqual(item.Rects)) _issues[i] = item with { Rects = rects };
            }
        }
        catch (Exception ex) when (IsUiaFailure(ex))
        {
            // Left as they were: the field itself answered, so this is likely a passing hiccup.
            Log.Debug($"Locating issues in {field.ProcessName} failed: {ex.GetType().Name}");
        }
    }

    private Rectangle[] Visible(System.Windows.Rect[] rects) =>
        // Text scrolled out of view still has rectangles, outside the field's own.
        rects.Select(ToRectangle).Where(r => r.Width > 0 && r.Height > 0 && r.IntersectsWith(_fieldRect)).ToArray();

    private static Rectangle ToRectangle(System.Windows.Rect r) =>
        r.IsEmpty || !double.IsFinite(r.X) || !double.IsFinite(r.Y) || !double.IsFinite(r.Width) || !double.IsFinite(r.Height)
            ? Rectangle.Empty
            : Rectangle.FromLTRB((int)Math.Floor(r.Left), (int)Math.Floor(r.Top), (int)Math.Ceiling(r.Right), (int)Math.Ceiling(r.Bottom));

    private void Publish()
    {
        var next = _field is { } field
            ? new FieldSnapshot(true, _dueAt.HasValue || _checkRunning, field.ProcessName, _fieldRect, _issues.ToArray(), _fieldId)
            : FieldSnapshot.Inactive;
        if (Same(next, _current)) return;
        _current = next;
        try { SnapshotChanged?.Invoke(next); }
        catch (Exception ex) { Log.Warn("A snapshot listener failed", ex); }
    }

    private static bool Same(FieldSnapshot a, FieldSnapshot b) =>
        a.IsActive == b.IsActive && a.Checking == b.Checking && a.FieldId == b.FieldId
        && a.ProcessName == b.ProcessName && a.FieldRect == b.FieldRect && a.Issues.Count == b.Issues.Count
        && a.Issues.Zip(b.Issues).All(p => p.First.Id == p.Second.Id && Equals(p.First.Issue, p.Second.Issue)
                                           && p.First.Rects.SequenceEqual(p.Second.Rects));

    // -- Applying suggestions -------------------------------------------------

    private enum ApplyStep { Failed, Paste, Done }

    private sealed record ApplyPlan(int FieldId, string App, List<(Issue Issue, string Replacement)> Edits);

    /// <summary>
    /// Called on the UI thread, which the awaits below return to: pasting goes through the
    /// clipboard, which only the UI thread may touch.
    /// </summary>
    public async Task ApplyAllAsync(IReadOnlyList<(int IssueId, string Replacement)> edits)
    {
        // A second click while a paste is under way would interleave selections and pastes.
        await _applyGate.WaitAsync();
        var app = _current.ProcessName;
        try
        {
            var plan = await OnWorker(() => Resolve(edits), new ApplyPlan(0, app, []));
            if (plan.App != "") app = plan.App;
            if (plan.Edits.Count == 0)
            {
                Fail(app, "the suggestions are no longer in the field");
                return;
            }
            foreach (var (issue, replacement) in plan.Edits)
            {
                var step = await OnWorker(() => Prepare(plan.FieldId, issue, replacement), ApplyStep.Failed);
                if (step == ApplyStep.Failed)
                {
                    Fail(app, $"\"{issue.Text}\" at {issue.Offset} changed or could not be selected");
                    return;
                }
                if (step == ApplyStep.Paste)
                {
                    var backup = ClipboardHelper.Backup();
                    try { await ClipboardHelper.PasteAsync(replacement); }
                    finally { ClipboardHelper.Restore(backup); }
                }
            }
        }
        catch (Exception ex)
        {
            Log.Warn($"Applying a suggestion in {app} failed", ex);
            Fail(app, ex.GetType().Name);
        }
        finally
        {
            _applyGate.Release();
            // The poll would notice the edit within a tick; stepping now moves the underlines at once.
            Post(Step);
        }
    }

    private ApplyPlan Resolve(IReadOnlyList<(int IssueId, string Replacement)> edits)
    {
        if (_field is not { } field) return new ApplyPlan(0, "", []);
        var found = new List<(Issue Issue, string Replacement)>();
        foreach (var (id, replacement) in edits)
        {
            // Gone since the overlay's snapshot (fixed or typed over); the others still apply.
            if (_issues.Find(o => o.Id == id) is { } hit) found.Add((hit.Issue, replacement));
            else Log.Info($"Suggestion {id} is no longer in {field.ProcessName}; skipped");
        }
        // Right to left, so each edit leaves the offsets of the ones still to come valid.
        found.Sort((x, y) => y.Issue.Offset.CompareTo(x.Issue.Offset));
        return new ApplyPlan(_fieldId, field.ProcessName, found);
    }

    private ApplyStep Prepare(int fieldId, Issue issue, string replacement)
    {
        if (_field is not { } field || _fieldId != fieldId) return ApplyStep.Failed;
        try
        {
            if (field.Text != null)
            {
                if (!Holds(field.Text.DocumentRange.GetText(MaxChars) ?? "", issue)) return ApplyStep.Failed;
                var range = field.Text.DocumentRange.Clone();
                range.MoveEndpointByRange(TextPatternRangeEndpoint.End, range, TextPatternRangeEndpoint.Start);
                if (issue.Offset > 0
                    && range.MoveEndpointByUnit(TextPatternRangeEndpoint.Start, TextUnit.Character, issue.Offset) != issue.Offset)
                    return ApplyStep.Failed;
                if (range.MoveEndpointByUnit(TextPatternRangeEndpoint.End, TextUnit.Character, issue.Length) != issue.Length)
                    return ApplyStep.Failed;
                // An app that counts characters differently (a line break as one) would shift the
                // range; pasting only over text that reads back as the issue's keeps edits in place.
                if (range.GetText(-1) != issue.Text) return ApplyStep.Failed;
                if (!field.Element.Current.HasKeyboardFocus) field.Element.SetFocus();
                range.Select();
                return ApplyStep.Paste;
            }
            if (field.Value != null)
            {
                // SetValue replaces the whole text, so it is built from an uncapped read.
                var value = field.Value.Current.Value ?? "";
                if (!Holds(value, issue)) return ApplyStep.Failed;
                field.Value.SetValue(value[..issue.Offset] + replacement + value[issue.End..]);
                return ApplyStep.Done;
            }
            return ApplyStep.Failed;
        }
        catch (Exception ex) when (IsUiaFailure(ex))
        {
            Log.Warn($"Selecting or setting text in {field.ProcessName} failed", ex);
            return ApplyStep.Failed;
        }
    }

    private static bool Holds(string text, Issue issue) =>
        issue.Offset >= 0 && issue.Length == issue.Text.Length && issue.End <= text.Length
        && text.AsSpan(issue.Offset, issue.Length).SequenceEqual(issue.Text);

    private void Fail(string app, string detail)
    {
        if (string.IsNullOrEmpty(app)) app = "the app";
        Log.Warn($"Could not apply a suggestion in {app}: {detail}");
        ApplyFailed?.Invoke($"Belsavel couldn't change the text in {app}. The text changed, or {app} doesn't allow it — open the editor instead.");
    }

    // -- Plumbing ----------------------------------------------------------------

    private Task<T> OnWorker<T>(Func<T> work, T fallback)
    {
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!Post(() =>
            {
                try { done.SetResult(work()); }
                catch (Exception ex) { done.SetException(ex); }
            }))
            done.SetResult(fallback);
        return done.Task;
    }

    private bool Post(Action work)
    {
        // After Dispose the queue refuses work (ObjectDisposedException is an InvalidOperationException).
        try { return _queue.TryAdd(work); }
        catch (InvalidOperationException) { return false; }
    }

    private static void Safe(Action work)
    {
        try { work(); }
        catch (Exception ex) { Log.Warn("Field watcher step failed", ex); }
    }

    private static string? ProcessName(int pid)
    {
        // The process may exit between the UIA read and this lookup.
        try
        {
            using var process = Process.GetProcessById(pid);
            return process.ProcessName;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or ExternalException)
        {
            return null;
        }
    }

    /// <summary>
    /// How UIA reports a closed window, a hung app or a provider's quirk; each means the field can
    /// no longer be trusted.
    /// </summary>
    private static bool IsUiaFailure(Exception ex) =>
        ex is ElementNotAvailableException or ElementNotEnabledException or ExternalException
            or InvalidOperationException or ArgumentException or NotSupportedException
            or UnauthorizedAccessException or TimeoutException;
}
