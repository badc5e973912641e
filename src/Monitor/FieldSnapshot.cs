using System.Drawing;
using Belsavel.Core;

namespace Belsavel.Monitor;

/// <summary>
/// What the watcher knows about the focused field at one moment; each change is a new snapshot,
/// so the UI thread can read one without locking. FieldId changes whenever another field is
/// tracked, so the overlay can tell a new field from the same field moved.
/// </summary>
public sealed record FieldSnapshot(
    bool IsActive,
    bool Checking,
    string ProcessName,
    Rectangle FieldRect,
    IReadOnlyList<OverlayIssue> Issues,
    int FieldId = 0)
{
    /// <summary>No tracked field: focus elsewhere, app excluded, paused or disabled.</summary>
    public static readonly FieldSnapshot Inactive = new(false, false, "", Rectangle.Empty, []);
}

/// <summary>
/// An issue in the watched field with where it is drawn on screen (physical pixels), one
/// rectangle per line it covers; empty where it could not be located.
/// </summary>
public sealed record OverlayIssue(int Id, Issue Issue, Rectangle[] Rects);
