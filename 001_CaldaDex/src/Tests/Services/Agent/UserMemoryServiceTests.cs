using CaldaDex.Services.Agent;

namespace CaldaDex.Tests.Services.Agent;

public class UserMemoryServiceTests
{
    /// <summary>
    /// A saved fact is in the file under ApplicationData/CaldaDex, a new service reads it back,
    /// and it goes into the agent's prompt.
    /// </summary>
    [Fact]
    public async Task Saved_Memory_Is_Read_Back_And_Put_In_Prompt()
    {
        // ApplicationData must exist, or GetFolderPath answers "".
        var dir = Directory.CreateTempSubdirectory("memtest-").FullName;
        var oldXdg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        var oldAppData = Environment.GetEnvironmentVariable("APPDATA");
        // ApplicationData is XDG_CONFIG_HOME on Linux and APPDATA on Windows; the service takes
        // its path when it is created.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
        Environment.SetEnvironmentVariable("APPDATA", dir);
        try
        {
            var first = new UserMemoryService();
            var second = new UserMemoryService();
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", oldXdg);
            Environment.SetEnvironmentVariable("APPDATA", oldAppData);

            await first.SaveAsync("user_name", "Ana");
            Assert.True(File.Exists(Path.Combine(dir, "CaldaDex", "user_memory.json")));

            await second.LoadAsync();
            var entry = Assert.Single(await second.GetAllAsync());
            Assert.Equal(("user_name", "Ana"), (entry.Key, entry.Value));
            Assert.Contains("user_name: Ana", second.BuildPromptSection());
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", oldXdg);
            Environment.SetEnvironmentVariable("APPDATA", oldAppData);
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
    }

    /// <summary>
    /// With nothing remembered the prompt gets no memory section at all.
    /// </summary>
    [Fact]
    public void Prompt_Section_Is_Empty_Without_Memories()
    {
        Assert.Equal("", new UserMemoryService().BuildPromptSection());
    }
}
