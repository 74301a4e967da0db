using System.Text.Json;
using CaldaDex.Models.Library;
using CaldaDex.Models.Tasks;
using CaldaDex.Services.Library;
using CaldaDex.Services.Status;

namespace CaldaDex.Services.Tasks;

/// <summary>
/// ModelImportTask can be used passing in a ModelImport type to
/// create new models in the local model library.
/// The process computes and then:
/// - if copy setting enabled - copies the folders to the library
/// - else, adds a reference to the existing folder
/// </summary>
/// <remarks>
/// The ModelImport type is part of Session state and can be saved/restored. This allows
/// the user to interrupt a long or large import and restart it from where it was last paused.
/// </remarks>
public class ModelImportTask: PersistedTask<MLModel> {
  private CancellationTokenSource? _cts;
  private volatile bool _abortRequested;
  private ModelImport _state;
  private readonly IModelFileProvider _modelFileProvider;
  private const int DefaultBufferSize = 81920; // 80KB buffer for file copying
  private const int ProgressUpdateIntervalMs = 250; // Update progress every 250ms
  private const int StateCheckpointIntervalSeconds = 5; // Save state every 5 seconds

  /// <summary>
  /// JSON serialization options for metadata files.
  /// </summary>
  private static readonly JsonSerializerOptions JsonOptions = new()
  {
    PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    WriteIndented = true,
    DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
  };

  /// <summary>
  /// Initializes a new ModelImportTask for importing a model.
  /// </summary>
  /// <param name="import">The import state containing all configuration.</param>
  /// <param name="modelFileProvider">Provider for file access (local or remote).</param>
  public ModelImportTask(ModelImport import, IModelFileProvider modelFileProvider)
    : base(import.Id, $"Import {import.ModelName}")
  {
    _state = import ?? throw new ArgumentNullException(nameof(import));
    _modelFileProvider = modelFileProvider ?? throw new ArgumentNullException(nameof(modelFileProvider));

    WithPauseSupport(true);
    WithAbortSupport(true);
  }

  /// <summary>
  /// Creates an import task from persisted state.
  /// </summary>
  /// <param name="state">The persisted import state.</param>
  /// <param name="modelFileProvider">Provider for file access.</param>
  public static ModelImportTask FromPersistedState(ModelImport state, IModelFileProvider modelFileProvider)
  {
    var task = new ModelImportTask(state, modelFileProvider);
    // A restored task always starts as Paused, whatever status was saved, so the next ResumeAsync
    // takes the ResumeTask path.
    task.State = StatusTaskState.Paused; // Will show as Paused in UI
    task.ProgressPercentage = state.ProgressPercentage;
    task.Description = $"Paused - {state.ProgressDisplay}";

    // Restore messages from persisted state
    foreach (var msg in state.Messages)
    {
      task.Messages.Add(msg.ToStatusMessage());
    }

    return task;
  }

  protected override string GetTaskType() => "ModelImport";

  protected override object GetTaskSpecificState() => _state;

  protected override MLModel BuildResult()
  {
    // For copy import, use destination path; for reference import, use source path
    var finalPath = _state.CopyToLibrary ? _state.DestinationFolderPath : _state.SourceFolderPath;

    return new MLModel
    {
      Name = _state.ModelName,
      ServingFramework = _state.ServingFramework,
      FolderPath = finalPath,
      FolderSize = _state.TotalBytes, // Transfer calculated size to metadata
      Description = _state.Description ?? string.Empty,
      CreatedAt = _state.StartedAt,
      ImportState = ModelImportState.Complete,
      ModelFileProvider = _modelFileProvider
    };
  }

