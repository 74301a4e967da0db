/*
 * Drives a dialog view model through the MCP tool layer, as an MCP client would. A stub navigation
 * service makes the dialog the current page, and the discovery service looks fields and commands
 * up on it by their MCP names. McpContextTools sits on top of discovery and returns its outcome as
 * a JSON string, which the tests search for fragments.
 */
using Avalonia.Headless.XUnit;
using CaldaDex.Services;
using CaldaDex.Services.Mcp;
using CaldaDex.ViewModels;
using CaldaDex.ViewModels.Dialogs;

namespace CaldaDex.Tests.Services.Mcp;

public class McpToolDiscoveryServiceTests
{
    /// <summary>
    /// An MCP client sets a field and invokes a command by their MCP names on the current page.
    /// </summary>
    [AvaloniaFact]
    public async Task Field_Is_Set_And_Command_Invoked_By_Name()
    {
        var vm = new AddExternalAccountDialogViewModel();
        // The discovery service finds the dialog through the navigation's CurrentPage, which is
        // the view model built just above.
        var discovery = new McpToolDiscoveryService(new PageNavigation(vm));
        var tools = new McpContextTools(discovery, new NoStepFeedback());

        // On failure SetFieldValue returns false and fills error, which then serves as the
        // assertion message.
        Assert.True(discovery.SetFieldValue("dialog.add_external_account", "public_key", "not-a-key", out var error), error);
        Assert.Equal("not-a-key", vm.PublicKey);

        var result = await tools.InvokeCommand("dialog.add_external_account", "add_external_account");

        Assert.Contains("\"success\":true", result);
        // The command ran: it validated the key set above.
        Assert.StartsWith("Invalid Stellar public key", vm.ErrorMessage);
    }

    /// <summary>
    /// A command whose method returns a plain Task reports no result value.
    /// </summary>
    [AvaloniaFact]
    public async Task Void_Async_Command_Reports_No_Result()
    {
        // A fresh view model with no key set, so only the shape of the JSON result is checked, not
        // what the command did.
        var tools = new McpContextTools(new McpToolDiscoveryService(new PageNavigation(new AddExternalAccountDialogViewModel())), new NoStepFeedback());

        var result = await tools.InvokeCommand("dialog.add_external_account", "add_external_account");

        Assert.Contains("\"result\":null", result);
    }

    /// <summary>
    /// Navigation stub whose CurrentPage is the page it was given; every other member returns a
    /// fixed value or does nothing, and no event is ever raised.
    /// </summary>
    private sealed class PageNavigation(ViewModelBase page) : INavigationService
    {
        public ViewModelBase? CurrentPage => page;
        public bool CanGoBack => false;
        public string Title => "";
        public event EventHandler<ViewModelBase>? CurrentPageChanged;
        public event EventHandler<string>? TitleChanged;
        public event EventHandler<bool>? CanGoBackChanged;
        public event EventHandler<bool>? HideRefreshChanged;
        public void NavigateTo(ViewModelBase page, string title) { }
        public void NavigateToMainPage(ViewModelBase page, string title) { }
        public bool GoBack() => false;
        public void ClearStack() { }
        public void NavigateToFlowOrigin() { }
        public void SetFlowOrigin(ViewModelBase originPage, string originTitle) { }
        public void ClearFlowOrigin() { }
    }

    /// <summary>
    /// Step feedback that completes at once, so invoking a command never waits on a display.
    /// </summary>
    private sealed class NoStepFeedback : IStepFeedbackService
    {
        public Task ShowStepAsync(string description, int currentStep, int totalSteps) => Task.CompletedTask;
    }
}
