using System.Windows.Interop;
using System.Windows.Threading;
using Belsavel.Core;
using Belsavel.Native;
using Belsavel.UI;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;
using Screen = System.Windows.Forms.Screen;
using UIElement = System.Windows.UIElement;
using WpfSize = System.Windows.Size;

namespace Belsavel.Monitor;

/// <summary>
/// Shows the watcher's snapshots on screen: underlines over the field, the badge in its corner and
/// the suggestion card, and turns the card's buttons into watcher and engine calls. Everything
/// here runs on the UI thread.
/// </summary>
public sealed class OverlayController : IDisposable
{
    private const int PollMs = 120;
    private const int HoverDelayMs = 300;
    private const int LeaveGraceMs = 700;
    private const double BadgeInsetDip = 4;
    private const double CardGapDip = 4;

    private const uint SWP_NOSIZE = 0x0001;
    private const uint SWP_NOMOVE = 0x0002;
    private const uint SWP_NOACTIVATE = 0x0010;

    private readonly FieldWatcher _watcher;
    private readonly CheckService _checker;
    private readonly AppSettings _settings;
    private readonly Dispatcher _dispatcher;
    private readonly UnderlineOverlay _overlay;
    private readonly BadgeWindow _badge;
    private readonly SuggestionCard _card;
    private readonly IntPtr _badgeHandle;
    private readonly IntPtr _cardHandle;
    private readonly DispatcherTimer _timer;

    private FieldSnapshot _snapshot = FieldSnapshot.Inactive;
    private bool _disposed;
    private bool _badgeShown;
    private bool _badgeClosed;
    private bool _cardOpen;
    private bool _cardClosed;
    private Rectangle _cardAnchor;
    private bool _cardAlignRight;
    private int? _hoverId;
    private long _hoverSince;
    // Set once the pointer's current rest has opened (or closed) a card, so it takes a new rest to
    // open one again; otherwise closing a card over its own word would reopen it at once.
    private bool _hoverUsed;
    private long? _leftSince;

    public OverlayController(FieldWatcher watcher, CheckService checker, AppSettings settings, Dispatcher dispatcher)
    {
        _watcher = watcher;
        _checker = checker;
        _settings = settings;
        _dispatcher = dispatcher;
        _overlay = new UnderlineOverlay();
        _badge = new BadgeWindow();
        _card = new SuggestionCard();
        // Handles exist before the first Show, so both windows are placed before they ever appear.
        _badgeHandle = new WindowInteropHelper(_badge).EnsureHandle();
        _cardHandle = new WindowInteropHelper(_card).EnsureHandle();
        _timer = new DispatcherTimer(DispatcherPriority.Background, dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(PollMs),
        };
        _timer.Tick += OnTick;

        _badge.Clicked += OnBadgeClicked;
        _card.ApplyRequested += OnApply;
        _card.IgnoreRequested += OnIgnore;
        _card.SecondaryRequested += OnSecondary;
        _card.AcceptAllRequested += OnAcceptAll;
        _card.DisableAppRequested += OnDisableApp;
        _card.OpenEditorRequested += () =>
        {
            HideCard();
            OpenEditorRequested?.Invoke();
        };
        _card.CloseRequested += HideCard;
        // The card sizes to its content, so a new list or wrapped message moves its edge.
        _card.SizeChanged += (_, _) => { if (_cardOpen) PlaceCard(); };
        // Crossing into a monitor with another DPI makes WPF resize the window to the size the
        // system suggests; placing again afterwards restores the intended corner.
        _card.DpiChanged += (_, _) => _dispatcher.BeginInvoke(() => { if (_cardOpen) PlaceCard(); });
        _badge.DpiChanged += (_, _) => _dispatcher.BeginInvoke(UpdateBadge);
        // Application shutdown closes every window before AppHost disposes us; a closed window
        // cannot be shown or closed again, so the controller retires with it.
        _badge.Closed += (_, _) => { _badgeClosed = true; Dispose(); };
        _card.Closed += (_, _) => { _cardClosed = true; Dispose(); };
        _watcher.SnapshotChanged += OnSnapshotChanged;
    }