  public override async Task ResumeAsync(CancellationToken cancellationToken = default)
  {
    // The linked source lets PauseAsync cancel this run without touching the caller's token. A
    // fresh one is created on every resume because the finally block disposes it.
    _abortRequested = false;
    _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

    try
    {
      if (IsPaused)
      {
        ResumeTask($"Resuming import of {_state.ModelName}");
      }
      else
      {
        StartTask($"Starting import of {_state.ModelName}");
      }

      _state.Status = ModelImportStatus.InProgress;
      // Keeps the original start time across resumes. Only a never-started state (default
      // DateTime) gets the current time.
      _state.StartedAt = _state.StartedAt == default ? DateTime.UtcNow : _state.StartedAt;

      // Persists InProgress and StartedAt before any file work, so an interruption during the
      // first phase still leaves a restorable state.
      await CheckpointAsync();

      // Execute different operations based on CopyToLibrary flag
      if (_state.CopyToLibrary)
      {
        await ExecuteCopyImportAsync(_cts.Token);
      }
      else
      {
        await ExecuteReferenceImportAsync(_cts.Token);
      }

      _state.Status = ModelImportStatus.Completed;
      _state.Phase = ModelImportPhase.Finalizing;

      CompleteWithCleanup($"Import completed: {_state.ProgressDisplay}");
    }
    catch (OperationCanceledException) when (_cts.IsCancellationRequested && !cancellationToken.IsCancellationRequested && !_abortRequested)
    {
      // The checkpoint is written before PauseTask so the UI never shows Paused ahead of the saved
      // progress.
      _state.Status = ModelImportStatus.Paused;
      await CheckpointAsync();
      PauseTask($"Paused at {_state.ProgressDisplay}");
    }
    catch (OperationCanceledException)
    {
      _state.Status = ModelImportStatus.Cancelled;
      AbortWithCleanup("Import cancelled");
    }
    catch (Exception ex)
    {
      _state.Status = ModelImportStatus.Failed;
      _state.ErrorMessage = ex.Message;
      // The failure is checkpointed before FailWith so the persisted state carries the error
      // message even if the task is then discarded.
      await CheckpointAsync();
      FailWith(ex, $"Import failed: {ex.Message}");
    }
    finally
    {
      // Clearing the field makes a later PauseAsync a no-op until the next ResumeAsync creates a
      // new source.
      _cts?.Dispose();
      _cts = null;
    }
  }

  /// <summary>
  /// Pauses the import operation, saving progress checkpoint.
  /// </summary>
  public override async Task PauseAsync()
  {
    // Pausing only signals cancellation. The Paused status and checkpoint are written by the catch
    // in ResumeAsync once the copy loop observes the token.
    if (_cts != null && !_cts.IsCancellationRequested)
    {
      AddMessage("Pausing import...", StatusType.Warning);
      await _cts.CancelAsync();
      // State checkpoint will be saved when ResumeAsync pauses
    }
  }

  /// <summary>
  /// Aborts the import operation completely, cleaning up any partial data.
  /// </summary>
  public override Task AbortAsync()
  {
    // Cancelling first stops the copy loop before the destination folder is deleted. Deletion may
    // still race with a write in flight, which is why errors are swallowed below.
    _abortRequested = true;
    _cts?.Cancel();

    // Clean up partial copy if in copy mode
    if (_state != null && _state.CopyToLibrary)
    {
      try
      {
        if (System.IO.Directory.Exists(_state.DestinationFolderPath))
        {
          System.IO.Directory.Delete(_state.DestinationFolderPath, recursive: true);
        }
      }
      catch
      {
        // Ignore cleanup errors on abort
      }
    }

    AbortWithCleanup("Import aborted by user");
    return Task.CompletedTask;
  }

