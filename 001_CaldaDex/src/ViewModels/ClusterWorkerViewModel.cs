using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CaldaDex.Models.ControlPlane;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia;

namespace CaldaDex.ViewModels;

/// <summary>
/// View-model for a single worker within a cluster.
/// </summary>
public partial class ClusterWorkerViewModel : ObservableObject
{
    [ObservableProperty] private string _workerId = "";
    [ObservableProperty] private string? _dnsHash;
    [ObservableProperty] private string _ip = "";
    [ObservableProperty] private bool _tlsReady;
    [ObservableProperty] private int _activeConnections;
    [ObservableProperty] private string _status = "Unknown";
    [ObservableProperty] private DateTimeOffset? _lastRequestAt;
    [ObservableProperty] private Dictionary<string, int>? _portMappings;

    /// <summary>
    /// Shows the DNS hash when there is one, and otherwise falls back to the worker id.
    /// </summary>
    public string DisplayName => DnsHash ?? WorkerId;
    public string StatusIcon => TlsReady ? "✅" : "⏳";

    /// <summary>
    /// SSH connection string for this worker.
    /// Uses the host port mapped to container port 22, else the first mapped host port in the 20000–70000 range if available,
    /// falls back to direct IP:22.
    /// </summary>
    public string? SshConnectionString
    {
        get
        {
            // With no IP there is no command, and the copy command then does nothing.
            if (string.IsNullOrEmpty(Ip)) return null;

            // Find the SSH host port among the port mappings
            var host = PortMappings is not null && PortMappings.TryGetValue("22", out var sshPort)
                ? sshPort
                : PortMappings?.Values.FirstOrDefault(p => p > 20_000 && p < 70_000);
            // Without mappings, or when no port falls in range, this uses port 22; for example,
            // {"22": 20022} gives "ssh root@ip -p 20022".
            var port = host is null or 0 ? 22 : host.Value;
            return $"ssh root@{Ip} -p {port}";
        }
    }

    public ClusterWorkerViewModel() { }

    public ClusterWorkerViewModel(WorkerDto worker)
    {
        WorkerId = worker.WorkerId;
        DnsHash = worker.DnsHash;
        Ip = worker.Ip;
        TlsReady = worker.TlsReady;
        ActiveConnections = worker.ActiveConnections;
        LastRequestAt = worker.LastRequestAt;
        PortMappings = worker.PortMappings;
        // Status is taken only from TlsReady; the worker's own status is not read.
        Status = worker.TlsReady ? "Ready" : "Provisioning TLS";
    }

    [RelayCommand]
    private async Task CopySshAsync()
    {
        var connectionString = SshConnectionString;
        if (connectionString is null) return;

        // The clipboard is only reached through a classic desktop lifetime's main window;
        // otherwise copying quietly does nothing.
        if (Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop
            && desktop.MainWindow?.Clipboard is { } clipboard)
        {
            await clipboard.SetTextAsync(connectionString);
        }
    }
}
