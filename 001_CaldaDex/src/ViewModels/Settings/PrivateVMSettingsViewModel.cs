using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using Microsoft.Extensions.Logging;
using CommunityToolkit.Mvvm.Input;
using ModelContextProtocol.Server;
using CaldaDex.Models.App;
using CaldaDex.Services.Hosts;
using CaldaDex.Services.Hosts.PrivateVM;
using CaldaDex.Services.Storage;
using CaldaDex.Services.Mcp;
using CaldaDex.Services.Mcp.Attributes;
using CaldaDex.Views.Dialogs;
using CaldaDex.ViewModels.Dialogs;

namespace CaldaDex.ViewModels.Settings;

/// <summary>
/// ViewModel for Private VM hosting provider settings.
/// Manages multiple VMs with add/remove functionality.
/// </summary>
[McpServerToolType]
public partial class PrivateVMSettingsViewModel : ProviderSettingsViewModelBase, IMcpControllable
{
    private readonly PrivateVMHostingProvider _privateVMProvider;
    private int _vmCount = 0;

    /// <inheritdoc />
    public string McpAreaId => "settings.private_vm";

    /// <inheritdoc />
    public string McpDescription => "Private VM hosting provider settings - manage your own SSH-accessible virtual machines for model deployment";

    /// <inheritdoc />
    public string? McpParentAreaId => "settings";

    /// <summary>
    /// Gets the number of registered VMs.
    /// </summary>
    [McpState("vm_count", "Number of registered private VMs")]
    public int VmCount
    {
        get => _vmCount;
        private set => SetProperty(ref _vmCount, value);
    }

    /// <summary>
    /// Gets a display string showing the number of VMs.
    /// </summary>
    public string VmCountDisplay => VmCount == 0
        ? "No VMs registered"
        : VmCount == 1 ? "1 VM registered" : $"{VmCount} VMs registered";

    /// <summary>
    /// Collection of registered VM entries.
    /// </summary>
    public ObservableCollection<PrivateVMEntryViewModel> VMs { get; } = new();

    /// <summary>
    /// Initializes a new instance of the PrivateVMSettingsViewModel class.
    /// </summary>
    public PrivateVMSettingsViewModel(
        IHostingProvider privateVMProvider,
        IAppSettingsService? appSettingsService = null,
        ILogger? logger = null)
        : base(privateVMProvider, appSettingsService, logger)
    {
        // The pattern variable keeps the concrete provider type, since VM register and unregister
        // calls are not on IHostingProvider.
        if (privateVMProvider is not PrivateVMHostingProvider provider)
        {
            throw new ArgumentException("Provider must be PrivateVM provider", nameof(privateVMProvider));
        }
        _privateVMProvider = provider;
    }

    /// <summary>
    /// No registration URL needed for self-hosted VMs.
    /// </summary>
    protected override Task OpenRegistrationAsync()
    {
        // No registration URL for self-hosted VMs
        return Task.CompletedTask;
    }

