/*
 * Holds two per-frame flags for a frame timeline marker. It raises PropertyChanged only when a
 * value actually changes, so bound views update without redundant notifications.
 */
using System.ComponentModel;

namespace ClipBowl.UI;

public sealed class GifFrameTick : INotifyPropertyChanged
{
    private bool _hasMarks;
    private bool _isCurrent;
    public event PropertyChangedEventHandler? PropertyChanged;
    private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    public bool HasMarks
    {
        get => _hasMarks;
        // Equal assignments return early, so nothing is raised for them.
        set { if (_hasMarks == value) return; _hasMarks = value; Raise(nameof(HasMarks)); }
    }
    public bool IsCurrent
    {
        get => _isCurrent;
        set { if (_isCurrent == value) return; _isCurrent = value; Raise(nameof(IsCurrent)); }
    }
}