    /// <summary>The card's "Open editor" was clicked.</summary>
    public event Action? OpenEditorRequested;

    /// <summary>The card changed and saved the settings (an app was excluded).</summary>
    public event Action? SettingsChanged;

    /// <summary>Shows the last snapshot again, e.g. after ShowUnderlines or ShowBadge changed.</summary>
    public void Refresh()
    {
        if (!_disposed) Present(_snapshot);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _watcher.SnapshotChanged -= OnSnapshotChanged;
        _timer.Stop();
        _cardOpen = false;
        _badgeShown = false;
        if (!_badgeClosed) _badge.Close();
        if (!_cardClosed) _card.Close();
        _overlay.Dispose();
    }

    // -- Snapshots -----------------------------------------------------------

    private void OnSnapshotChanged(FieldSnapshot snapshot) =>
        _dispatcher.BeginInvoke(() => { if (!_disposed) Present(snapshot); });

    private void Present(FieldSnapshot snapshot)
    {
        var previous = _snapshot;
        var sameField = snapshot.IsActive && previous.IsActive && snapshot.FieldId == previous.FieldId;
        _snapshot = snapshot;

        if (!sameField)
        {
            // Ids only mean something within one field.
            _hoverId = null;
            HideCard();
        }
        else if (_cardOpen && _card.ListMode)
        {
            // Rebuilt only when it changed, so the button under a click is not swapped out mid-click.
            if (!SameIssues(previous, snapshot) || previous.Checking != snapshot.Checking)
                _card.ShowList(snapshot, ListFooter(snapshot));
            _cardAnchor = BadgeRect(snapshot);
            PlaceCard();
        }
        else if (_cardOpen)
        {
            if (Find(_card.IssueId) is not { } shown) HideCard();
            // The card follows its word as the text around it moves.
            else if (shown.Rects.Length > 0 && shown.Rects[0] != _cardAnchor)
            {
                _cardAnchor = shown.Rects[0];
                PlaceCard();
            }
        }

        UpdateBadge();
        Render();
        UpdateTimer();
    }

    private void Render()
    {
        if (_settings.ShowUnderlines) _overlay.Render(_snapshot, _cardOpen && !_card.ListMode ? _card.IssueId : null);
        else _overlay.Hide();
        // The overlay re-asserts topmost when it repaints; the badge and card must stay above it.
        if (_badgeShown) Raise(_badgeHandle);
        if (_cardOpen) Raise(_cardHandle);
    }

    private void UpdateBadge()
    {
        if (_disposed) return;
        if (!_settings.ShowBadge || !_snapshot.IsActive || _snapshot.FieldRect.IsEmpty)
        {
            if (_badgeShown) _badge.Hide();
            _badgeShown = false;
            return;
        }

        _badge.Update(_snapshot);
        var rect = BadgeRect(_snapshot);
        // Placed before Show too, so a reshown badge never flashes where it last was.
        Move(_badgeHandle, rect.Location);
        if (!_badgeShown)
        {
            _badge.Show();
            _badgeShown = true;
            Move(_badgeHandle, rect.Location);
        }
    }

    /// <summary>Where the badge sits: just inside the field's bottom-right corner, in pixels.</summary>
    private Rectangle BadgeRect(FieldSnapshot snapshot)
    {
        var field = snapshot.FieldRect;
        var scale = NativeMethods.ScaleAt(new Point(field.Right - 1, field.Bottom - 1));
        var size = (int)Math.Round(_badge.Width * scale);
        var inset = (int)Math.Round(BadgeInsetDip * scale);
        // A field narrower than the badge keeps the badge's left edge on the field.
        var x = Math.Max(field.Left, field.Right - inset - size);
        return new Rectangle(x, field.Bottom - inset - size, size, size);
    }

    // -- Card ------------------------------------------------------------------

    private void OpenIssue(OverlayIssue issue)
    {
        _card.ShowIssue(issue, $"{issue.Issue.KindLabel} · {_checker.EngineStatus}", _snapshot.ProcessName);
        OpenCard(issue.Rects[0], alignRight: false);
    }

