using System;
using System.IO;
using CaldaDex.Services;
using CaldaDex.Services.Storage;

namespace CaldaDex.Models.Tasks;

/// <summary>
/// Where persisted tasks keep their state and what encrypts it, shared by PersistedTask&lt;T&gt;
/// of every T. The app sets both services once its container is built.
/// </summary>
public static class PersistedTaskSettings
{
    public static string TasksDirectory { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "CaldaDex", "Tasks");

    public static IPasswordService? PasswordService { get; set; }

    public static IMasterPasswordService? MasterPasswordService { get; set; }
}
