using CaldaDex.Services.Mcp;

namespace CaldaDex.Tests.Services.Mcp;

public class McpWindowTypeRegistryTests
{
    /// <summary>
    /// [McpState] fields and [McpTool] methods of a view model become its window type's state and
    /// commands, under the attributes' names.
    /// </summary>
    [Fact]
    public void State_And_Tool_Members_Are_Discovered()
    {
        var ssh = McpWindowTypeRegistry.GetAllWindowTypes().Single(w => w.TypeId == "dialog.ssh_session");

        Assert.Contains(ssh.StateProperties, s => s.Name == "ssh_command" && s.Type == "string");
        var copy = Assert.Single(ssh.Commands, c => c.Name == "copy_ssh_command");
        Assert.Equal("Copy the SSH command to clipboard", copy.Description);
    }

    /// <summary>
    /// [McpEditable] fields become the window type's editable fields.
    /// </summary>
    [Fact]
    public void Editable_Members_Are_Discovered()
    {
        var withdraw = McpWindowTypeRegistry.GetAllWindowTypes().Single(w => w.TypeId == "dialog.withdraw");

        Assert.Contains(withdraw.EditableFields, f => f.Name == "withdrawal_amount" && f.Type == "decimal");
    }

    /// <summary>
    /// One entry per area id, so the discovery service's lookup can be built.
    /// </summary>
    [Fact]
    public void Each_Area_Id_Appears_Once()
    {
        var ids = McpWindowTypeRegistry.GetAllWindowTypes().Select(w => w.TypeId.ToLowerInvariant()).ToList();

        Assert.NotEmpty(ids);
        Assert.Equal(ids.Count, ids.Distinct().Count());
    }
}