    private void OnBadgeClicked()
    {
        if (_disposed) return;
        // A second click on the badge closes the list it opened.
        if (_cardOpen && _card.ListMode)
        {
            HideCard();
            return;
        }
        if (!_snapshot.IsActive) return;
        _card.ShowList(_snapshot, ListFooter(_snapshot));
        OpenCard(BadgeRect(_snapshot), alignRight: true);
    }

    private void OpenCard(Rectangle anchor, bool alignRight)
    {
        _cardAnchor = anchor;
        _cardAlignRight = alignRight;
        _leftSince = null;
        // Placed before Show as well: a reshown layered window would otherwise flash its old
        // picture at its old place.
        PlaceCard();
        if (!_cardOpen)
        {
            _cardOpen = true;
            _card.Show();
            _card.UpdateLayout();
            PlaceCard();
        }
        Render();
        UpdateTimer();
    }

    private void HideCard()
    {
        if (!_cardOpen) return;
        _cardOpen = false;
        _leftSince = null;
        _hoverUsed = true;
        _card.Hide();
        Render();
        UpdateTimer();
    }

    /// <summary>
    /// Puts the card below its anchor (above when the monitor has no room below), kept on the
    /// anchor's monitor. Sizes are measured in DIPs and scaled to that monitor's pixels.
    /// </summary>
    private void PlaceCard()
    {
        if (_disposed || _card.Content is not UIElement root) return;
        // The content is measured directly: before the first Show the window is collapsed and
        // reports no size.
        root.Measure(new WpfSize(double.PositiveInfinity, double.PositiveInfinity));
        var anchor = _cardAnchor;
        var scale = NativeMethods.ScaleAt(anchor.Location);
        var work = Screen.FromPoint(anchor.Location).WorkingArea;
        var width = (int)Math.Ceiling(root.DesiredSize.Width * scale);
        var height = (int)Math.Ceiling(root.DesiredSize.Height * scale);
        var gap = (int)Math.Round(CardGapDip * scale);

        var x = _cardAlignRight ? anchor.Right - width : anchor.Left;
        var y = anchor.Bottom + gap + height <= work.Bottom ? anchor.Bottom + gap : anchor.Top - gap - height;
        x = Math.Clamp(x, work.Left, Math.Max(work.Left, work.Right - width));
        y = Math.Clamp(y, work.Top, Math.Max(work.Top, work.Bottom - height));
        Move(_cardHandle, new Point(x, y));
    }

    private string ListFooter(FieldSnapshot snapshot) =>
        snapshot.Checking ? $"{_checker.EngineStatus} · checking…" : _checker.EngineStatus;

    // -- Pointer ---------------------------------------------------------------

    private void UpdateTimer()
    {
        // Hovering needs underlines to rest on; an open card needs the poll to notice it was left.
        var run = !_disposed && _snapshot.IsActive && (_settings.ShowUnderlines || _cardOpen);
        if (run == _timer.IsEnabled) return;
        _timer.IsEnabled = run;
        if (!run) _hoverId = null;
    }

    private void OnTick(object? sender, EventArgs e)
    {
        if (_disposed || !NativeMethods.GetCursorPos(out var cursor)) return;
        var point = new Point(cursor.X, cursor.Y);
        var now = Environment.TickCount64;
        var overCard = _cardOpen && IsOver(_cardHandle, point);
        var overBadge = _badgeShown && IsOver(_badgeHandle, point);

        // The card and badge cover what is under them, so a word there is not being pointed at.
        var hit = overCard || overBadge || !_settings.ShowUnderlines
            ? null
            : _snapshot.Issues.FirstOrDefault(i => i.Rects.Any(r => r.Contains(point)));
        if (hit?.Id != _hoverId)
        {
            _hoverId = hit?.Id;
            _hoverSince = now;
            _hoverUsed = false;
        }
        else if (hit is not null && !_hoverUsed && now - _hoverSince >= HoverDelayMs)
        {
            _hoverUsed = true;
            if (!_cardOpen || _card.ListMode || _card.IssueId != hit.Id) OpenIssue(hit);
        }

        if (!_cardOpen) return;
        var inside = overCard || (_card.ListMode
            ? overBadge
            : Find(_card.IssueId)?.Rects.Any(r => r.Contains(point)) == true);
        // The grace period lets the pointer cross the gap between a word and its card.
        if (inside) _leftSince = null;
        else if (_leftSince is null) _leftSince = now;
        else if (now - _leftSince >= LeaveGraceMs) HideCard();
    }