  /// <summary>
  /// Executes the file copy import operation (CopyToLibrary = true).
  /// </summary>
  private async Task ExecuteCopyImportAsync(CancellationToken cancellationToken)
  {
    // Phase 1: Scanning - already done during creation, but verify source exists
    _state.Phase = ModelImportPhase.Scanning;
    AddMessage("Scanning source folder...", StatusType.Info);

    var sourceDirInfo = new DirectoryInfo(_state.SourceFolderPath);
    if (!sourceDirInfo.Exists)
    {
      throw new DirectoryNotFoundException($"Source folder not found: {_state.SourceFolderPath}");
    }

    // Get list of files to copy
    var allFiles = sourceDirInfo.GetFiles("*", SearchOption.AllDirectories);

    // Phase 2: Preparing - create destination directory
    _state.Phase = ModelImportPhase.Preparing;
    AddMessage("Preparing destination directory...", StatusType.Info);

    if (!Directory.Exists(_state.DestinationFolderPath))
    {
      Directory.CreateDirectory(_state.DestinationFolderPath);
    }

    // Write initial metadata
    await WriteMetadataAsync(
        _state.DestinationFolderPath,
        _state.ModelName,
        _state.ServingFramework,
        _state.Description,
        ModelImportState.Importing,
        _state.SourceFolderPath,
        cancellationToken);

    // Phase 3: Copying files
    _state.Phase = ModelImportPhase.Copying;
    AddMessage("Copying files...", StatusType.Info);

    await CopyFilesWithProgressAsync(allFiles, cancellationToken);

    // Phase 4: Finalizing - write final metadata
    _state.Phase = ModelImportPhase.Finalizing;
    AddMessage("Finalizing import...", StatusType.Info);

    await WriteMetadataAsync(
        _state.DestinationFolderPath,
        _state.ModelName,
        _state.ServingFramework,
        _state.Description,
        ModelImportState.Complete,
        null, // Copied imports don't have reference to source
        cancellationToken);
  }

  /// <summary>
  /// Executes the reference import operation (CopyToLibrary = false).
  /// </summary>
  private async Task ExecuteReferenceImportAsync(CancellationToken cancellationToken)
  {
    // Phase 1: Preparing - write metadata to source folder
    _state.Phase = ModelImportPhase.Preparing;
    AddMessage("Writing metadata to source folder...", StatusType.Info);

    await WriteMetadataAsync(
        _state.SourceFolderPath,
        _state.ModelName,
        _state.ServingFramework,
        _state.Description,
        ModelImportState.Complete,
        null,
        cancellationToken);

    // Mark all files as "copied" for progress tracking purposes
    _state.CopiedBytes = _state.TotalBytes;
    _state.CopiedFiles = _state.TotalFiles;

    UpdateProgress(100, "Complete");
  }

  /// <summary>
  /// Copies files from source to destination with progress tracking and checkpointing.
  /// </summary>
  private async Task CopyFilesWithProgressAsync(FileInfo[] files, CancellationToken cancellationToken)
  {
    var lastProgressUpdate = DateTime.MinValue;
    var lastCheckpoint = DateTime.MinValue;

    // Counters are rebuilt from the files on disk so a resumed import does not count twice
    _state.CopiedBytes = 0;
    _state.CopiedFiles = 0;

    foreach (var sourceFile in files)
    {
      cancellationToken.ThrowIfCancellationRequested();

      // Calculate relative path from source folder
      var relativePath = Path.GetRelativePath(_state.SourceFolderPath, sourceFile.FullName);
      var destFilePath = Path.Combine(_state.DestinationFolderPath, relativePath);

      _state.CurrentFileName = relativePath;

      // Skip if file already exists and is same size (resume support)
      if (File.Exists(destFilePath))
      {
        var destFileInfo = new FileInfo(destFilePath);
        if (destFileInfo.Length == sourceFile.Length)
        {
          _state.CopiedBytes += sourceFile.Length;
          _state.CopiedFiles++;
          continue;
        }
        // Size mismatch = resume partial, delete and re-copy
        File.Delete(destFilePath);
      }

      // Ensure destination directory exists
      var destFileDir = Path.GetDirectoryName(destFilePath);
      if (!string.IsNullOrEmpty(destFileDir) && !Directory.Exists(destFileDir))
      {
        Directory.CreateDirectory(destFileDir);
      }

      // Copy file with progress
      await CopyFileWithProgressAsync(sourceFile.FullName, destFilePath, cancellationToken);

      _state.CopiedFiles++;
      _state.LastUpdatedAt = DateTime.UtcNow;

      // Update UI progress at intervals
      var now = DateTime.UtcNow;
      // Both timers start at DateTime.MinValue, so the first copied file always triggers a
      // progress update and a checkpoint. After that they fire at most every 250 ms and every 5 s.
      if ((now - lastProgressUpdate).TotalMilliseconds >= ProgressUpdateIntervalMs)
      {
        UpdateProgress(_state.ProgressPercentage, _state.ProgressDisplay);
        lastProgressUpdate = now;
      }

      // Save checkpoint at intervals
      if ((now - lastCheckpoint).TotalSeconds >= StateCheckpointIntervalSeconds)
      {
        await CheckpointAsync();
        lastCheckpoint = now;
      }
    }

    // Final checkpoint after all files copied
    await CheckpointAsync();
  }

