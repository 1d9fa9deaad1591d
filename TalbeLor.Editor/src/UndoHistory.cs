using TalbeLor.Core.Models;
using TalbeLor.Core.Services;
using TalbeLor.Storage;

namespace TalbeLor.Editor;

/// <summary>
/// Snapshot-based undo/redo over the serialized project. Editor actions push a
/// snapshot before mutating; this restores whole projects.
/// </summary>
public sealed class UndoHistory
{
    // 60, not 20: undo/redo is the whole-album SAFETY NET, and every
    // whole-album action boundary is one step.
    public const int MaxDepth = 60;

    private readonly ProjectSerializer _serializer = new();
    private readonly List<string> _undo = new();
    private readonly List<string> _redo = new();

    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;

    public void Push(AlbumProject project)
    {
        _undo.Add(_serializer.Serialize(project));
        // When the stack is full, the oldest snapshot is dropped first, so at most MaxDepth steps
        // can be undone.
        if (_undo.Count > MaxDepth) _undo.RemoveAt(0);
        // Any new edit makes the redo branch invalid.
        _redo.Clear();
    }

    /// <summary>The serialized project WITHOUT an undo entry — the "before"
    /// that <see cref="PushIfChanged"/> later compares against.</summary>
    public string Snapshot(AlbumProject project) => _serializer.Serialize(project);

    /// <summary>THE EDIT BOUNDARY. Push <paramref name="before"/> onto the undo
    /// stack IF the current project serializes differently, and do nothing at
    /// all if not — so an action that changed nothing leaves no undo step that
    /// undoes nothing. Returns whether a step was recorded.</summary>
    public bool PushIfChanged(string before, AlbumProject current)
    {
        // The comparison is on the serialized text, so only a change that reaches the serializer
        // counts as a change.
        if (before == _serializer.Serialize(current)) return false;
        _undo.Add(before);
        if (_undo.Count > MaxDepth) _undo.RemoveAt(0);
        _redo.Clear();
        return true;
    }

    public AlbumProject? Undo(AlbumProject current) => Step(_undo, _redo, current);
    public AlbumProject? Redo(AlbumProject current) => Step(_redo, _undo, current);

    /// <summary>Drop BOTH stacks without touching the document — for a new
    /// album, whose history must not hold snapshots of a different one.</summary>
    public void Clear()
    {
        _undo.Clear();
        _redo.Clear();
    }

    private AlbumProject? Step(List<string> from, List<string> to, AlbumProject current)
    {
        // A null return means nothing happened, and the caller keeps its current project.
        if (from.Count == 0) return null;
        var serialized = from[^1];
        AlbumProject restored;
        try
        {
            // Deserialize before touching either stack: if a snapshot fails to read, both stacks
            // stay as they were.
            restored = _serializer.Deserialize(serialized);
        }
        catch
        {
            return null;
        }
        from.RemoveAt(from.Count - 1);
        // The live project goes onto the opposite stack, so undo and redo are exact inverses; that
        // stack has no depth limit here.
        to.Add(_serializer.Serialize(current));
        // The restored snapshot predates whatever the live photos have since
        // measured; carry those readings over so a step doesn't discard them.
        PhotoFileStamp.CarryOverEditedReadings(current.Photos, restored.Photos);
        return restored;
    }
}