    /// <summary>
    /// Loads settings from storage.
    /// </summary>
    protected override async Task LoadSettingsAsync()
    {
        try
        {
            var appSettings = await LoadAppSettingsAsync();
            if (appSettings != null)
            {
                var privateVMSettings = appSettings.GetProviderSettings<PrivateVMAppSettings>();
                // Missing provider settings are treated as an empty VM list, so the list and count
                // still reset.
                var vms = privateVMSettings?.VMs ?? new System.Collections.Generic.List<PrivateVMEntry>();

                // Clears first so that reloading after an add rebuilds the list instead of adding
                // duplicates.
                VMs.Clear();
                foreach (var vm in vms)
                {
                    VMs.Add(new PrivateVMEntryViewModel(vm, this));
                }

                VmCount = VMs.Count;
                // VmCountDisplay is computed from VmCount and raises no change event of its own,
                // so it is raised here by hand.
                OnPropertyChanged(nameof(VmCountDisplay));
                ValidationMessage = VmCount > 0
                    ? $"{VmCount} VM(s) registered with SSH keys stored securely"
                    : "No VMs registered. Click 'Add VM' to register a VM.";
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to load Private VM settings");
            ValidationMessage = "Error loading settings";
        }
    }

    /// <summary>
    /// Opens the dialog to add a new VM.
    /// </summary>
    [RelayCommand]
    [McpTool("add_vm", "Open dialog to add a new private VM", false, NavigatesTo = "dialog.add_private_vm")]
    [Description("Open dialog to add a new private VM")]
    private async Task AddVMAsync()
    {
        try
        {
            // Without a classic desktop main window there is no owner for the modal dialog, so
            // nothing opens.
            var mainWindow = (Avalonia.Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow;
            if (mainWindow == null) return;

            // Create dialog and view model together
            var dialogViewModel = new AddPrivateVMDialogViewModel(_privateVMProvider, _logger);
            var dialog = new AddExistingServerDialog
            {
                DataContext = dialogViewModel
            };

            var result = await dialog.ShowDialog<bool?>(mainWindow);

            // The list reloads only when the dialog reports success and a VM was created; a cancel
            // or a close changes nothing.
            if (result == true && dialogViewModel.CreatedVM != null)
            {
                // Reload settings to show the newly added VM
                await LoadSettingsAsync();
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to open Add VM dialog");
            ValidationMessage = "Error opening dialog";
        }
    }

    /// <summary>
    /// Removes a VM.
    /// </summary>
    internal async Task RemoveVMAsync(PrivateVMEntryViewModel vmViewModel)
    {
        try
        {
            // The entry leaves the list only after the provider confirms it was unregistered, so
            // the list never drops a VM that is still stored.
            var success = await _privateVMProvider.UnregisterVMAsync(vmViewModel.Id);
            if (success)
            {
                VMs.Remove(vmViewModel);
                // The count and its display text have to be updated together, as in
                // LoadSettingsAsync.
                VmCount = VMs.Count;
                OnPropertyChanged(nameof(VmCountDisplay));
                ValidationMessage = VmCount > 0
                    ? $"{VmCount} VM(s) registered with SSH keys stored securely"
                    : "No VMs registered. Click 'Add VM' to register a VM.";
            }
            else
            {
                ValidationMessage = "Failed to remove VM";
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to remove VM {VmId}", vmViewModel.Id);
            ValidationMessage = "Error removing VM: " + ex.Message;
        }
    }

    /// <summary>
    /// VMs are stored through the provider's own register and unregister calls, not through the API
    /// key flow, so the settings object is empty.
    /// </summary>
    protected override IProviderAppSettings CreateProviderSettings()
    {
        return new PrivateVMAppSettings();
    }

    /// <summary>
    /// A no-op, because each add or remove already stores its change through the provider.
    /// </summary>
    protected override Task SaveSettingsAsync()
    {
        return Task.CompletedTask;
    }
}

/// <summary>
/// ViewModel for a single VM entry.
/// </summary>
public partial class PrivateVMEntryViewModel : ViewModelBase
{
    private readonly PrivateVMEntry _entry;
    private readonly PrivateVMSettingsViewModel _parent;

    /// <summary>
    /// Gets the VM ID.
    /// </summary>
    public string Id => _entry.Id;

    /// <summary>
    /// Gets the VM name.
    /// </summary>
    public string Name => _entry.Name;

    /// <summary>
    /// Gets the SSH host.
    /// </summary>
    public string SshHost => _entry.SshHost;

    /// <summary>
    /// Gets the SSH port.
    /// </summary>
    public int SshPort => _entry.SshPort;

    /// <summary>
    /// Gets the SSH username.
    /// </summary>
    public string SshUsername => _entry.SshUsername;

    /// <summary>
    /// Gets the connection display string.
    /// </summary>
    public string ConnectionDisplay => SshPort == 22
        ? $"{SshUsername}@{SshHost}"
        : $"{SshUsername}@{SshHost}:{SshPort}";

    /// <summary>
    /// Initializes a new instance of the PrivateVMEntryViewModel class.
    /// </summary>
    public PrivateVMEntryViewModel(PrivateVMEntry entry, PrivateVMSettingsViewModel parent)
    {
        _entry = entry ?? throw new ArgumentNullException(nameof(entry));
        _parent = parent ?? throw new ArgumentNullException(nameof(parent));
    }

    /// <summary>
    /// Removes this VM.
    /// </summary>
    [RelayCommand]
    private async Task RemoveAsync()
    {
        // Removal goes through the parent so the shared list, count and status stay in sync.
        await _parent.RemoveVMAsync(this);
    }
}
