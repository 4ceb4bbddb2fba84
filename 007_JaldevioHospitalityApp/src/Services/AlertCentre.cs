using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Jaldevio.Hospitality.App.Services;

/// <summary>
/// One raised alert: a short title, the detail, and how serious it is.
/// </summary>
public sealed record AlertItem(string Title, string Message, AlertLevel Level);

/// <summary>
/// The single place the till raises an alert.
///
/// Several alerts may arrive at once. They are shown one at a time; the rest
/// wait their turn.
/// </summary>
public sealed partial class AlertCentre : ObservableObject
{
    /// <summary>The alert being shown, or <c>null</c> when none is.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasAlert))]
    [NotifyPropertyChangedFor(nameof(IsUrgent))]
    [NotifyPropertyChangedFor(nameof(IsWarning))]
    [NotifyPropertyChangedFor(nameof(MoreText))]
    [NotifyPropertyChangedFor(nameof(HasMore))]
    private AlertItem? _current;

    /// <summary>Alerts waiting their turn, shown one at a time.</summary>
    private readonly Queue<AlertItem> _waiting = new();

    /// <summary>
    /// These three drive the alert window; they follow Current, so the generated setter raises them
    /// whenever the shown alert changes.
    /// </summary>
    public bool HasAlert => Current is not null;
    public bool IsUrgent => Current?.Level == AlertLevel.Urgent;
    public bool IsWarning => Current?.Level == AlertLevel.Warning;

    /// <summary>
    /// The queue is not observable, so HasMore and MoreText are raised by hand wherever it grows or
    /// shrinks.
    /// </summary>
    public bool HasMore => _waiting.Count > 0;

    public string MoreText => _waiting.Count switch
    {
        0 => "",
        1 => "1 more waiting",
        _ => $"{_waiting.Count} more waiting"
    };

    /// <summary>Raises an alert from any thread.</summary>
    public void Raise(string title, string message,
        AlertLevel level = AlertLevel.Warning)
    {
        var item = new AlertItem(title, message, level);

        // With no application (during shutdown or in tests) there is no window to show it in, and
        // the alert is dropped.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null) return;

        void Arrive()
        {
            // Current and the queue are touched only on the UI thread, so this check and the
            // enqueue cannot race another Raise.
            if (Current is null)
            {
                Show(item);
                return;
            }

            // One at a time; the rest wait here.
            _waiting.Enqueue(item);
            OnPropertyChanged(nameof(MoreText));
            OnPropertyChanged(nameof(HasMore));
        }

        // Already on the UI thread it runs at once, so a caller sees Current set when Raise
        // returns; otherwise it is posted.
        if (dispatcher.CheckAccess()) Arrive();
        else dispatcher.InvokeAsync(() => Arrive());
    }

    private void Show(AlertItem item)
    {
        Current = item;
        Beep(item.Level);
    }

    [RelayCommand]
    private void Dismiss()
    {
        // Dismissing with two waiting shows the first of them and leaves "1 more waiting"; with
        // none waiting the window closes.
        if (_waiting.Count > 0) Show(_waiting.Dequeue());
        else Current = null;
        OnPropertyChanged(nameof(MoreText));
        OnPropertyChanged(nameof(HasMore));
    }

    private static void Beep(AlertLevel level)
    {
        // Fire and forget off the UI thread, so an urgent alert's three sounds, 700 ms apart,
        // never hold up the window.
        _ = Task.Run(async () =>
        {
            try
            {
                // Higher severity, more repeats.
                var times = level == AlertLevel.Urgent ? 3 : 1;
                for (var i = 0; i < times; i++)
                {
                    (level switch
                    {
                        AlertLevel.Info => System.Media.SystemSounds.Asterisk,
                        AlertLevel.Urgent => System.Media.SystemSounds.Hand,
                        _ => System.Media.SystemSounds.Exclamation
                    }).Play();

                    // No pause after the last sound: three repeats take about 1.4 s of waiting in
                    // all.
                    if (i < times - 1) await Task.Delay(700);
                }
            }
            catch
            {
                // The till might have no sound card: the window is enough.
            }
        });
    }
}
