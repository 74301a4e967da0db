/*
 * Stores each transfer's state as one indented camelCase JSON file under the user's local
 * application data folder, so transfers can be listed and resumed later. All public methods that
 * touch the files, except EnsureDirectoryExistsAsync and GetIncompleteTransfersAsync, take the
 * same one-slot semaphore, so file reads, writes and deletes from one instance never overlap. The
 * semaphore is not reentrant, so a method holding it must not call another method that takes it.
 * Errors are handled differently per method: saving rethrows, loading one state returns null, and
 * deleting or bulk loading and cleanup log and carry on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CaldaDex.Models.Status;
using Microsoft.Extensions.Logging;

namespace CaldaDex.Services.Transfer;

/// <summary>
/// Handles persistence of transfer states for resume capability
/// </summary>
public class TransferStateRepository
{
    /// <summary>
    /// Optional logger; every log call uses the null-conditional operator, so the repository works
    /// without one.
    /// </summary>
    private readonly ILogger<TransferStateRepository>? _logger;
    private readonly string _transfersDirectory;
    /// <summary>
    /// One-slot gate shared by save, load, delete, bulk load and cleanup; each releases it in a
    /// finally block so a thrown exception cannot leave it held.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    /// <summary>
    /// Shared by every serialize and deserialize call, so files written by SaveTransferStateAsync
    /// read back with the same camelCase property names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    public TransferStateRepository(ILogger<TransferStateRepository>? logger = null)
    {
        _logger = logger;

        // Store transfers in user's app data directory
        var appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // The directory is only computed here; it is created on demand by
        // EnsureDirectoryExistsAsync.
        _transfersDirectory = Path.Combine(appDataPath, "CaldaDex", "Transfers");
    }

    /// <summary>
    /// Ensure transfer state directory exists
    /// </summary>
    public async Task EnsureDirectoryExistsAsync()
    {
        // Takes no lock, which lets the locked methods call it while holding the semaphore without
        // blocking themselves.
        await Task.Run(() =>
        {
            if (!Directory.Exists(_transfersDirectory))
            {
                Directory.CreateDirectory(_transfersDirectory);
                _logger?.LogDebug("Created transfers directory: {Path}", _transfersDirectory);
            }
        });
    }

    /// <summary>
    /// Save transfer state to disk
    /// </summary>
    public async Task SaveTransferStateAsync(TransferState state)
    {
        // Callers wait here until any other file operation on this instance finishes.
        await _lock.WaitAsync();
        try
        {
            await EnsureDirectoryExistsAsync();

            var filePath = GetStateFilePath(state.Id);
            var json = JsonSerializer.Serialize(state, JsonOptions);

            // Overwrites any earlier file for the same ID, so the latest save wins.
            await File.WriteAllTextAsync(filePath, json);
            _logger?.LogDebug("Saved transfer state: {TransferId}", state.Id);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to save transfer state: {TransferId}", state.Id);
            // Unlike load and delete, a failed save is rethrown, so the caller learns the state
            // was not stored.
            throw;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Load transfer state from disk
    /// </summary>
    public async Task<TransferState?> LoadTransferStateAsync(string transferId)
    {
        await _lock.WaitAsync();
        try
        {
            var filePath = GetStateFilePath(transferId);

            // A missing file and a failed read or parse both give null, so callers cannot tell
            // them apart.
            if (!File.Exists(filePath))
            {
                return null;
            }

            var json = await File.ReadAllTextAsync(filePath);
            return JsonSerializer.Deserialize<TransferState>(json, JsonOptions);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to load transfer state: {TransferId}", transferId);
            return null;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Load all transfer states from disk
    /// </summary>
    public async Task<List<TransferState>> LoadAllTransferStatesAsync()
    {
        await _lock.WaitAsync();
        try
        {
            await EnsureDirectoryExistsAsync();

            var states = new List<TransferState>();
            // Only files ending in .json are read, in the order the file system returns them.
            var files = Directory.GetFiles(_transfersDirectory, "*.json");

            foreach (var file in files)
            {
                try
                {
                    var json = await File.ReadAllTextAsync(file);
                    var state = JsonSerializer.Deserialize<TransferState>(json, JsonOptions);
                    
                    if (state != null)
                    {
                        states.Add(state);
                    }
                }
                catch (Exception ex)
                {
                    // One unreadable or corrupt file is skipped and logged, so the rest still
                    // load.
                    _logger?.LogWarning(ex, "Failed to load transfer state from: {File}", file);
                    // Continue loading other files
                }
            }

            _logger?.LogDebug("Loaded {Count} transfer states", states.Count);
            return states;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Delete transfer state from disk
    /// </summary>
    public async Task DeleteTransferStateAsync(string transferId)
    {
        await _lock.WaitAsync();
        try
        {
            var filePath = GetStateFilePath(transferId);
            
            // Deleting an ID with no file does nothing, and other failures are only logged.
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
                _logger?.LogDebug("Deleted transfer state: {TransferId}", transferId);
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to delete transfer state: {TransferId}", transferId);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Clean up old completed/aborted transfers (older than the specified age)
    /// </summary>
    public async Task CleanupOldTransfersAsync(TimeSpan maxAge)
    {
        await _lock.WaitAsync();
        try
        {
            await EnsureDirectoryExistsAsync();

            // For example, with maxAge of 7 days, a state completed 10 days before now falls
            // before the cutoff and is removed, while one completed 3 days ago is kept.
            var cutoff = DateTime.UtcNow - maxAge;
            var files = Directory.GetFiles(_transfersDirectory, "*.json");
            var deletedCount = 0;

            foreach (var file in files)
            {
                try
                {
                    var json = await File.ReadAllTextAsync(file);
                    var state = JsonSerializer.Deserialize<TransferState>(json, JsonOptions);

                    // Only Completed or Aborted states with a CompletedAt timestamp qualify;
                    // Failed, Paused and other states, and finished ones without CompletedAt, are
                    // never removed here.
                    if (state != null && 
                        (state.Status == TransferStatus.Completed || state.Status == TransferStatus.Aborted) &&
                        state.CompletedAt.HasValue &&
                        state.CompletedAt.Value < cutoff)
                    {
                        File.Delete(file);
                        deletedCount++;
                    }
                }
                catch (Exception ex)
                {
                    _logger?.LogWarning(ex, "Failed to process file during cleanup: {File}", file);
                }
            }

            if (deletedCount > 0)
            {
                _logger?.LogInformation("Cleaned up {Count} old transfer states", deletedCount);
            }
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Get transfers that can be resumed
    /// </summary>
    public async Task<List<TransferState>> GetIncompleteTransfersAsync()
    {
        // The lock is taken inside LoadAllTransferStatesAsync, so it is not held while filtering.
        var allStates = await LoadAllTransferStatesAsync();
        
        // Failed transfers count as resumable only when their CanResume flag is set; every
        // Pending, InProgress or Paused state is included.
        return allStates.Where(s => 
            s.Status == TransferStatus.Pending ||
            s.Status == TransferStatus.InProgress ||
            s.Status == TransferStatus.Paused ||
            (s.Status == TransferStatus.Failed && s.CanResume))
            .ToList();
    }

    /// <summary>
    /// Replaces each run of characters invalid in file names with an underscore, for example "a/b"
    /// becomes "a_b.json", so IDs differing only in such characters map to the same file.
    /// </summary>
    private string GetStateFilePath(string transferId)
    {
        // Sanitize transfer ID for filename
        var safeFileName = string.Join("_", transferId.Split(Path.GetInvalidFileNameChars()));
        return Path.Combine(_transfersDirectory, $"{safeFileName}.json");
    }
}
