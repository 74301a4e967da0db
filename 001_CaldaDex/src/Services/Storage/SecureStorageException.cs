namespace CaldaDex.Services.Storage;

/// <summary>
/// Thrown when a secure storage operation fails
/// </summary>
public class SecureStorageException : Exception
{
    public SecureStorageException(string message) : base(message)
    {
    }

    public SecureStorageException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
