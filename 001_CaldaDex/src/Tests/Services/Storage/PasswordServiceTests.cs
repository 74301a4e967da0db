using CaldaDex.Services.Storage;

namespace CaldaDex.Tests.Services.Storage;

public class PasswordServiceTests
{
    /// <summary>
    /// What is encrypted with a password decrypts to the same text with that password.
    /// </summary>
    [Fact]
    public async Task Encrypt_Then_Decrypt_With_Same_Password_Returns_Plaintext()
    {
        var service = new PasswordService();
        const string plaintext = "{\"theme\":\"Dark\",\"secret\":\"SB7…ü\"}";

        var encrypted = await service.EncryptAsync(plaintext, "Correct-Horse-1");
        var decrypted = await service.DecryptAsync(encrypted, "Correct-Horse-1");

        Assert.Equal(plaintext, decrypted);
        Assert.DoesNotContain("Dark", System.Text.Encoding.UTF8.GetString(encrypted));
    }

    /// <summary>
    /// A wrong password is refused with InvalidPasswordException.
    /// </summary>
    [Fact]
    public async Task Decrypt_With_Wrong_Password_Throws_InvalidPasswordException()
    {
        var service = new PasswordService();
        var encrypted = await service.EncryptAsync("account data", "Correct-Horse-1");

        await Assert.ThrowsAsync<InvalidPasswordException>(() => service.DecryptAsync(encrypted, "Wrong-Horse-1"));
    }
}
