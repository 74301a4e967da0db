/*
 * Registers, checks and removes the operating-system handler that launches this executable for
 * brilevo URIs. Each public method runs its work on a thread-pool thread through Task.Run and
 * chooses a branch from the current operating system; exceptions are logged and become false. On
 * Windows the handler lives under the current user's Software\Classes registry key. On Linux it is
 * a .desktop file in the user's applications directory, made the default handler through xdg-mime.
 * On macOS nothing changes at runtime: check and register report true, and unregister reports
 * false.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace CaldaDex.Services.DeepLink;

/// <summary>
/// Platform-specific implementation of protocol registration.
/// Supports Windows, macOS, and Linux.
/// </summary>
public class ProtocolRegistrationService : IProtocolRegistrationService
{
    /// <summary>
    /// Used as the registry key name under Software\Classes and in the x-scheme-handler MIME type.
    /// Changing it leaves handlers registered under the old name in place, since unregistering
    /// looks only for the current name.
    /// </summary>
    private const string ProtocolScheme = "brilevo";
    /// <summary>
    /// Written as the display name, both as the Windows scheme key's default value and as the Name=
    /// line of the Linux .desktop file.
    /// </summary>
    private const string AppName = "BrileVo Desktop";

    private readonly ILogger<ProtocolRegistrationService> _logger;

    public ProtocolRegistrationService(ILogger<ProtocolRegistrationService> logger)
    {
        _logger = logger;
    }

    /// <inheritdoc />
    public string PlatformName
    {
        get
        {
            // Checked in the order Windows, Linux, macOS; any other platform reports "Unknown".
            if (OperatingSystem.IsWindows()) return "Windows";
            if (OperatingSystem.IsLinux()) return "Linux";
            if (OperatingSystem.IsMacOS()) return "macOS";
            return "Unknown";
        }
    }

    /// <inheritdoc />
    public async Task<bool> IsProtocolRegisteredAsync()
    {
        // Registry and file-system work runs off the calling thread, and the try inside the lambda
        // keeps the returned task from faulting.
        return await Task.Run(() =>
        {
            try
            {
                if (OperatingSystem.IsWindows())
                {
                    return IsWindowsProtocolRegistered();
                }
                else if (OperatingSystem.IsLinux())
                {
                    return IsLinuxProtocolRegistered();
                }
                else if (OperatingSystem.IsMacOS())
                {
                    // On macOS, protocol handling is done through Info.plist in the app bundle
                    // We can't check this at runtime easily without the .app bundle
                    return true; // Assume registered if bundled
                }

                // Reached only on platforms other than Windows, Linux and macOS.
                return false;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to check protocol registration status");
                return false;
            }
        });
    }

    /// <inheritdoc />
    public async Task<bool> RegisterProtocolAsync()
    {
        return await Task.Run(() =>
        {
            try
            {
                if (OperatingSystem.IsWindows())
                {
                    return RegisterWindowsProtocol();
                }
                else if (OperatingSystem.IsLinux())
                {
                    return RegisterLinuxProtocol();
                }
                else if (OperatingSystem.IsMacOS())
                {
                    // macOS protocol registration is typically handled via Info.plist at build time
                    // Runtime registration would require modifying the app bundle
                    _logger.LogInformation("macOS protocol registration is handled via Info.plist");
                    return true;
                }

                _logger.LogWarning("Protocol registration not supported on this platform");
                return false;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to register protocol");
                return false;
            }
        });
    }

    /// <inheritdoc />
    public async Task<bool> UnregisterProtocolAsync()
    {
        return await Task.Run(() =>
        {
            try
            {
                if (OperatingSystem.IsWindows())
                {
                    return UnregisterWindowsProtocol();
                }
                else if (OperatingSystem.IsLinux())
                {
                    return UnregisterLinuxProtocol();
                }
                else if (OperatingSystem.IsMacOS())
                {
                    // macOS unregistration would require modifying the app bundle
                    _logger.LogInformation("macOS protocol unregistration requires app bundle modification");
                    // Unlike the check and register branches, macOS unregistration reports
                    // failure, because nothing is removed.
                    return false;
                }

                return false;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to unregister protocol");
                return false;
            }
        });
    }

    #region Windows Implementation

    private bool IsWindowsProtocolRegistered()
    {
        try
        {
            // The scheme key alone is not enough: the shell\open\command subkey must also exist
            // and hold a non-empty default value, which GetValue(null) reads.
            using var key = Registry.CurrentUser.OpenSubKey($@"Software\Classes\{ProtocolScheme}");
            if (key == null)
                return false;

            using var commandKey = Registry.CurrentUser.OpenSubKey($@"Software\Classes\{ProtocolScheme}\shell\open\command");
            if (commandKey == null)
                return false;

            var command = commandKey.GetValue(null) as string;
            if (string.IsNullOrEmpty(command))
                return false;

            // Check if the command points to our executable
            var exePath = GetExecutablePath();
            // This is a case-insensitive substring test. A command such as "C:\App\app.exe" "%1"
            // matches the exePath C:\app\APP.exe. A registration that points at another copy of
            // the executable counts as not registered.
            return command.Contains(exePath, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to check Windows protocol registration");
            return false;
        }
    }

    private bool RegisterWindowsProtocol()
    {
        try
        {
            var exePath = GetExecutablePath();

            _logger.LogInformation("Registering Windows protocol handler for {ExePath}", exePath);

            // Create the protocol key
            using var key = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{ProtocolScheme}");
            if (key == null)
            {
                _logger.LogError("Failed to create protocol registry key");
                return false;
            }

            key.SetValue(null, $"URL:{AppName}");
            // An empty "URL Protocol" value marks the key as a URL scheme handler rather than a
            // file type.
            key.SetValue("URL Protocol", "");

            // Create the DefaultIcon key
            using var iconKey = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{ProtocolScheme}\DefaultIcon");
            // Points the scheme's icon at the executable's first icon resource (index 0). If the
            // icon key cannot be created, registration continues without it.
            iconKey?.SetValue(null, $"\"{exePath}\",0");

            // Create the command key
            using var commandKey = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{ProtocolScheme}\shell\open\command");
            if (commandKey == null)
            {
                _logger.LogError("Failed to create command registry key");
                return false;
            }

            commandKey.SetValue(null, $"\"{exePath}\" \"%1\"");

            _logger.LogInformation("Windows protocol handler registered successfully");
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to register Windows protocol handler");
            return false;
        }
    }

    private bool UnregisterWindowsProtocol()
    {
        try
        {
            // Removes the scheme key with all its subkeys. The false argument stops a missing key
            // from throwing, so unregistering twice still returns true.
            Registry.CurrentUser.DeleteSubKeyTree($@"Software\Classes\{ProtocolScheme}", false);
            _logger.LogInformation("Windows protocol handler unregistered");
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to unregister Windows protocol handler");
            return false;
        }
    }

    #endregion

    #region Linux Implementation

    private string GetLinuxDesktopFilePath()
    {
        // On Linux, LocalApplicationData resolves to the user's data directory (usually
        // ~/.local/share), where desktop environments look for per-user .desktop files.
        var applicationsDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "applications");

        return Path.Combine(applicationsDir, "brilevo-desktop.desktop");
    }

    private bool IsLinuxProtocolRegistered()
    {
        try
        {
            var desktopFilePath = GetLinuxDesktopFilePath();
            // Only the file's existence is checked, not whether its Exec line points at the
            // current executable or whether xdg-mime made it the default.
            return File.Exists(desktopFilePath);
        }
        catch
        {
            return false;
        }
    }

    private bool RegisterLinuxProtocol()
    {
        try
        {
            var exePath = GetExecutablePath();
            var desktopFilePath = GetLinuxDesktopFilePath();
            var desktopFileDir = Path.GetDirectoryName(desktopFilePath);

            _logger.LogInformation("Registering Linux protocol handler at {DesktopFilePath}", desktopFilePath);

            // Ensure the applications directory exists
            if (!string.IsNullOrEmpty(desktopFileDir) && !Directory.Exists(desktopFileDir))
            {
                Directory.CreateDirectory(desktopFileDir);
            }

            // Create the .desktop file
            var desktopContent = $"""
                [Desktop Entry]
                Name={AppName}
                Exec="{exePath}" %u
                Type=Application
                Terminal=false
                Categories=Network;Finance;
                MimeType=x-scheme-handler/{ProtocolScheme};
                StartupNotify=true
                """;

            // The raw string drops the indentation it shares with its closing quotes, so each key
            // starts at column 0. In Exec, %u is replaced with the opened URI, and MimeType
            // declares the file a handler for the brilevo scheme.
            File.WriteAllText(desktopFilePath, desktopContent);

            // Register the MIME type handler using xdg-mime
            try
            {
                var startInfo = new ProcessStartInfo
                {
                    FileName = "xdg-mime",
                    Arguments = $"default brilevo-desktop.desktop x-scheme-handler/{ProtocolScheme}",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };

                // The xdg-mime default command makes the file just written the user's default
                // handler for x-scheme-handler/brilevo. Its output and errors are redirected so
                // nothing reaches a console.
                using var process = Process.Start(startInfo);
                process?.WaitForExit(5000);

                // If xdg-mime has not exited within the 5000 ms wait, reading ExitCode throws and
                // the catch below logs a warning. A null process or a non-zero exit code only logs
                // a warning.
                if (process?.ExitCode == 0)
                {
                    _logger.LogInformation("Linux protocol handler registered successfully");
                }
                else
                {
                    _logger.LogWarning("xdg-mime registration may have failed");
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "xdg-mime not available, .desktop file created but may need manual registration");
            }

            // Success here means the .desktop file was written; a failed or missing xdg-mime does
            // not change the result.
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to register Linux protocol handler");
            return false;
        }
    }

    private bool UnregisterLinuxProtocol()
    {
        try
        {
            var desktopFilePath = GetLinuxDesktopFilePath();

            if (File.Exists(desktopFilePath))
            {
                // Only the file is removed, and the xdg-mime default set during registration stays
                // in place. A file that is already gone still counts as success.
                File.Delete(desktopFilePath);
                _logger.LogInformation("Linux protocol handler unregistered");
            }

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to unregister Linux protocol handler");
            return false;
        }
    }

    #endregion

    #region Helper Methods

    /// <summary>
    /// Gets the path to the current executable.
    /// </summary>
    private static string GetExecutablePath()
    {
        // Try to get the process path first
        var path = Environment.ProcessPath;

        // Environment.ProcessPath can be null, so the entry assembly's Location is the fallback.
        // If that is unavailable as well, the result is an empty string.
        if (string.IsNullOrEmpty(path))
        {
            // Fallback to entry assembly location
            path = System.Reflection.Assembly.GetEntryAssembly()?.Location ?? string.Empty;
        }

        return path;
    }

    #endregion
}
