using System;
using System.Threading.Tasks;
using CaldaDex.Models.Tasks;
using CaldaDex.Services.Status;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CaldaDex.ViewModels;

/// <summary>
/// ViewModel for status mini window - shows single line with basic info
/// Can request expansion to the popup, and flashes its background for urgent notifications
/// </summary>
public partial class StatusMiniWindowViewModel : ObservableObject
{
    private readonly StatusTaskBase _task;
    private DispatcherTimer? _flashTimer;
    private int _flashCyclesRemaining;

    /// <summary>
    /// The status task this window represents
    /// </summary>
    public StatusTaskBase Task => _task;

    /// <summary>
    /// Display text for the mini window
    /// </summary>
    public string DisplayText => string.IsNullOrWhiteSpace(_task.Description)
        ? _task.Title
        : $"{_task.Title} - {_task.Description}";

    /// <summary>
    /// State color brush - stays constant
    /// </summary>
    public IBrush StateColorBrush => _task.State switch
    {
        StatusTaskState.Running => new SolidColorBrush(Color.Parse("#3B82F6"), 1.0),
        StatusTaskState.Completed => new SolidColorBrush(Color.Parse("#10B981"), 1.0),
        StatusTaskState.Failed => new SolidColorBrush(Color.Parse("#EF4444"), 1.0),
        StatusTaskState.Cancelled => new SolidColorBrush(Color.Parse("#6B7280"), 1.0),
        _ => new SolidColorBrush(Color.Parse("#6B7280"), 1.0)
    };

    /// <summary>
    /// Whether the background is currently in flashing state
    /// </summary>
    [ObservableProperty]
    private bool _isFlashing;

    /// <summary>
    /// Flash brush based on StatusType
    /// </summary>
    [ObservableProperty]
    private IBrush? _flashBrush;

    /// <summary>
    /// Event raised when the user requests to expand into a popup
    /// </summary>
    public event EventHandler? ExpandRequested;

    /// <summary>
    /// Constructor
    /// </summary>
    public StatusMiniWindowViewModel(StatusTaskBase task)
    {
        // A null task fails here, so every member can read _task without null checks.
        _task = task ?? throw new ArgumentNullException(nameof(task));

        // Listen for task changes to update display
        _task.PropertyChanged += (s, e) =>
        {
            // DisplayText is computed from Title and Description, so a change to either must raise
            // it by hand.
            if (e.PropertyName == nameof(_task.Description) || e.PropertyName == nameof(_task.Title))
            {
                OnPropertyChanged(nameof(DisplayText));
            }

            if (e.PropertyName == nameof(_task.State))
            {
                OnPropertyChanged(nameof(StateColorBrush));
            }

            // Only a change to true starts a flash. Resetting IsUrgent to false after the flash
            // raises this event again, but the condition ignores it.
            if (e.PropertyName == nameof(_task.IsUrgent) && _task.IsUrgent)
            {
                StartFlashing();
            }
        };
    }

    /// <summary>
    /// Start flashing the background for urgent notifications
    /// </summary>
    private void StartFlashing()
    {
        // Set the flash brush based on StatusType
        string resourceKey = _task.StatusType switch
        {
            StatusType.Error => "ErrorBackgroundBrush",
            StatusType.Warning => "WarningBackgroundBrush",
            StatusType.Success => "SuccessBackgroundBrush",
            _ => "InfoBackgroundBrush"
        };

        // The brush comes from the current theme variant. If there is no application, the key is
        // missing, or the resource is not a brush, the fixed blue below is used.
        if (Avalonia.Application.Current?.TryGetResource(resourceKey, Avalonia.Application.Current.ActualThemeVariant, out object? result) == true
            && result is IBrush brush)
        {
            FlashBrush = brush;
        }
        else
        {
            // Fallback color
            FlashBrush = new SolidColorBrush(Color.Parse("#3B82F6"), 1.0); // Blue
        }

        // Flash 3 times (6 toggles)
        _flashCyclesRemaining = 6; // 3 cycles * 2 (on/off)
        // The flash starts in the on phase, so the first tick turns it off.
        IsFlashing = true;

        // A new urgent signal during a flash stops the running timer and restarts the count from 6
        // rather than running two timers.
        _flashTimer?.Stop();
        _flashTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(400) // Flash interval
        };

        _flashTimer.Tick += OnFlashTimerTick;
        _flashTimer.Start();
    }

    private void OnFlashTimerTick(object? sender, EventArgs e)
    {
        // Ticks come every 400 ms. Ticks 1 to 5 toggle the phase (off, on, off, on, off) and tick
        // 6 ends it. That gives three on phases over about 2.4 s.
        _flashCyclesRemaining--;

        if (_flashCyclesRemaining <= 0)
        {
            // Stop flashing
            _flashTimer?.Stop();
            _flashTimer = null;
            // Clearing IsUrgent afterwards lets a later urgent update set it true again and flash
            // anew.
            IsFlashing = false;

            // Reset IsUrgent on task after flashing completes
            _task.IsUrgent = false;
        }
        else
        {
            // Toggle flash state
            IsFlashing = !IsFlashing;
        }
    }

    /// <summary>
    /// Request to expand into a full popup window
    /// </summary>
    public void RaiseExpandRequested()
    {
        // With no subscriber, nothing happens.
        ExpandRequested?.Invoke(this, EventArgs.Empty);
    }
}
