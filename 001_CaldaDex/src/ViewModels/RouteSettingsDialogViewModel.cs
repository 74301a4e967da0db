/*
 * Edits one service group's route settings: path transforms, an optional JSON request template
 * with parameter-to-path mappings, and user-defined route parameters. The dialog UI and MCP tools
 * both drive it. The constructor loads state from the first non-proposed pricing option's
 * RouteConfig. After that, template edits re-validate the JSON and each mapping's path, and
 * collection and item change handlers keep EditorMappings and every mapping's name choices
 * current. Save rebuilds the transforms and the "Parameters" metadata on every non-proposed
 * option's RouteConfig, then notifies the service group and raises DialogResult with true; Cancel
 * raises it with false and writes nothing.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Text.Json;
using System.Text.Json.Nodes;
using CaldaDex.Controls.JsonEditor;
using CaldaDex.Models.Configuration;
using CaldaDex.Services.Mcp;
using CaldaDex.Services.Mcp.Attributes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ModelContextProtocol.Server;
using MappingInfo = CaldaDex.Controls.JsonEditor.MappingInfo;

namespace CaldaDex.ViewModels;

/// <summary>
/// ViewModel for the route settings dialog (transforms and JSON templates).
/// </summary>
[McpServerToolType]
public partial class RouteSettingsDialogViewModel : ViewModelBase, IMcpControllable
{
    /// <summary>
    /// Source and destination of all settings: PricingOptions are read once at construction and
    /// written back on Save.
    /// </summary>
    private readonly ServiceGroupViewModel _serviceGroup;

    /// <summary>
    /// Identifies this dialog as an MCP area nested under the "servers" area.
    /// </summary>
    public string McpAreaId => "dialog.route_settings";
    public string McpDescription => "Edit route transforms including path transforms and JSON templates";
    public string McpParentAreaId => "servers";

    // Summary properties for MCP
    [McpState("parameter_mappings_summary", "Current parameter mappings (parameterName -> jsonPath)")]
    public List<object> ParameterMappingsSummary => ParameterMappings
        .Select(m => new { m.ParameterName, m.JsonPath, m.IsValidPath })
        .Cast<object>()
        .ToList();

    /// <summary>
    /// Recomputed on every read, so MCP callers always see the current collection contents rather
    /// than a cached snapshot.
    /// </summary>
    [McpState("route_parameters_summary", "Current route parameters")]
    public List<object> RouteParametersSummary => RouteParameters
        .Select(p => new { p.Name, p.Type, p.DataType, p.Required, p.Description })
        .Cast<object>()
        .ToList();

    /// <summary>
    /// Event raised when dialog should close.
    /// </summary>
    public event EventHandler<bool>? DialogResult;

    /// <summary>
    /// Event raised to request scrolling to and focusing a specific path mapping.
    /// </summary>
    public event EventHandler<string>? FocusMappingRequested;

    #region Transform Properties

    /// <summary>
    /// On save, each non-blank path field becomes its own TransformConfig entry; on load, the last
    /// non-empty value found across the route's transforms wins.
    /// </summary>
    [ObservableProperty]
    [McpEditable("path_remove_prefix", "Path prefix to remove from requests")]
    private string _pathRemovePrefix = string.Empty;

    [ObservableProperty]
    [McpEditable("path_pattern", "Path pattern for matching")]
    private string _pathPattern = string.Empty;

    [ObservableProperty]
    [McpEditable("path_set", "Fixed path to set")]
    private string _pathSet = string.Empty;

    #endregion

    #region JSON Template Properties

    [ObservableProperty]
    [McpEditable("has_json_template_transform", "Whether JSON template transform is enabled")]
    private bool _hasJsonTemplateTransform;

    /// <summary>
    /// Switching the template off discards the template text and all mappings, so re-enabling
    /// starts from an empty template; clearing TemplateJson also resets validation to valid.
    /// </summary>
    partial void OnHasJsonTemplateTransformChanged(bool value)
    {
        if (!value)
        {
            TemplateJson = string.Empty;
            ParameterMappings.Clear();
        }
    }

    /// <summary>
    /// Every assignment, including loading and formatting, runs ValidateTemplate through
    /// OnTemplateJsonChanged.
    /// </summary>
    [ObservableProperty]
    [McpEditable("template_json", "JSON template content for request transformation")]
    private string _templateJson = string.Empty;

    private bool _isFormatting;

    partial void OnTemplateJsonChanged(string value)
    {
        ValidateTemplate();
    }

    [RelayCommand]
    [McpTool("format_template_json", "Format the JSON template with proper indentation")]
    public void FormatTemplateJson()
    {
        // A blank template is left untouched rather than parsed.
        if (string.IsNullOrWhiteSpace(TemplateJson))
            return;

        try
        {
            // Parses and re-serializes the document with indentation, so {"a":1} becomes a
            // multi-line object with each property on its own line.
            using var doc = JsonDocument.Parse(TemplateJson);
            var formatted = JsonSerializer.Serialize(doc, new JsonSerializerOptions
            {
                WriteIndented = true
            });
            // Assigning only when the text differs avoids a redundant validation pass when the
            // template is already formatted.
            if (formatted != TemplateJson)
            {
                _isFormatting = true;
                TemplateJson = formatted;
                _isFormatting = false;
            }
        }
        catch (JsonException)
        {
            // Don't format invalid JSON
        }
    }

    /// <summary>
    /// Holds at most one error, built from the first JsonException; an empty list means no markers.
    /// </summary>
    [ObservableProperty]
    private IEnumerable<JsonError> _templateValidationErrors = new List<JsonError>();

    [ObservableProperty]
    [McpState("is_template_valid", "Whether the JSON template is valid")]
    private bool _isTemplateValid = true;

    [ObservableProperty]
    [McpState("template_error_message", "Template validation error message")]
    private string _templateErrorMessage = string.Empty;

    private void ValidateTemplate()
    {
        // Whitespace-only or empty text counts as valid with no errors, matching Save, which
        // ignores a blank template.
        if (string.IsNullOrWhiteSpace(TemplateJson))
        {
            IsTemplateValid = true;
            TemplateValidationErrors = new List<JsonError>();
            TemplateErrorMessage = string.Empty;
            return;
        }

        try
        {
            var node = JsonNode.Parse(TemplateJson);
            IsTemplateValid = true;
            TemplateValidationErrors = new List<JsonError>();
            TemplateErrorMessage = string.Empty;
            // Mapping paths are rechecked only when the template parses; on a parse error each
            // mapping keeps its previous IsValidPath value.
            ValidateMappingPaths(node);
        }
        catch (JsonException ex)
        {
            IsTemplateValid = false;
            TemplateErrorMessage = ex.Message;

            var errors = new List<JsonError>();
            var lineNumber = ex.LineNumber ?? 0;
            var columnNumber = ex.BytePositionInLine ?? 0;

            errors.Add(new JsonError
            {
                LineNumber = Math.Max(1, (int)lineNumber + 1),
                ColumnNumber = (int)columnNumber,
                Message = ex.Message,
                Length = 1
            });

            TemplateValidationErrors = errors;
        }
    }

    /// <summary>
    /// A null node arises when the template is the literal null, so no path can be valid and every
    /// mapping is marked invalid.
    /// </summary>
    private void ValidateMappingPaths(System.Text.Json.Nodes.JsonNode? templateNode)
    {
        if (templateNode == null)
        {
            foreach (var mapping in ParameterMappings)
            {
                mapping.IsValidPath = false;
            }
            return;
        }

        foreach (var mapping in ParameterMappings)
        {
            // A mapping without a path can't point anywhere and is flagged invalid.
            if (string.IsNullOrWhiteSpace(mapping.JsonPath))
            {
                mapping.IsValidPath = false;
                continue;
            }

            mapping.IsValidPath = TryTraversePath(templateNode, mapping.JsonPath);
        }
    }

    /// <summary>
    /// Walks every segment except the last through nested objects. For template {"input":{"x":1}}:
    /// "input.prompt" is true because "input" is an object; "input.x.y" is false because "x" is a
    /// number; "missing.a" is true at the first absent name; and a one-segment path such as
    /// "prompt" is valid only when the root is an object. Arrays are not JsonObject, so paths
    /// through them fail.
    /// </summary>
    private static bool TryTraversePath(System.Text.Json.Nodes.JsonNode root, string jsonPath)
    {
        var parts = jsonPath.Split('.');
        var current = root;

        for (int i = 0; i < parts.Length - 1; i++)
        {
            var name = parts[i];
            if (current is not System.Text.Json.Nodes.JsonObject obj)
                return false;

            if (obj.ContainsKey(name))
            {
                // A property holding JSON null yields a null node, which the next check or the
                // final check rejects.
                current = obj[name]!;
            }
            else
            {
                // Name doesn't exist yet — valid, runtime will create it
                return true;
            }
        }

        // The final portion can be any property name (e.g. "input" in {"input": "{guid}"})
        return current is System.Text.Json.Nodes.JsonObject;
    }

    [ObservableProperty]
    private ObservableCollection<ParameterMappingViewModel> _parameterMappings = new();

    /// <summary>
    /// A new list is assigned each time so the editor binding sees a changed reference.
    /// </summary>
    [ObservableProperty]
    private IEnumerable<MappingInfo> _editorMappings = new List<MappingInfo>();

    public List<string> ParameterSourceTypes { get; } = ["query", "body"];

    /// <summary>
    /// Excludes "path"-type parameters, which LoadRouteParameters skips and Save regenerates from
    /// the route's match path.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<RouteParameterEditViewModel> _routeParameters = new();

    #endregion

    public RouteSettingsDialogViewModel(ServiceGroupViewModel serviceGroup)
    {
        _serviceGroup = serviceGroup;
        // Handlers are attached before loading, so items added during LoadFromServiceGroup get
        // PropertyChanged subscriptions and refresh the derived lists.
        ParameterMappings.CollectionChanged += OnParameterMappingsChanged;
        RouteParameters.CollectionChanged += OnRouteParametersChanged;
        LoadFromServiceGroup();
    }

    private void OnParameterMappingsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        UpdateEditorMappings();
        UpdateAvailableParameterNames();

        if (e.NewItems != null)
        {
            // New items are subscribed so edits to a mapping refresh the editor markers; removed
            // items are unsubscribed so they stop doing so.
            foreach (ParameterMappingViewModel item in e.NewItems)
            {
                item.PropertyChanged += OnMappingPropertyChanged;
            }
        }
        if (e.OldItems != null)
        {
            foreach (ParameterMappingViewModel item in e.OldItems)
            {
                item.PropertyChanged -= OnMappingPropertyChanged;
            }
        }
    }

    private void OnRouteParametersChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        UpdateAvailableParameterNames();

        if (e.NewItems != null)
        {
            foreach (RouteParameterEditViewModel item in e.NewItems)
                item.PropertyChanged += OnRouteParameterPropertyChanged;
        }
        if (e.OldItems != null)
        {
            foreach (RouteParameterEditViewModel item in e.OldItems)
                item.PropertyChanged -= OnRouteParameterPropertyChanged;
        }
    }

    private void OnRouteParameterPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only renaming a route parameter changes which names mappings can choose; edits to other
        // fields are ignored.
        if (e.PropertyName == nameof(RouteParameterEditViewModel.Name))
            UpdateAvailableParameterNames();
    }

    private void OnMappingPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        UpdateEditorMappings();
    }

    private void UpdateEditorMappings()
    {
        EditorMappings = ParameterMappings
            .Select(m => new MappingInfo
            {
                ParameterName = m.ParameterName,
                JsonPath = m.JsonPath
            })
            .ToList();
    }

    /// <summary>
    /// Builds each mapping's name choices: its own name first, then route parameter names not used
    /// by any mapping, compared case-insensitively. With route parameters [prompt, seed, steps] and
    /// mappings A=prompt and B=seed, A gets [prompt, steps] and B gets [seed, steps]. A mapping
    /// keeps its own name even if no route parameter has it.
    /// </summary>
    private void UpdateAvailableParameterNames()
    {
        var namesFromParams = RouteParameters.Select(p => p.Name).Where(n => !string.IsNullOrWhiteSpace(n)).ToList();
        var namesFromMappings = ParameterMappings.Select(m => m.ParameterName).Where(n => !string.IsNullOrWhiteSpace(n)).ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var mappingVm in ParameterMappings)
        {
            var available = new List<string>();

            // Keep this mapping's own parameter name and exclude names used by other mappings
            if (!string.IsNullOrWhiteSpace(mappingVm.ParameterName))
                available.Add(mappingVm.ParameterName);

            foreach (var name in namesFromParams)
            {
                // This check also collapses duplicate route parameter names that differ only in
                // case.
                if (available.Contains(name, StringComparer.OrdinalIgnoreCase))
                    continue;

                if (!namesFromMappings.Contains(name))
                    available.Add(name);
            }

            mappingVm.SyncAvailableNames(available);
        }
    }

    #region MCP Tools

    /// <summary>
    /// Add a parameter mapping for a JSON path.
    /// </summary>
    [McpTool("add_mapping_for_path", "Add a parameter mapping for a JSON path")]
    public void AddMappingForPath([McpParam("JSON dot-notation path")] string jsonPath)
    {
        // Check if a mapping for this path already exists
        var existingMapping = ParameterMappings.FirstOrDefault(m => m.JsonPath == jsonPath);
        // Paths are compared exactly (ordinal, case-sensitive), so at most one mapping is created
        // per path string; a repeat only re-focuses the existing one.
        if (existingMapping != null)
        {
            // Mapping already exists, just focus it
            FocusMappingRequested?.Invoke(this, jsonPath);
            return;
        }

        // Get parameter name from path (e.g., "input.prompt" -> "prompt")
        var paramName = jsonPath.Contains('.') ? jsonPath.Split('.').Last() : jsonPath;

        var newMapping = new ParameterMappingViewModel(paramName, jsonPath);
        ParameterMappings.Add(newMapping);
        // The event is raised after Add so the view can find the new row.
        FocusMappingRequested?.Invoke(this, jsonPath);
    }

    /// <summary>
    /// Add a named parameter mapping that maps an API parameter name to a JSON path.
    /// </summary>
    [McpTool("add_named_mapping", "Add a parameter mapping with a custom name and JSON path")]
    public void AddNamedMapping(
        [McpParam("API parameter name (e.g., 'prompt')")] string parameterName,
        [McpParam("JSON dot-notation path in the template")] string jsonPath)
    {
        var existingMapping = ParameterMappings.FirstOrDefault(m => m.JsonPath == jsonPath);
        // For an existing path, the mapping is renamed in place rather than duplicated.
        if (existingMapping != null)
        {
            // Update the parameter name for an existing mapping at this path
            existingMapping.ParameterName = parameterName;
            return;
        }

        var newMapping = new ParameterMappingViewModel(parameterName, jsonPath);
        ParameterMappings.Add(newMapping);
    }

    /// <summary>
    /// Focus/highlight a specific mapping.
    /// </summary>
    public void FocusMapping(string jsonPath)
    {
        FocusMappingRequested?.Invoke(this, jsonPath);
    }

    #endregion

    #region Commands

    private void LoadFromServiceGroup()
    {
        // Only the first non-proposed option is read, even though Save writes to all of them; if
        // it has no RouteConfig, every field keeps its default.
        var pricingOption = _serviceGroup.PricingOptions.FirstOrDefault(p => !p.IsProposed);
        if (pricingOption?.RouteConfig == null)
            return;

        var route = pricingOption.RouteConfig;

        // Load route parameters
        LoadRouteParameters(route);

        var transforms = route.Transforms;
        if (transforms == null || transforms.Count == 0)
        {
            // The name choices are still refreshed because route parameters were loaded above.
            UpdateAvailableParameterNames();
            return;
        }

        // Each saved transform carries one kind of setting, so the kinds are gathered across
        // entries; a repeated kind overwrites the earlier value.
        foreach (var transform in transforms)
        {
            if (!string.IsNullOrEmpty(transform.PathRemovePrefix))
                PathRemovePrefix = transform.PathRemovePrefix;

            if (!string.IsNullOrEmpty(transform.PathPattern))
                PathPattern = transform.PathPattern;

            if (!string.IsNullOrEmpty(transform.PathSet))
                PathSet = transform.PathSet;

            if (!string.IsNullOrEmpty(transform.JsonTemplateContent))
            {
                // Enabling first avoids the clear in OnHasJsonTemplateTransformChanged wiping the
                // template assigned next.
                HasJsonTemplateTransform = true;
                TemplateJson = transform.JsonTemplateContent;
                ValidateTemplate();

                // Mappings are read only from a transform that also carries template content.
                if (!string.IsNullOrEmpty(transform.JsonTemplateMapping))
                {
                    ParseParameterMappings(transform.JsonTemplateMapping);
                }
            }
        }

        UpdateAvailableParameterNames();
    }

    private void LoadRouteParameters(RouteConfig route)
    {
        RouteParameters.Clear();

        // Metadata "Parameters" holds a JSON array of RouteParameterInfo; a missing or empty entry
        // leaves the list empty.
        if (!route.Metadata.TryGetValue("Parameters", out var paramsJson) || string.IsNullOrEmpty(paramsJson))
            return;

        try
        {
            var parameters = JsonSerializer.Deserialize<List<RouteParameterInfo>>(paramsJson, BrileVoConfiguration.SerializerOptions);
            if (parameters == null)
                return;

            foreach (var param in parameters)
            {
                // Skip "path" type parameters — they're auto-detected from the route pattern at save time
                if (string.Equals(param.Type, "path", StringComparison.OrdinalIgnoreCase))
                    continue;

                RouteParameters.Add(new RouteParameterEditViewModel(
                    param.Name,
                    param.Type,
                    param.DataType,
                    param.Required,
                    param.Description,
                    param.DefaultValue,
                    param.Example));
            }
        }
        catch (JsonException)
        {
            // If deserialization fails, start with empty list
        }
    }

    /// <summary>
    /// Parses "name=path" pairs separated by commas: "prompt=input.prompt, seed=options.seed"
    /// yields two mappings. Splitting on the first '=' keeps any further '=' in the path; empty
    /// entries are dropped, and entries without '=' are silently discarded.
    /// </summary>
    private void ParseParameterMappings(string mappingStr)
    {
        ParameterMappings.Clear();

        var pairs = mappingStr.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var pair in pairs)
        {
            var parts = pair.Split('=', 2);
            if (parts.Length == 2)
            {
                var paramName = parts[0].Trim();
                var jsonPath = parts[1].Trim();
                ParameterMappings.Add(new ParameterMappingViewModel(paramName, jsonPath));
            }
        }
    }

    [RelayCommand]
    [Description("Remove a parameter mapping")]
    private void RemoveParameterMapping(ParameterMappingViewModel mapping)
    {
        // Removal fires OnParameterMappingsChanged, which unsubscribes the item and refreshes the
        // editor and name lists.
        ParameterMappings.Remove(mapping);
    }

    [McpTool("remove_parameter_mapping_by_name", "Remove a parameter mapping by parameter name")]
    public void RemoveParameterMappingByName(
        [McpParam("Parameter name to remove")] string parameterName)
    {
        // Only the first case-insensitive match is removed; an unknown name does nothing.
        var mapping = ParameterMappings.FirstOrDefault(m =>
            string.Equals(m.ParameterName, parameterName, StringComparison.OrdinalIgnoreCase));
        if (mapping != null)
            ParameterMappings.Remove(mapping);
    }

    [RelayCommand]
    [McpTool("add_route_parameter", "Add a new route parameter")]
    private void AddRouteParameter()
    {
        // A new parameter starts unnamed; Save skips unnamed parameters, so it is not saved until
        // it is given a name.
        RouteParameters.Add(new RouteParameterEditViewModel());
    }

    [RelayCommand]
    [Description("Remove a route parameter")]
    private void RemoveRouteParameter(RouteParameterEditViewModel parameter)
    {
        RouteParameters.Remove(parameter);
    }

    [McpTool("remove_route_parameter_by_name", "Remove a route parameter by name")]
    public void RemoveRouteParameterByName(
        [McpParam("Parameter name to remove")] string name)
    {
        // Removes only the first case-insensitive match; an unknown name does nothing.
        var param = RouteParameters.FirstOrDefault(p =>
            string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        if (param != null)
            RouteParameters.Remove(param);
    }

    [RelayCommand]
    [McpTool("save_route_settings", "Save route settings changes")]
    private void Save()
    {
        // Validate template if JSON template transform is enabled
        if (HasJsonTemplateTransform && !string.IsNullOrWhiteSpace(TemplateJson) && !IsTemplateValid)
        {
            // Don't save if template is invalid
            return;
        }

        // Apply transforms to all non-proposed pricing options (paid and free)
        var allOptions = _serviceGroup.PricingOptions.Where(p => !p.IsProposed);
        foreach (var pricingOption in allOptions)
        {
            // Options without a RouteConfig are skipped rather than given a new one.
            if (pricingOption.RouteConfig == null)
                continue;

            ApplyTransformsToRoute(pricingOption.RouteConfig);
            ApplyParametersToRoute(pricingOption.RouteConfig);
        }

        // The service group is notified before the close event so it reflects the new routes
        // first.
        _serviceGroup.OnRouteChanged();
        DialogResult?.Invoke(this, true);
    }

    private void ApplyTransformsToRoute(RouteConfig route)
    {
        // The whole transform list is replaced, so any transform data not held in this dialog's
        // properties is dropped. Entries are added in the order prefix, pattern, set, then
        // template.
        route.Transforms.Clear();

        if (!string.IsNullOrWhiteSpace(PathRemovePrefix))
        {
            route.Transforms.Add(new TransformConfig { PathRemovePrefix = PathRemovePrefix });
        }

        if (!string.IsNullOrWhiteSpace(PathPattern))
        {
            route.Transforms.Add(new TransformConfig { PathPattern = PathPattern });
        }

        if (!string.IsNullOrWhiteSpace(PathSet))
        {
            route.Transforms.Add(new TransformConfig { PathSet = PathSet });
        }

        if (HasJsonTemplateTransform && !string.IsNullOrWhiteSpace(TemplateJson))
        {
            // Incomplete mappings are skipped; the rest are joined with commas, the separator
            // ParseParameterMappings splits on, using each mapping's string form.
            var mappingStr = string.Join(",", ParameterMappings
                .Where(m => !string.IsNullOrWhiteSpace(m.ParameterName) && !string.IsNullOrWhiteSpace(m.JsonPath))
                .Select(m => $"{m}"));

            route.Transforms.Add(new TransformConfig
            {
                JsonTemplateContent = TemplateJson,
                JsonTemplateMapping = string.IsNullOrEmpty(mappingStr) ? null : mappingStr
            });
        }
    }

    private void ApplyParametersToRoute(RouteConfig route)
    {
        // Auto-detect path parameters: segments wrapped in {} that aren't wildcards (**)
        var detectedPathParams = new List<RouteParameterInfo>();
        // For "/v1/{model}/run/{**rest}", the segments are "", "v1", "{model}", "run" and
        // "{**rest}"; "{model}" produces a required string path parameter named "model", and the
        // catch-all "{**rest}" is skipped.
        var path = route.Match.Path ?? string.Empty;
        var segments = path.Split('/');

        foreach (var segment in segments)
        {
            if (segment.StartsWith('{') && segment.EndsWith('}'))
            {
                var paramName = segment.Trim('{', '}');
                if (paramName.StartsWith("**"))
                    continue;

                detectedPathParams.Add(new RouteParameterInfo
                {
                    Name = paramName,
                    Type = "path",
                    DataType = "string",
                    Required = true,
                    Description = $"Path parameter: {paramName}"
                });
            }
        }

        // Collect user-defined parameters (editor-defined, not auto-detected)
        var allParams = new List<RouteParameterInfo>();
        // Detected path parameters come first, followed by named editor parameters in their list
        // order.
        allParams.AddRange(detectedPathParams);

        foreach (var param in RouteParameters)
        {
            if (string.IsNullOrWhiteSpace(param.Name))
                continue;

            allParams.Add(new RouteParameterInfo
            {
                Name = param.Name,
                Type = param.Type,
                DataType = param.DataType,
                Required = param.Required,
                Description = param.Description,
                DefaultValue = param.DefaultValue,
                Example = param.Example
            });
        }

        if (allParams.Count > 0)
        {
            // This replaces any earlier value, so parameters removed in the dialog disappear from
            // the stored JSON.
            route.Metadata["Parameters"] = System.Text.Json.JsonSerializer.Serialize(allParams, BrileVoConfiguration.SerializerOptions);
        }
        else
        {
            // When there are no parameters, the key is removed entirely rather than stored as an
            // empty array.
            route.Metadata.Remove("Parameters");
        }
    }

    [RelayCommand]
    [McpTool("cancel_route_settings", "Cancel without saving")]
    private void Cancel()
    {
        // Edits live only in this view model, so cancelling leaves every RouteConfig unchanged.
        DialogResult?.Invoke(this, false);
    }

    #endregion
}
