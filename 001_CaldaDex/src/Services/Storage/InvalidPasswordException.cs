namespace CaldaDex.Services.Storage;

/// <summary>
/// Thrown when data cannot be decrypted with the given password, or no password is available
/// </summary>
public class InvalidPasswordException : Exception
{
    public InvalidPasswordException(string message) : base(message)
    {
    }

    public InvalidPasswordException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
