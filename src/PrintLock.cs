/*
 * Holds a single process-wide print-busy flag through the Instance singleton and notifies bindings
 * whenever the flag changes.
 */
using System.ComponentModel;

namespace BatchPrintCN;

/// <summary>Global print-in-progress flag.</summary>
public sealed class PrintLock : INotifyPropertyChanged
{
    public static readonly PrintLock Instance = new();
    private static readonly PropertyChangedEventArgs ArgBusy = new("Busy");
    private static readonly PropertyChangedEventArgs ArgIdle = new("Idle");
    private bool _busy;

    private PrintLock() { }

    public bool Busy => _busy;
    public bool Idle => !_busy;

    public event PropertyChangedEventHandler? PropertyChanged;

    public void Set(bool busy)
    {
        // Setting the same value again raises no events.
        if (_busy == busy) return;
        _busy = busy;
        var h = PropertyChanged;
        // Both names are raised so that bindings to either Busy or Idle refresh.
        if (h != null) { h(this, ArgBusy); h(this, ArgIdle); }
    }
}
