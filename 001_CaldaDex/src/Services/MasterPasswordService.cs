using System;
using Microsoft.Extensions.Logging;

namespace CaldaDex.Services;

/// <summary>
/// Event data raised when the master password state changes
/// </summary>
public class MasterPasswordChangedEventArgs : EventArgs
{
    /// <summary>
    /// Whether a master password is currently set in memory
    /// </summary>
    public bool HasPassword { get; }
    
    public MasterPasswordChangedEventArgs(bool hasPassword)
    {
        HasPassword = hasPassword;
    }
}

/// <summary>
/// Service for securely managing master password in memory during application session
/// </summary>
public class MasterPasswordService : IMasterPasswordService, IDisposable
{
    private readonly ILogger<MasterPasswordService> _logger;
    private System.Security.SecureString? _masterPassword;
    
    /// <summary>
    /// SetMasterPassword never stores an empty value, so in practice this reports whether a
    /// password has been set and not yet cleared.
    /// </summary>
    public bool HasMasterPassword => _masterPassword != null && _masterPassword.Length > 0;
    
    public event EventHandler<MasterPasswordChangedEventArgs>? MasterPasswordChanged;

    public MasterPasswordService(ILogger<MasterPasswordService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Set the master password for the current session using SecureString
    /// </summary>
    /// <param name="masterPassword">Master password to store in memory</param>
    public void SetMasterPassword(string masterPassword)
    {
        // The argument is checked before the disposed state. An empty value on a disposed instance
        // therefore throws ArgumentException, not ObjectDisposedException.
        if (string.IsNullOrEmpty(masterPassword))
        {
            throw new ArgumentException("Master password cannot be null or empty", nameof(masterPassword));
        }

        if (_disposed) throw new ObjectDisposedException(nameof(MasterPasswordService));

        // Replacing a password raises MasterPasswordChanged twice: first with false from this
        // clear, then with true below.
        ClearMasterPassword();
        _masterPassword = new System.Security.SecureString();
        foreach (char c in masterPassword)
        {
            _masterPassword.AppendChar(c);
        }
        // Once read-only, the value cannot be edited in place. Every change has to go through a
        // new SecureString.
        _masterPassword.MakeReadOnly();
        _logger.LogDebug("Master password set for current session using SecureString");
        MasterPasswordChanged?.Invoke(this, new MasterPasswordChangedEventArgs(true));
    }

    /// <summary>
    /// Get the stored master password from SecureString
    /// </summary>
    /// <returns>Master password or null if not set</returns>
    public string? GetMasterPassword()
    {
        if (_disposed) throw new ObjectDisposedException(nameof(MasterPasswordService));
        if (_masterPassword == null || _masterPassword.Length == 0)
        {
            return null;
        }

        IntPtr valuePtr = IntPtr.Zero;
        try
        {
            // The returned string is an ordinary managed copy. Only this unmanaged buffer is
            // zeroed and freed here.
            valuePtr = System.Runtime.InteropServices.Marshal.SecureStringToGlobalAllocUnicode(_masterPassword);
            return System.Runtime.InteropServices.Marshal.PtrToStringUni(valuePtr);
        }
        finally
        {
            if (valuePtr != IntPtr.Zero)
            {
                System.Runtime.InteropServices.Marshal.ZeroFreeGlobalAllocUnicode(valuePtr);
            }
        }
    }

    /// <summary>
    /// Clear the master password from memory and secure SecureString
    /// </summary>
    public void ClearMasterPassword()
    {
        // This does nothing, and raises no event, when no password is held. It is not blocked
        // after Dispose.
        if (_masterPassword != null)
        {
            _masterPassword.Dispose();
            _masterPassword = null;
            _logger.LogDebug("Master password cleared from memory");
            MasterPasswordChanged?.Invoke(this, new MasterPasswordChangedEventArgs(false));
        }
    }

    private bool _disposed = false;

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// The password is released only on the disposing path. A second call does nothing.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!_disposed)
        {
            if (disposing)
            {
                ClearMasterPassword();
            }
            _disposed = true;
        }
    }
}
