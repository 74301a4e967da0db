using System;
using System.Threading.Tasks;
using CaldaDex.Models.Tasks;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CaldaDex.ViewModels;

/// <summary>
/// ViewModel for status popup window - shows multi-line with progress, state, abort, pause buttons
/// </summary>
public partial class StatusPopupViewModel : ObservableObject
{
    private readonly StatusTaskBase _task;

    /// <summary>
    /// The status task this window represents
    /// </summary>
    public StatusTaskBase Task => _task;

    /// <summary>
    /// True, if expanded
    /// </summary>
    [ObservableProperty]
    private bool _isExpanded = true;

    /// <summary>
    /// Event raised when the window should close
    /// </summary>
    public event EventHandler? CloseRequested;

    /// <summary>
    /// Event raised when the window should be collapsed/expanded
    /// </summary>
    public event EventHandler<bool>? ExpandedChanged;

    /// <summary>
    /// Event raised when the window should be minimized back to the mini window
    /// </summary>
    public event Action? MinimizeRequested;

    /// <summary>
    /// Constructor
    /// </summary>
    public StatusPopupViewModel(StatusTaskBase task)
    {
        // A null task fails here, so every member can read Task without null checks.
        _task = task ?? throw new ArgumentNullException(nameof(task));

        // Listen for task state changes
        _task.PropertyChanged += (s, e) =>
        {
            // These properties are computed from the task and raise nothing themselves. Any new
            // property that depends on State must be added to this list.
            if (e.PropertyName == nameof(_task.State))
            {
                OnPropertyChanged(nameof(ShowProgress));
                OnPropertyChanged(nameof(CanClose));
                OnPropertyChanged(nameof(StateIcon));
                OnPropertyChanged(nameof(StateColorBrushKey));
                OnPropertyChanged(nameof(CanAbort));
                OnPropertyChanged(nameof(CanPause));
                OnPropertyChanged(nameof(CanResume));
            }
            else if (e.PropertyName == nameof(_task.IsPaused))
            {
                // CanAbort is raised here too, even though it reads only SupportsAbort and State.
                OnPropertyChanged(nameof(CanAbort));
                OnPropertyChanged(nameof(CanPause));
                OnPropertyChanged(nameof(CanResume));
                OnPropertyChanged(nameof(PauseResumeText));
                OnPropertyChanged(nameof(PauseResumeIcon));
            }
            else if (e.PropertyName == nameof(_task.SupportsAbort))
            {
                // The close button is the inverse of SupportsAbort. A task shows either abort or
                // close, never both.
                OnPropertyChanged(nameof(CanAbort));
                OnPropertyChanged(nameof(ShowCloseButton));
            }
            else if (e.PropertyName == nameof(_task.SupportsPause))
            {
                // CanResume is included because it also depends on SupportsPause.
                OnPropertyChanged(nameof(CanPause));
                OnPropertyChanged(nameof(CanResume));
            }
        };
    }

    #region Display Properties

    /// <summary>
    /// True if progress should be shown
    /// </summary>
    public bool ShowProgress => Task.State == StatusTaskState.Running && !Task.IsMainTask;

    /// <summary>
    /// True if the task can be closed
    /// </summary>
    public bool CanClose => Task.CanClose;

    /// <summary>
    /// True if the task show close button
    /// </summary>
    public bool ShowCloseButton => !Task.SupportsAbort;

    /// <summary>
    /// Icon character for current state
    /// </summary>
    public string StateIcon => Task.Icon;

    /// <summary>
    /// Resource key for state color brush
    /// </summary>
    public string StateColorBrushKey => Task.State switch
    {
        StatusTaskState.Running => "InfoBrush",
        StatusTaskState.Completed => "SuccessBrush",
        StatusTaskState.Failed => "ErrorBrush",
        StatusTaskState.Cancelled => "TertiaryTextBrush",
        _ => "TertiaryTextBrush"
    };

