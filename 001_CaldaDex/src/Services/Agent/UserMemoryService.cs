using System.IO;
using System.Text;
using System.Text.Json;
using CaldaDex.Models.Agent;
using Microsoft.Extensions.Logging;

namespace CaldaDex.Services.Agent;

/// <summary>
/// Keeps the user's memory entries in memory and in a JSON file under
/// ApplicationData/CaldaDex. One permit serialises every read and write of the entries and the
/// file, so the agent loop and the UI can use the service at the same time.
/// </summary>
public class UserMemoryService : IUserMemoryService
{
    private readonly ILogger<UserMemoryService>? _logger;
    private readonly string _filePath;
    private readonly SemaphoreSlim _lock = new(1, 1);
    private readonly List<UserMemoryEntry> _entries = new();

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    public UserMemoryService(ILogger<UserMemoryService>? logger = null)
    {
        _logger = logger;
        var appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        _filePath = Path.Combine(appDataPath, "CaldaDex", "user_memory.json");
    }

    public async Task LoadAsync()
    {
        await _lock.WaitAsync();
        try
        {
            // A missing file means nothing has been remembered yet.
            if (!File.Exists(_filePath)) return;

            var json = await File.ReadAllTextAsync(_filePath);
            var entries = JsonSerializer.Deserialize<List<UserMemoryEntry>>(json, JsonOptions) ?? [];
            _entries.Clear();
            _entries.AddRange(entries);
            _logger?.LogInformation("Loaded {Count} user memory entries", _entries.Count);
        }
        catch (Exception ex)
        {
            // An unreadable file leaves the entries as they were rather than failing the agent.
            _logger?.LogWarning(ex, "Failed to load user memory from {Path}", _filePath);
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task<IReadOnlyList<UserMemoryEntry>> GetAllAsync()
    {
        await _lock.WaitAsync();
        try
        {
            return _entries.OrderByDescending(e => e.UpdatedAt).ToList();
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task SaveAsync(string key, string value)
    {
        await _lock.WaitAsync();
        try
        {
            var entry = _entries.FirstOrDefault(e => e.Key == key);
            if (entry == null)
            {
                entry = new UserMemoryEntry { Key = key };
                _entries.Add(entry);
            }
            entry.Value = value;
            entry.UpdatedAt = DateTime.UtcNow;

            await WriteFileAsync();
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task DeleteAsync(string key)
    {
        await _lock.WaitAsync();
        try
        {
            if (_entries.RemoveAll(e => e.Key == key) > 0)
                await WriteFileAsync();
        }
        finally
        {
            _lock.Release();
        }
    }

    public string BuildPromptSection()
    {
        _lock.Wait();
        try
        {
            if (_entries.Count == 0) return "";

            var sb = new StringBuilder();
            sb.AppendLine();
            sb.AppendLine("## WHAT YOU REMEMBER ABOUT THIS USER");
            sb.AppendLine("Saved with save_user_memory in earlier sessions. Use these facts; update them with save_user_memory when they change.");
            foreach (var entry in _entries.OrderByDescending(e => e.UpdatedAt))
            {
                sb.AppendLine($"- {entry.Key}: {entry.Value}");
            }
            return sb.ToString();
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Called with the lock held. Write errors reach the caller, so a failed save is reported to
    /// the agent instead of being claimed as remembered.
    /// </summary>
    private async Task WriteFileAsync()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
        var json = JsonSerializer.Serialize(_entries, JsonOptions);
        await File.WriteAllTextAsync(_filePath, json);
    }
}