    // -- Card actions ----------------------------------------------------------

    private async void OnApply(int issueId, string replacement)
    {
        HideCard();
        await _watcher.ApplyAsync(issueId, replacement);
    }

    private async void OnAcceptAll()
    {
        var snapshot = _snapshot;
        // Pick returns the snapshot's own Issue objects, so matching by reference finds their ids
        // even if two issues were equal by value.
        var edits = AcceptAllPlan.Pick(snapshot.Issues.Select(i => i.Issue))
            .Select(picked => snapshot.Issues.First(i => ReferenceEquals(i.Issue, picked)))
            .Select(i => (IssueId: i.Id, Replacement: i.Issue.Replacements[0]))
            .ToList();
        HideCard();
        if (edits.Count == 0) return;
        await _watcher.ApplyAllAsync(edits);
    }

    private void OnIgnore(int issueId)
    {
        if (Find(issueId) is not { } target)
        {
            HideCard();
            return;
        }
        _checker.Ignore(target.Issue);
        Forget(issueId);
    }

    private void OnSecondary(int issueId)
    {
        if (Find(issueId) is not { Issue: var issue })
        {
            HideCard();
            return;
        }
        if (issue.Kind == IssueKind.Spelling) _checker.AddToDictionary(issue.Text);
        else _checker.DisableRule(issue.RuleId);
        Forget(issueId);
    }

    /// <summary>
    /// After an engine change the watcher rechecks; meanwhile the issue is dropped here, so its
    /// underline and list entry go at once rather than when the new result arrives.
    /// </summary>
    private void Forget(int issueId)
    {
        _watcher.Reset();
        Present(_snapshot with { Issues = _snapshot.Issues.Where(i => i.Id != issueId).ToList() });
    }

    private void OnDisableApp()
    {
        var name = _snapshot.ProcessName;
        HideCard();
        if (string.IsNullOrEmpty(name)) return;
        if (!_settings.ExcludedApps.Contains(name, StringComparer.OrdinalIgnoreCase))
        {
            // A new list, so the watcher's thread never sees the one it is reading change.
            _settings.ExcludedApps = new List<string>(_settings.ExcludedApps) { name };
            SettingsStore.Save(_settings);
            Log.Info($"Checking turned off in {name}");
            SettingsChanged?.Invoke();
        }
        // The watcher drops the excluded app on its recheck, which hides the badge and underlines.
        _watcher.Reset();
    }

    // -- Helpers ---------------------------------------------------------------

    private OverlayIssue? Find(int? issueId) =>
        issueId is null ? null : _snapshot.Issues.FirstOrDefault(i => i.Id == issueId);

    /// <summary>Whether the list would look the same; offsets and rectangles are not shown in it.</summary>
    private static bool SameIssues(FieldSnapshot a, FieldSnapshot b) =>
        a.Issues.Count == b.Issues.Count
        && a.Issues.Zip(b.Issues).All(p => p.First.Id == p.Second.Id
            && p.First.Issue.Kind == p.Second.Issue.Kind
            && p.First.Issue.Message == p.Second.Issue.Message
            && p.First.Issue.Replacements.SequenceEqual(p.Second.Issue.Replacements));

    private static void Move(IntPtr handle, Point location) =>
        NativeMethods.SetWindowPos(handle, NativeMethods.HWND_TOPMOST, location.X, location.Y, 0, 0,
            SWP_NOSIZE | SWP_NOACTIVATE);

    private static void Raise(IntPtr handle) =>
        NativeMethods.SetWindowPos(handle, NativeMethods.HWND_TOPMOST, 0, 0, 0, 0,
            SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE);

    private static bool IsOver(IntPtr handle, Point point) =>
        NativeMethods.GetWindowRect(handle, out var r)
        && point.X >= r.Left && point.X < r.Right && point.Y >= r.Top && point.Y < r.Bottom;
}
