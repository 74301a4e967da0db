/*
 * Asks the user to confirm permanently destroying one instance, showing its name, GPU,
 * specifications, location and hourly price. The view model only collects the confirmation:
 * DestroyAsync logs it and closes the dialog with a result of true, and Cancel closes it with
 * false. It does not destroy anything itself. The result is passed to the window's Close, which is
 * how a ShowDialog caller receives it. The checkbox is also editable over MCP.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using CaldaDex.Services.Mcp.Attributes;
using CaldaDex.Views.Dialogs;
using CaldaDex.ViewModels;
using ModelContextProtocol.Server;
using CaldaDex.Services.Mcp;
using System.Linq;
using Avalonia.Controls.ApplicationLifetimes;

namespace CaldaDex.ViewModels.Dialogs;

/// <summary>
/// ViewModel for the confirmation dialog before permanently destroying an instance.
/// </summary>
[McpServerToolType]
public partial class ConfirmInstanceDestroyDialogViewModel : ViewModelBase, IMcpControllable
{
    private readonly ILogger<ConfirmInstanceDestroyDialogViewModel>? _logger;
    /// <summary>
    /// Source of every display property. It is required, and the constructor throws
    /// ArgumentNullException when it is null. The logger is optional, so each log call uses ?.
    /// </summary>
    private readonly InstanceViewModel _instance;

    [ObservableProperty]
    [McpState("is_confirmed", "Whether the destruction checkbox is checked")]
    [McpEditable("is_confirmed", "Check to confirm destruction")]
    private bool _isConfirmed = false;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    [ObservableProperty]
    private bool _isDestroying = false;

    #region IMcpControllable Implementation

    public string McpAreaId => "dialog.confirm_destroy";
    public string McpDescription => "Confirm permanent destruction of an instance";
    public string McpParentAreaId => "servers"; // Child of servers area

    #endregion

    public ConfirmInstanceDestroyDialogViewModel(
        InstanceViewModel instance,
        ILogger<ConfirmInstanceDestroyDialogViewModel>? logger = null)
    {
        _instance = instance ?? throw new ArgumentNullException(nameof(instance));
        _logger = logger;
    }

    // Instance properties for display
    public string InstanceName => _instance.Name;
    public string GpuModel => _instance.GpuModel;
    public string Specifications => _instance.Specifications;
    public string Location => _instance.LocationDisplay;
    /// <summary>
    /// The price is formatted to two decimals, so 1.5 shows as "$1.50/hour".
    /// </summary>
    public string HourlyPriceDisplay => $"${_instance.HourlyPrice:F2}/hour";

    /// <summary>
    /// True only when the checkbox is ticked and no confirmation is in progress.
    /// </summary>
    public bool CanDestroy => IsConfirmed && !IsDestroying;

    public bool? DialogResult { get; private set; }

    partial void OnIsConfirmedChanged(bool value)
    {
        OnPropertyChanged(nameof(CanDestroy));
    }

    [RelayCommand]
    [System.ComponentModel.Description("Confirm and destroy the instance permanently")]
    private async Task DestroyAsync()
    {
        // Checked again here because the command can be invoked over MCP even when CanDestroy is
        // false.
        if (!IsConfirmed)
        {
            ErrorMessage = "Please confirm that you understand this action is permanent";
            return;
        }

        try
        {
            IsDestroying = true;
            ErrorMessage = string.Empty;

            _logger?.LogWarning("User confirmed destruction of instance {InstanceId} ({InstanceName}) - GPU: {GpuModel}, Location: {Location}, Cost: ${HourlyPrice:F2}/hour",
                _instance.Id, _instance.Name, _instance.GpuModel, _instance.LocationDisplay, _instance.HourlyPrice);

            // Must be assigned before Close, which passes DialogResult to the window as its close
            // result.
            DialogResult = true;
            Close();

            await Task.CompletedTask;
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Error during confirmation: {ex.Message}";
            _logger?.LogError(ex, "Error during instance destruction confirmation");
        }
        finally
        {
            // Reset even after the dialog has closed, so the view model stays reusable if the
            // command runs again.
            IsDestroying = false;
        }
    }

    [RelayCommand]
    [System.ComponentModel.Description("Cancel destruction and close dialog")]
    private void Cancel()
    {
        _logger?.LogInformation("Instance destruction cancelled by user for instance {InstanceId}", _instance.Id);
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// Closes the first open ConfirmInstanceDestroyDialog with the current DialogResult. It does
    /// nothing outside a classic desktop lifetime or when no such window is open.
    /// </summary>
    private void Close()
    {
        // Find the dialog window and close it
        var desktop = Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
        if (desktop != null)
        {
            var dialog = desktop.Windows.OfType<ConfirmInstanceDestroyDialog>().FirstOrDefault();
            dialog?.Close(DialogResult);
        }
    }
}
