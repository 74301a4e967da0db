/*
 * Builds the display state for an access token dialog from a BrileVoAccess record. It copies the
 * service name, server URL and encoded token, then URL-decodes the token and parses it as JSON
 * with the Kiota JSON parser into an AccessToken to read the nested route id and expiration. All
 * of this happens once, in the constructor. The usage instructions are composed last so they can
 * embed the route id that decoding produced. The fields are observable and exposed as MCP state,
 * and Close only raises RequestClose for whichever view subscribes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.Kiota.Serialization.Json;
using Microsoft.Kiota.Abstractions.Serialization;
using ModelContextProtocol.Server;
using System.ComponentModel;
using System.Text;
using System.Web;
using CaldaDex.Models.Access;
using CaldaDex.Services.Mcp;
using CaldaDex.Services.Mcp.Attributes;
using ServerClients.Models;

namespace CaldaDex.ViewModels.Dialogs;

/// <summary>
/// Simple view model for displaying access token information in the UseAccessTokenDialog.
/// Route and expiration details are decoded from the encoded access token data.
/// </summary>
[McpServerToolType]
public partial class UseAccessTokenDialogViewModel : ViewModelBase, IMcpControllable
{
    public string McpAreaId => "dialog.use_access_token";
    public string McpDescription => "Display access token details and usage instructions";
    public string McpParentAreaId => "access";

    /// <summary>
    /// Each [ObservableProperty] field generates a public property such as ServiceName that raises
    /// change notifications. The constructor assigns through those properties rather than the
    /// fields.
    /// </summary>
    [ObservableProperty]
    [McpState("service_name", "Name of the service")]
    private string _serviceName = string.Empty;

    [ObservableProperty]
    [McpState("server_url", "Server URL for API requests")]
    private string _serverUrl = string.Empty;

    [ObservableProperty]
    [McpState("route_id", "Route identifier for the token")]
    private string _routeId = string.Empty;

    /// <summary>
    /// Stays at default(DateTime) when the token decodes but has no expiration timestamp, or lacks
    /// the nested entity.
    /// </summary>
    [ObservableProperty]
    [McpState("expires_at", "Token expiration time")]
    private DateTime _expiresAt;

    [ObservableProperty]
    [McpState("encoded_access_token", "URL-encoded access token for API requests")]
    private string _encodedAccessToken = string.Empty;

    [ObservableProperty]
    [McpState("usage_instructions", "Instructions for using the access token")]
    private string _usageInstructions = string.Empty;

    private readonly ILogger<UseAccessTokenDialogViewModel>? _logger;

    public UseAccessTokenDialogViewModel(BrileVoAccess access, ILogger<UseAccessTokenDialogViewModel>? logger = null)
    {
        _logger = logger;
        
        // Set initial values from the access model
        ServiceName = access.ServiceName;
        ServerUrl = access.ServerUrl;
        EncodedAccessToken = access.EncodedAccessToken;
        
        // Decode the access token to extract RouteId and ExpiresAt
        try
        {
            string decodedToken = HttpUtility.UrlDecode(access.EncodedAccessToken);
            using var memoryStream = new MemoryStream(Encoding.UTF8.GetBytes(decodedToken));
            var parseNodeFactory = new JsonParseNodeFactory();
            // Blocks on the async parse because a constructor cannot await.
            IParseNode rootParseNode = parseNodeFactory.GetRootParseNodeAsync("application/json", memoryStream).GetAwaiter().GetResult();
            
            var accessToken = rootParseNode.GetObjectValue(AccessToken.CreateFromDiscriminatorValue);
            
            // Both SignableEntity levels must be present. Otherwise RouteId keeps its empty string
            // and ExpiresAt its default, with no error logged.
            if (accessToken?.SignableEntity?.SignableEntity != null)
            {
                var grantedAccessToken = accessToken.SignableEntity.SignableEntity;
                // A missing route id becomes "Unknown", which then appears in the example URLs of
                // the usage instructions.
                RouteId = grantedAccessToken.RouteId ?? "Unknown";
                
                // Extract expiration timestamps from decoded token
                if (grantedAccessToken.ExpirationUnixTimeStamp.HasValue)
                {
                    // Tracing the threshold check below: 1700000000 is not above it, so it is read
                    // as seconds. 1700000000000 is above it, so it is read as milliseconds. Both
                    // give the same UTC moment.
                    long expirationTime = (long)grantedAccessToken.ExpirationUnixTimeStamp.Value;
                    // Check if it's a Unix timestamp in seconds or milliseconds
                    if (expirationTime > 4102444800L)
                    {
                        // It's in milliseconds
                        ExpiresAt = DateTimeOffset.FromUnixTimeMilliseconds(expirationTime).UtcDateTime;
                    }
                    else
                    {
                        // It's in seconds
                        ExpiresAt = DateTimeOffset.FromUnixTimeSeconds(expirationTime).UtcDateTime;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure in URL decoding, JSON parsing or timestamp conversion lands here, so the
            // dialog still opens.
            _logger?.LogError(ex, "Failed to decode access token");
            // Overwrites any route id already set, so the instructions show "Error decoding" in
            // the URL.
            RouteId = "Error decoding";
            // Shows the current time as the expiry, so a failed decode displays as already
            // expiring rather than as the DateTime minimum.
            ExpiresAt = DateTime.UtcNow;
        }
        
        // Build usage instructions
        UsageInstructions = $@"To use this access token, include it in the 'brilevo' HTTP header when making requests.

Example (curl):
curl -H ""brilevo: {EncodedAccessToken}"" \
     {ServerUrl}/{RouteId}/your-endpoint

Example (JavaScript fetch):
fetch('{ServerUrl}/{RouteId}/your-endpoint', {{
  headers: {{ 'brilevo': '{EncodedAccessToken}' }}
}})";
    }
    
    /// <summary>
    /// Event to request dialog closure
    /// </summary>
    public event Action? RequestClose;
    
    /// <summary>
    /// Command to close the dialog
    /// </summary>
    [RelayCommand]
    [Description("Close the access token dialog")]
    private void Close()
    {
        // Does nothing when no view has subscribed.
        RequestClose?.Invoke();
    }
}
