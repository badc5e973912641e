using Belsavel.Core;

namespace Belsavel.Monitor;

// API SKELETON ONLY (to be replaced by the full implementation).
public sealed class FieldWatcher : IDisposable
{
    public FieldWatcher(CheckService checker, AppSettings settings) { }
    /// <summary>Raised on the watcher's worker thread with each new snapshot.</summary>
    public event Action<FieldSnapshot>? SnapshotChanged;
    /// <summary>A sentence for the tray balloon when a suggestion could not be applied.</summary>
    public event Action<string>? ApplyFailed;
    public FieldSnapshot Current { get; private set; } = FieldSnapshot.Inactive;
    public bool Paused { get; set; }
    public void Start() { }
    public void Reset() { }
    public Task<(bool tracked, string? text)> GetFocusedStateAsync() => Task.FromResult((false, (string?)null));
    public Task ApplyAsync(int issueId, string replacement) => Task.CompletedTask;
    public Task ApplyAllAsync(IReadOnlyList<(int IssueId, string Replacement)> edits) => Task.CompletedTask;
    public void Dispose() { SnapshotChanged?.Invoke(Current); ApplyFailed?.Invoke(""); }
}