  /// <summary>
  /// Copies a single file with progress tracking.
  /// </summary>
  private async Task CopyFileWithProgressAsync(string sourcePath, string destPath, CancellationToken cancellationToken)
  {
    var buffer = new byte[DefaultBufferSize];

    await using var sourceStream = new FileStream(
        sourcePath,
        FileMode.Open,
        FileAccess.Read,
        FileShare.Read,
        DefaultBufferSize,
        useAsync: true);

    // FileMode.Create truncates any existing file. FileShare.None keeps other processes from
    // reading the file while it is half-written.
    await using var destStream = new FileStream(
        destPath,
        FileMode.Create,
        FileAccess.Write,
        FileShare.None,
        DefaultBufferSize,
        useAsync: true);

    int bytesRead;
    while ((bytesRead = await sourceStream.ReadAsync(buffer, cancellationToken)) > 0)
    {
      await destStream.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken);
      // Bytes are counted per buffer, so a file cancelled partway has already added its partial
      // bytes to CopiedBytes.
      _state.CopiedBytes += bytesRead;
    }
  }

  /// <summary>
  /// Writes the model-metadata.json file to the specified directory. The library writes a model's
  /// metadata through this too, so there is one format.
  /// </summary>
  internal static async Task WriteMetadataAsync(
      string modelDir,
      string name,
      ServingFramework servingFramework,
      string? description,
      ModelImportState importState,
      string? importSourcePath,
      CancellationToken cancellationToken)
  {
    var metadataPath = Path.Combine(modelDir, "model-metadata.json");

    // Anonymous type for JSON serialization (matches filesystem metadata format)
    var metadata = new
    {
      name,
      servingFramework = servingFramework.Id,
      description = description ?? string.Empty,
      importState = importState.ToString(),
      importSourcePath // Only populated while a copy import is in progress
    };

    var jsonContent = JsonSerializer.Serialize(metadata, JsonOptions);
    // The whole file is overwritten each time. A crash during the write can leave the metadata
    // truncated.
    await File.WriteAllTextAsync(metadataPath, jsonContent, cancellationToken);
  }

  /// <summary>
  /// Factory method to create import state with calculated sizes.
  /// </summary>
  public static ModelImport CreateImportState(
      string sourceFolderPath,
      string destinationFolderPath,
      string modelName,
      string? description,
      ServingFramework servingFramework,
      bool copyToLibrary)
  {
    var dirInfo = new DirectoryInfo(sourceFolderPath);
    // Throws DirectoryNotFoundException if the source folder is missing. An empty folder gives
    // TotalFiles and TotalBytes of 0.
    var files = dirInfo.GetFiles("*", SearchOption.AllDirectories);

    return new ModelImport
    {
      Id = Guid.NewGuid().ToString(),
      ModelName = modelName,
      SourceFolderPath = sourceFolderPath,
      DestinationFolderPath = destinationFolderPath,
      Description = description,
      ServingFramework = servingFramework,
      CopyToLibrary = copyToLibrary,
      TotalBytes = files.Sum(f => f.Length),
      TotalFiles = files.Length,
      Status = ModelImportStatus.Pending,
      Phase = ModelImportPhase.Scanning,
      StartedAt = DateTime.UtcNow
    };
  }
}
