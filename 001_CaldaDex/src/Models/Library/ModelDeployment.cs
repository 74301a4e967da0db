using CaldaDex.Models.Hosting;
using CaldaDex.Services.Library;

namespace CaldaDex.Models.Library;

/// <summary>
/// A library model placed on an instance, with its runtime status.
/// </summary>
public class ModelDeployment
{
    private ModelDeploymentStatus _status = ModelDeploymentStatus.Unknown;
    private string? _statusMessage;

    public string Id { get; set; } = string.Empty;

    public MLModel Model { get; set; } = new();

    /// <summary>
    /// The instance the model is deployed to.
    /// </summary>
    public Instance DeploymentLocation { get; set; }

    /// <summary>
    /// Provider that deployed (and can remove) the model.
    /// </summary>
    public IModelDeploymentProvider? DeploymentProvider { get; set; }

    /// <summary>
    /// Folder on the instance holding the model files and model-metadata.json.
    /// </summary>
    public string DestinationPath { get; set; } = string.Empty;

    public DateTime DeployedAt { get; set; } = DateTime.UtcNow;

    public DateTime LastUpdatedAt { get; set; } = DateTime.UtcNow;

    public ModelDeploymentStatus Status
    {
        get => _status;
        set => UpdateStatusAndMessage(value, _statusMessage);
    }

    public string? StatusMessage
    {
        get => _statusMessage;
        set => UpdateStatusAndMessage(_status, value);
    }

    /// <summary>
    /// Raised whenever Status or StatusMessage changes.
    /// </summary>
    public event EventHandler<ModelDeploymentStatusChangedEventArgs>? StatusChanged;

    /// <summary>
    /// Sets the id from the instance and the destination folder, so the same deployment found
    /// again on the instance gets the same id.
    /// </summary>
    public void GenerateId()
    {
        Id = $"{DeploymentLocation?.Id}:{DestinationPath}";
    }

    /// <summary>
    /// Changes both values together and raises one StatusChanged event.
    /// </summary>
    public void UpdateStatusAndMessage(ModelDeploymentStatus status, string? statusMessage)
    {
        if (_status != status || _statusMessage != statusMessage)
        {
            _status = status;
            _statusMessage = statusMessage;
            LastUpdatedAt = DateTime.UtcNow;
            StatusChanged?.Invoke(this, new ModelDeploymentStatusChangedEventArgs(status, statusMessage));
        }
    }
}

public class ModelDeploymentStatusChangedEventArgs : EventArgs
{
    public ModelDeploymentStatus NewStatus { get; }
    public string? NewMessage { get; }

    public ModelDeploymentStatusChangedEventArgs(ModelDeploymentStatus newStatus, string? newMessage)
    {
        NewStatus = newStatus;
        NewMessage = newMessage;
    }
}
