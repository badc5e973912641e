using System.Windows.Threading;
using Belsavel.Core;

namespace Belsavel.Monitor;

// API SKELETON ONLY (to be replaced by the full implementation).
public sealed class OverlayController : IDisposable
{
    public OverlayController(FieldWatcher watcher, CheckService checker, AppSettings settings, Dispatcher dispatcher) { }
    public event Action? OpenEditorRequested;
    public event Action? SettingsChanged;
    public void Refresh() { }
    public void Dispose() { OpenEditorRequested?.Invoke(); SettingsChanged?.Invoke(); }
}