    /// <summary>
    /// Brush color directly for the current state
    /// </summary>
    public IBrush StateColorBrush => Task.State switch
    {
        StatusTaskState.Running => Brushes.Blue,
        StatusTaskState.Completed => Brushes.Green,
        StatusTaskState.Failed => Brushes.Red,
        StatusTaskState.Cancelled => Brushes.Gray,
        _ => Brushes.Gray
    };

    /// <summary>
    /// Elapsed time display
    /// </summary>
    public string ElapsedTimeDisplay
    {
        get
        {
            TimeSpan elapsed = Task.ElapsedTime;
            // The format is chosen by total length. For example, 3725 s shows as "1h 2m 5s", 90 s
            // as "1m 30s", and 45 s as "45s".
            if (elapsed.TotalHours >= 1)
                return $"{elapsed.Hours}h {elapsed.Minutes}m {elapsed.Seconds}s";
            else if (elapsed.TotalMinutes >= 1)
                return $"{elapsed.Minutes}m {elapsed.Seconds}s";
            else
                return $"{elapsed.Seconds}s";
        }
    }

    /// <summary>
    /// True if abort button should be enabled
    /// </summary>
    public bool CanAbort => Task.SupportsAbort &&
        (Task.State == StatusTaskState.Running || Task.State == StatusTaskState.Paused);

    /// <summary>
    /// True if pause button should be enabled
    /// </summary>
    public bool CanPause => Task.SupportsPause &&
        Task.State == StatusTaskState.Running && !Task.IsPaused;

    /// <summary>
    /// True if resume button should be enabled
    /// </summary>
    public bool CanResume => Task.SupportsPause && Task.State == StatusTaskState.Paused;

    /// <summary>
    /// Pause/Resume button text
    /// </summary>
    public string PauseResumeText => Task.IsPaused ? "Resume" : "Pause";

    /// <summary>
    /// Pause/Resume button icon
    /// </summary>
    public string PauseResumeIcon => Task.IsPaused ? "\uf04b" : "\uf04c"; // Play : Pause

    #endregion

    #region Commands

    /// <summary>
    /// Command to abort the task
    /// </summary>
    [RelayCommand]
    private void Abort()
    {
        // This is re-checked because the command can be executed even when the button is disabled.
        // It aborts only when abort is supported and the task is running or paused.
        if (CanAbort)
        {
            Task.RequestAbort();
        }
    }

    /// <summary>
    /// Command to pause/resume the task
    /// </summary>
    [RelayCommand]
    private void PauseResume()
    {
        // The direction follows IsPaused, not State. SupportsPause is not checked here.
        if (Task.IsPaused)
        {
            Task.RequestResume();
        }
        else
        {
            Task.RequestPause();
        }

        // These are raised here as well as from the IsPaused handler, so the buttons refresh right
        // after the request. A duplicate notification only makes bindings re-read.
        OnPropertyChanged(nameof(CanPause));
        OnPropertyChanged(nameof(CanResume));
        OnPropertyChanged(nameof(PauseResumeText));
        OnPropertyChanged(nameof(PauseResumeIcon));
    }

    /// <summary>
    /// Command to close the window (only when task is complete)
    /// </summary>
    [RelayCommand]
    private void Close()
    {
        // CloseRequested is raised only when the task allows closing. Otherwise the command does
        // nothing.
        if (CanClose)
        {
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Command to toggle between compact and expanded
    /// </summary>
    [RelayCommand]
    private void ToggleExpanded()
    {
        // The flag flips first, so the event carries the new expanded value.
        IsExpanded = !IsExpanded;
        ExpandedChanged?.Invoke(this, IsExpanded);
    }

    /// <summary>
    /// Command to minimize the window back to the mini window
    /// </summary>
    [RelayCommand]
    private void Minimize()
    {
        // This is an Action, so handlers get no sender.
        MinimizeRequested?.Invoke();
    }

    #endregion
}
