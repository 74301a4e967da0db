using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using CaldaDex.Models.Configuration;
using CaldaDex.Views.Dialogs;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CaldaDex.ViewModels
{
    public partial class ServiceGroupViewModel : ObservableObject
    {
        [ObservableProperty]
        private string _serviceId = string.Empty;

        [ObservableProperty]
        private string _serviceName = string.Empty;

        [ObservableProperty]
        private string _backendUrl = string.Empty;

        [ObservableProperty]
        private bool _isExpanded = false;

        [ObservableProperty]
        private bool _hasOverlay;

        [ObservableProperty]
        private bool _isServiceSpecific;

        [ObservableProperty]
        private bool _isHidden;

        [ObservableProperty]
        private bool _lockedForEditing = true;

        [ObservableProperty]
        private bool _isReadOnly;

        [ObservableProperty]
        private ObservableCollection<PricingOptionViewModel> _pricingOptions = new();

        private readonly ServiceConfigurationViewModel _parent;

        public string EditButtonText => LockedForEditing ? "Edit" : "Done";
        
        // Properties for UI binding
        public string DisplayName => ServiceName;
        public int PricingOptionCount => PricingOptions.Count(p => !p.IsProposed);
        /// <summary>
        /// For example, one option gives "1 pricing option available" and three give "3 pricing
        /// options available".
        /// </summary>
        public string Summary => $"{PricingOptionCount} pricing option{(PricingOptionCount == 1 ? "" : "s")} available";

        private void UpdateProposedPricingOption()
        {
            // The proposed option is a template for the next tier and is never counted as a real
            // option. Only the first proposed entry is used.
            var actualPricingOptions = PricingOptions.Where(p => !p.IsProposed).ToList();
            var proposedOption = PricingOptions.FirstOrDefault(p => p.IsProposed);

            // With no real options, no template exists. An existing proposed option is left as it
            // is.
            if (actualPricingOptions.Count > 0)
            {
                var last = actualPricingOptions.Last();
                if (proposedOption == null)
                {
                    // Add proposed option
                    var clonedRoute = _parent.CloneRoute(last.RouteConfig);
                    // The proposed option works on a cloned route, so editing it cannot alter the
                    // last real option's route.
                    var proposed = new PricingOptionViewModel(clonedRoute.RouteId, clonedRoute, this)
                    {
                        Name = "New Pricing Option", // Uses default if not changed
                        IsProposed = true
                    };
                    PricingOptions.Add(proposed);
                }
                else
                {
                    // Update proposed option to match last actual option
                    UpdateProposedOptionFromTemplate(proposedOption, last);
                }
            }
            else
            {
                // No actual pricing options - don't auto-create a proposed option
                // The UI will show the "Add Pricing Option" button instead
            }
        }

        private void UpdateProposedOptionFromTemplate(PricingOptionViewModel proposed, PricingOptionViewModel template)
        {
            // Update all properties to match the template
            proposed.SelectedFundsRecipient = template.SelectedFundsRecipient;
            proposed.SelectedCurrency = template.SelectedCurrency;
            proposed.DurationMinutes = template.DurationMinutes;
            proposed.Price = template.Price;
            proposed.DurationUnit = template.DurationUnit;
            
            // Reset the proposed name to the default
            proposed.Name = "New Pricing Option";

            // Important: Update rate limit strategies too
            proposed.RateLimitStrategies.Clear();
            foreach (var strategy in template.RateLimitStrategies)
            {
                // Each strategy is rebuilt from its config so the proposed option owns separate
                // instances that are bound to it.
                var clonedStrategy = new RateLimiterStrategyViewModel(strategy.ToRateLimiterStrategyConfig(), proposed);
                proposed.RateLimitStrategies.Add(clonedStrategy);
            }
        }

        public ServiceGroupViewModel(string serviceId, string serviceName, string backendUrl, ServiceConfigurationViewModel parent)
        {
            _serviceId = serviceId;
            _serviceName = serviceName;
            _backendUrl = backendUrl;
            _parent = parent;
            
            // Initialize the collection
            PricingOptions = new ObservableCollection<PricingOptionViewModel>();
        }

        partial void OnServiceNameChanged(string value)
        {
            // Keep the route descriptions in step with the service name
            foreach (var pricingOption in PricingOptions.Where(p => !p.IsProposed))
            {
                // The description of every real route follows the service name, and the proposed
                // option is skipped. The parent is notified even when the group has no options.
                pricingOption.RouteConfig.Metadata["Description"] = value;
            }
            _parent.OnRouteChanged();
        }

        partial void OnLockedForEditingChanged(bool value)
        {
            foreach (var pricingOption in PricingOptions)
            {
                // Each option's overlay visibility depends on the lock state, so all of them must
                // re-evaluate.
                pricingOption.NotifyShowProposedOverlayChanged();
            }
            // EditButtonText is computed, so it needs an explicit notification.
            OnPropertyChanged(nameof(EditButtonText));
        }

        [RelayCommand]
        public void ToggleExpanded()
        {
            IsExpanded = !IsExpanded;
        }
        
        public void OnRouteChanged()
        {
            // Propagate notification to parent configuration
            _parent.OnRouteChanged();
        }
        
        public BrileVoConfiguration? GetConfiguration()
        {
            // Get configuration from parent
            return _parent.CurrentConfiguration;
        }
        
        [RelayCommand]
        public void AddPricingOption()
        {
            // For example, ServiceId "Weather" gives the path "/api/weather".
            var path = $"/api/{ServiceId.ToLower()}";
            _parent.AddDefaultRoute(ServiceId, ServiceName, path, "New pricing option");
        }

        public void RefreshSummary()
        {
            // Update proposed pricing option to reflect changes
            UpdateProposedPricingOption();
            
            // Both counts are computed, so they need explicit notifications after the collection
            // changes. UpdateProposedPricingOption runs first so that the notifications follow any
            // template it adds.
            OnPropertyChanged(nameof(PricingOptionCount));
            OnPropertyChanged(nameof(Summary));
            // The group counts as hidden if any real option has Hidden set to "true", ignoring
            // case. A missing key or any other value counts as visible.
            IsHidden = PricingOptions.Where(p => !p.IsProposed).Any(p => p.RouteConfig.Metadata.TryGetValue("Hidden", out var hiddenStr) && string.Equals(hiddenStr, "true", StringComparison.OrdinalIgnoreCase));
        }
        
        public void OnPricingOptionRemoved()
        {
            // Refresh the service display after a pricing option has been removed
            RefreshSummary();
            
            // Also notify parent to refresh the display
            _parent.OnRouteChanged();
        }
        
        public void RemovePricingOption(string routeId)
        {
            // Forward to parent to remove the route
            _parent.RemoveRouteCommand.Execute(routeId);
            
            // Remove from local collection
            var pricingOption = PricingOptions.FirstOrDefault(p => p.RouteId == routeId);
            if (pricingOption != null)
            {
                // The parent handles the configuration, and the option is also taken out of the
                // local collection here so the counts refresh straight away.
                PricingOptions.Remove(pricingOption);
                RefreshSummary();
            }
        }

        [RelayCommand]
        private async Task ShowAddNewPricingTierDialog()
        {
            // Find the proposed option that was set up in UpdateProposedPricingOption
            var proposedOption = PricingOptions.FirstOrDefault(p => p.IsProposed);
            // There is no template until at least one real option exists.
            if (proposedOption == null) return;

            await _parent.ShowPricingOptionEditDialogAsync(proposedOption);
            
            // If user didn't cancel, make it permanent
            if (!proposedOption.IsProposed)
            {
                // The dialog clears IsProposed on save. From here on the option is a real tier and
                // is handed to the parent.
                proposedOption.IsProposed = false;
                _parent.AddPricingTierToGroup(this, proposedOption);
                
                // Create a new proposed option template for the next tier
                UpdateProposedPricingOption();
            }
        }
        
        // Checks if a service-specific group is an overlay of a general one
        internal bool IsServiceSpecificOverride(ServiceGroupViewModel generalGroup, string variableName, string serviceNamee)
        {
            // This check assumes generalGroup has a valid variableName and serviceName.
            // The 'variableName' here is typically for the first scanned path variable associated with serviceName in the service-specific group.
            
            var expectedBackend = !string.IsNullOrEmpty(generalGroup.BackendUrl) 
                ? generalGroup.BackendUrl 
                : generalGroup.ServiceId;
                
            var actualValue = !string.IsNullOrEmpty(_backendUrl) // _backendUrl here is of the service-specific group
                ? _backendUrl
                : _serviceId; // _serviceId here is of the service-specific group
            
            // Replace the variable in the expected backend with the serviceNamee to see
            // if it equals the actual service's service ID
            var expectedWithServiceValue = expectedBackend.Replace("{" + variableName + "}", serviceNamee);
            
            // An exact, case-sensitive comparison is used after only the one placeholder is
            // substituted.
            return expectedWithServiceValue == actualValue;
        }
        
        // Creates a service-specific version of this general group
        internal ServiceGroupViewModel MakeSpecific(string variableName, string pathValue)
        {
            // Create a simple placeholder for variable replacement
            var variablePlaceholder = "{" + variableName + "}";
            
            // Replace the variable with the pathValue in service ID
            var serviceId = ServiceId.Replace(variablePlaceholder, pathValue);
            
            // Create a service-specific name
            var serviceName = $"{ServiceName} ({pathValue})";
            
            // Replace in backend URL
            var backendUrl = BackendUrl.Replace(variablePlaceholder, pathValue);
            
            // Create the service-specific group
            var serviceSpecificGroup = new ServiceGroupViewModel(serviceId, serviceName, backendUrl, _parent)
            {
                IsExpanded = IsExpanded,
                HasOverlay = HasOverlay,
                IsServiceSpecific = true,
                LockedForEditing = false
            };
            
            // From here on the value is URI-escaped, so route paths, transforms and JSON templates
            // get the escaped form. ServiceId, the display name and the backend URL above were
            // built from the raw value. For example, "a b" stays "a b" in the name but becomes
            // "a%20b" in paths.
            pathValue = Uri.EscapeDataString(pathValue);
            // Create service-specific routes from general routes
            foreach (var pricingOption in PricingOptions.Where(p => !p.IsProposed))
            {
                // Works on a clone so the general group's route stays unchanged. The fresh RouteId
                // keeps the copy from colliding with the route it came from.
                var serviceRoute = pricingOption.RouteConfig.Clone();
                
                // Give it a new unique ID
                serviceRoute.RouteId = Guid.NewGuid().ToString();
                
                // Update description
                serviceRoute.Metadata["Description"] = serviceName;
                
                // Always remove Hidden metadata when making service-specific routes
                // Service-specific routes should always be visible
                serviceRoute.Metadata.Remove("Hidden");
                
                // Ensure service-specific routes have higher priority than general routes
                int currentOrder = 0;
                if (serviceRoute.ExtensionData?.TryGetValue("Order", out var orderObj) == true)
                {
                    // Order arrives as a JsonElement when read from JSON and as an int when set in
                    // code. Any other type, or a non-Int32 number, counts as 0.
                    if (orderObj is JsonElement je && je.TryGetInt32(out int ord)) currentOrder = ord;
                    else if (orderObj is int directOrd) currentOrder = directOrd;
                }
                
                serviceRoute.ExtensionData ??= new Dictionary<string, object>();
                // Places the copy one below the general route's Order, so a route with no Order
                // gets -1 and an Order of 5 becomes 4. The code treats a lower Order as higher
                // priority than the general route.
                serviceRoute.ExtensionData["Order"] = currentOrder - 1;
                
                // Update path with the service namee if path contains the variable
                if (serviceRoute.Match.Path.Contains(variablePlaceholder))
                {
                    serviceRoute.Match.Path = serviceRoute.Match.Path.Replace(variablePlaceholder, pathValue);
                }
                
                // Filter out the PathValue parameter and update other parameters
                if (serviceRoute.Metadata.TryGetValue("Parameters", out var parametersJson) && !string.IsNullOrEmpty(parametersJson))
                {
                    try
                    {
                        // Parameters that fail to parse are kept as they are, and the copy is
                        // still produced.
                        var parameters = System.Text.Json.JsonSerializer.Deserialize<List<RouteParameterInfo>>(parametersJson, BrileVoConfiguration.SerializerOptions);
                        if (parameters != null)
                        {
                            // Remove the PathValue parameter
                            parameters.RemoveAll(p => string.Equals(p.Name, variableName, StringComparison.OrdinalIgnoreCase));
                            
                            // Update the metadata with filtered parameters
                            serviceRoute.Metadata["Parameters"] = System.Text.Json.JsonSerializer.Serialize(parameters, BrileVoConfiguration.SerializerOptions);
                        }
                    }
                    catch (System.Text.Json.JsonException)
                    {
                        // If parameters can't be parsed, leave them unchanged
                    }
                }
                
                foreach (var transform in serviceRoute.Transforms)
                {
                    // Update path strings in transforms if they contain the variable
                    if (!string.IsNullOrEmpty(transform.PathRemovePrefix) && transform.PathRemovePrefix.Contains(variablePlaceholder))
                    {
                        transform.PathRemovePrefix = transform.PathRemovePrefix.Replace(variablePlaceholder, pathValue);
                    }
                    
                    if (!string.IsNullOrEmpty(transform.PathPattern) && transform.PathPattern.Contains(variablePlaceholder))
                    {
                        transform.PathPattern = transform.PathPattern.Replace(variablePlaceholder, pathValue);
                    }
                    
                    if (!string.IsNullOrEmpty(transform.PathSet) && transform.PathSet.Contains(variablePlaceholder))
                    {
                        transform.PathSet = transform.PathSet.Replace(variablePlaceholder, pathValue);
                    }
                    
                    // Handle JsonTemplate transforms specifically
                    if (!string.IsNullOrEmpty(transform.JsonTemplateContent) && transform.JsonTemplateContent.Contains(variablePlaceholder))
                    {
                        transform.JsonTemplateContent = transform.JsonTemplateContent.Replace(variablePlaceholder, pathValue);
                    }
                    
                    // Handle JsonTemplateMapping properties
                    if (!string.IsNullOrEmpty(transform.JsonTemplateMapping) && !string.IsNullOrEmpty(transform.JsonTemplateContent))
                    {
                        // Mapping entries have the form "name=json.path". Empty entries are
                        // skipped and whitespace around them is trimmed.
                        var mappingPairs = transform.JsonTemplateMapping.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                        var remainingMappings = new List<string>();
                        var fromServiceMappings = new List<(string jsonPath, string serviceName)>();
                        
                        foreach (var mapping in mappingPairs)
                        {
                            // The split is limited to 2 parts, so any further '=' stays inside the
                            // path part.
                            var parts = mapping.Split('=', 2);
                            if (parts.Length == 2 && string.Equals(parts[0].Trim(), variableName, StringComparison.OrdinalIgnoreCase))
                            {
                                // This mapping is for the placeholder variable - move to JSON content
                                fromServiceMappings.Add((parts[1].Trim(), pathValue));
                            }
                            else
                            {
                                remainingMappings.Add(mapping);
                            }
                        }
                        
                        // Update JSON Template content for mappings that use the service
                        if (fromServiceMappings.Count > 0)
                        {
                            // Only an object root is edited, and array or scalar roots are left as
                            // they are. The mapping list is rewritten even when the JSON is not an
                            // object or fails to parse.
                            try
                            {
                                var jsonNode = System.Text.Json.Nodes.JsonNode.Parse(transform.JsonTemplateContent);
                                if (jsonNode is System.Text.Json.Nodes.JsonObject jsonObject)
                                {
                                    foreach (var (jsonPath, serviceValue) in fromServiceMappings)
                                    {
                                        // Set the value in JSON directly
                                        SetJsonTemplateValue(jsonNode, jsonPath, serviceValue);
                                    }
                                    
                                    // Update the content
                                    transform.JsonTemplateContent = jsonNode.ToJsonString();
                                }
                            }
                            catch (System.Text.Json.JsonException)
                            {
                                // If JSON parsing fails, skip this transformation
                            }
                            
                            // Update the mapping property
                            transform.JsonTemplateMapping = remainingMappings.Count > 0 ? string.Join(",", remainingMappings) : null;
                        }
                    }
                    
                    // Handle AdditionalProperties (for JsonTemplate transforms)
                    if (transform.AdditionalProperties != null)
                    {
                        // Builds a replacement dictionary and assigns it afterwards, so the
                        // original is never changed while it is being enumerated. Values that are
                        // neither strings nor JSON strings are carried over as they are.
                        var updatedAdditionalProperties = new Dictionary<string, object>();
                        foreach (var kvp in transform.AdditionalProperties)
                        {
                            if (kvp.Value is string stringValue && stringValue.Contains(variablePlaceholder))
                            {
                                updatedAdditionalProperties[kvp.Key] = stringValue.Replace(variablePlaceholder, pathValue);
                            }
                            else if (kvp.Value is System.Text.Json.JsonElement jsonElement && 
                                     jsonElement.ValueKind == System.Text.Json.JsonValueKind.String)
                            {
                                var jsonStringValue = jsonElement.GetString();
                                if (jsonStringValue != null && jsonStringValue.Contains(variablePlaceholder))
                                {
                                    updatedAdditionalProperties[kvp.Key] = jsonStringValue.Replace(variablePlaceholder, pathValue);
                                }
                                else
                                {
                                    updatedAdditionalProperties[kvp.Key] = kvp.Value;
                                }
                            }
                            else
                            {
                                updatedAdditionalProperties[kvp.Key] = kvp.Value;
                            }
                        }
                        transform.AdditionalProperties = updatedAdditionalProperties;
                    }
                }
                
                // Create new pricing option view model with service-specific route
                var serviceSpecificPricingOption = new PricingOptionViewModel(serviceRoute.RouteId, serviceRoute, serviceSpecificGroup);
                // Each option is created against the new group, so its callbacks go to the copy
                // and not to this group.
                serviceSpecificGroup.PricingOptions.Add(serviceSpecificPricingOption);
            }
            
            // Refresh the summary to update counts
            serviceSpecificGroup.RefreshSummary();
            
            return serviceSpecificGroup;
        }

        /// <summary>
        /// Helper method to set a value in a JSON object using dot notation for nested paths
        /// </summary>
        private static void SetJsonTemplateValue(System.Text.Json.Nodes.JsonNode root, string jsonPath, string value)
        {
            // A dotted path such as "a.b.c" creates missing "a" and "b" as empty objects and then
            // sets "c". There is no escape, so a key that contains a dot cannot be addressed.
            var pathParts = jsonPath.Split('.');
            var currentNode = root;
            
            // Navigate to the parent of the target property
            for (int i = 0; i < pathParts.Length - 1; i++)
            {
                if (currentNode is System.Text.Json.Nodes.JsonObject obj)
                {
                    if (!obj.ContainsKey(pathParts[i]))
                    {
                        obj[pathParts[i]] = new System.Text.Json.Nodes.JsonObject();
                    }
                    currentNode = obj[pathParts[i]];
                }
                else
                {
                    // When an intermediate node exists but is not an object, nothing is written
                    // and no error is raised.
                    return; // Can't navigate further
                }
            }
            
            // Set the final property
            if (currentNode is System.Text.Json.Nodes.JsonObject finalObj)
            {
                // The value is always written as a JSON string and replaces any existing value at
                // that key.
                finalObj[pathParts[pathParts.Length - 1]] = value;
            }
        }
    }
}
