/*
 * Edits a model's name, description and serving framework through properties the window binds to
 * as its own DataContext. The model-taking constructor copies the model's values into those
 * properties. Save closes with true and Cancel with false; callers read the edited properties
 * afterward, since nothing here writes back to the model.
 */
using CaldaDex.Models.Library;
using Avalonia.Controls;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CaldaDex.Views.Dialogs
{
    public partial class EditModelDialog : Window
    {
        public string ModelName { get; set; } = string.Empty;
        public string ModelDescription { get; set; } = string.Empty;
        public ServingFramework SelectedFramework { get; set; } = ServingFramework.Unknown;

        /// <summary>
        /// Built once from the values of the supported-frameworks map, in that map's enumeration
        /// order.
        /// </summary>
        public IReadOnlyList<ServingFramework> FrameworkOptions { get; } = ServingFramework.SupportedFrameworks.Values.ToList();

        /// <summary>
        /// Null when the parameterless constructor is used, which makes the config-folder button do
        /// nothing.
        /// </summary>
        private readonly MLModel? _model;

        public EditModelDialog()
        {
            InitializeComponent();
            DataContext = this;
        }

        public EditModelDialog(MLModel model)
        {
            _model = model;
            ModelName = model.Name;
            ModelDescription = model.Description;
            SelectedFramework = model.ServingFramework;
            InitializeComponent();
            DataContext = this;
        }

        private void Cancel_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            Close(false);
        }

        private void Save_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            Close(true);
        }

        private void OpenConfigFolder_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            try
            {
                if (_model == null || string.IsNullOrEmpty(_model.FolderPath)) return;
                var dir = Path.Combine(_model.FolderPath, "brilevo_files");
                // Creates the folder if missing, so the shell has something to open; an existing
                // folder is left as is.
                Directory.CreateDirectory(dir);
                // Shell execution hands the folder path to the operating system, which opens it in
                // its file browser.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dir) { UseShellExecute = true });
            }
            catch { }
        }
    }
}
