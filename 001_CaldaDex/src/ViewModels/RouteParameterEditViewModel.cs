/*
 * Holds the editable fields of one route parameter as bindable state. Each [ObservableProperty]
 * field gets a public property from the CommunityToolkit source generator, and that property
 * raises change notifications when set. An instance starts either from the field defaults or from
 * values passed to the full constructor.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.DependencyInjection;
using CaldaDex.Services;
using CaldaDex.Models;
using Microsoft.Win32;
using System.Text.Json.Nodes;
using JsonArray = System.Text.Json.Nodes.JsonArray;
#nullable enable
namespace CaldaDex.ViewModels
{
    /// <summary>
    /// ViewModel for editing an RouteParameter.
    /// </summary>
    public partial class RouteParameterEditViewModel : ViewModelBase
    {
        [ObservableProperty]
        private string _name = string.Empty;

        [ObservableProperty]
        private string _type = "query"; // Default type

        [ObservableProperty]
        private string _dataType = "string"; // Default data type

        [ObservableProperty]
        private bool _required;

        [ObservableProperty]
        private string _description = string.Empty;

        /// <summary>
        /// Unlike the string fields above, DefaultValue and Example may be null, meaning no value
        /// was given.
        /// </summary>
        [ObservableProperty]
        private string? _defaultValue;

        [ObservableProperty]
        private string? _example;

        public RouteParameterEditViewModel()
        {
            // Default constructor
        }

        /// <summary>
        /// Assigns the backing fields directly, so no change notifications fire during
        /// construction. DefaultValue and Example stay null unless passed.
        /// </summary>
        public RouteParameterEditViewModel(string name, string type, string dataType, bool required, string description, string? defaultValue = null, string? example = null)
        {
            _name = name;
            _type = type;
            _dataType = dataType;
            _required = required;
            _description = description;
            _defaultValue = defaultValue;
            _example = example;
        }
    }
}
