/*
 * Collects a local model folder, name, description and serving framework from the user, then adds
 * the model to the library. It either hands an import task to the status service or adds a built
 * descriptor directly. Picking a folder fills in the path, a default name from the folder's last
 * segment, the recursive size and an inferred framework. IsValid is computed from the path and
 * name, so the change hooks raise its notification by hand. The commands report failures through
 * ErrorMessage instead of throwing, and IsAdding stays true from the start of an add until it
 * fails or the view is activated again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CaldaDex.Models.Library;
using CaldaDex.Models.Tasks;
using CaldaDex.Services.Library;
using CaldaDex.Services.Status;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using CaldaDex.ViewModels;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CaldaDex.ViewModels.ModelSource;

/// <summary>
/// ViewModel for browsing local filesystem for ML model folders.
/// </summary>
public partial class LocalModelSourceViewModel : ViewModelBase, IModelSourceBrowser
{
	/// <summary>
	/// Null when the parameterless constructor is used; AddModelAsync checks both services and
	/// reports an error instead of calling them.
	/// </summary>
	private readonly ILibraryService? _libraryService;
	private readonly IStatusService? _statusService;

	[ObservableProperty]
	private string _sourceFolderPath = string.Empty;

	[ObservableProperty]
	private string _modelName = string.Empty;

	[ObservableProperty]
	private string _modelDescription = string.Empty;

	[ObservableProperty]
	private ServingFramework _selectedFramework = ServingFramework.Unknown;

	[ObservableProperty]
	private bool _copyToLibrary;

	[ObservableProperty]
	private string? _errorMessage;

	[ObservableProperty]
	private string _folderSizeDisplay = string.Empty;

	[ObservableProperty]
	private bool _isAdding;

	/// <summary>
	/// Raw byte total behind FolderSizeDisplay; it is reset to 0 when the path is missing or the
	/// scan fails, and it is copied into the descriptor's FolderSize.
	/// </summary>
	private long _folderSizeBytes;

	public IReadOnlyList<ServingFramework> FrameworkOptions { get; } = ServingFramework.SupportedFrameworks.Values.ToList();

	/// <inheritdoc/>
	public string ProviderId => "Local";

	/// <inheritdoc/>
	public string DisplayName => "Local Folder";

	/// <inheritdoc/>
	public string Description => "Add a model from a folder on your computer";

	/// <inheritdoc/>
	public event EventHandler<MLModel>? ModelSelected;

	/// <inheritdoc/>
	public MLModel? GetSelectedModel()
	{
		// Returns null unless a name is set and the path names an existing directory, so callers
		// must handle a null result.
		if (!IsValid)
		{
			return null;
		}

		// Both the locator and FolderPath hold the source path; a whitespace-only description
		// becomes null, and a non-empty one is trimmed.
		return new MLModel
		{
			ProviderId = ProviderId,
			ProviderModelLocator = SourceFolderPath,
			Name = ModelName.Trim(),
			Description = string.IsNullOrWhiteSpace(ModelDescription) ? null : ModelDescription.Trim(),
			ServingFramework = SelectedFramework,
			FolderPath = SourceFolderPath,
			FolderSize = _folderSizeBytes
		};
	}

	/// <inheritdoc/>
	public void OnActivated()
	{
		// Keep field contents; clear the transient banner and the last add's busy state.
		ErrorMessage = null;
		IsAdding = false;
	}

	/// <inheritdoc/>
	public void OnDeactivated()
	{
	}

	/// <inheritdoc/>
	public bool IsValid =>
		!string.IsNullOrWhiteSpace(SourceFolderPath) &&
		Directory.Exists(SourceFolderPath) &&
		!string.IsNullOrWhiteSpace(ModelName);

	/// <summary>
	/// IsValid has no backing field, so bindings refresh only when these hooks raise its
	/// notification.
	/// </summary>
	partial void OnSourceFolderPathChanged(string value)
	{
		ErrorMessage = null;
		OnPropertyChanged(nameof(IsValid));
	}

	partial void OnModelNameChanged(string value)
	{
		ErrorMessage = null;
		OnPropertyChanged(nameof(IsValid));
	}

	/// <summary>
	/// Design-time constructor. Services are null until
	/// <see cref="LocalModelSourceViewModel(ILibraryService, IStatusService)"/> is used (e.g. via DataContext + normal DI).
	/// </summary>
	public LocalModelSourceViewModel()
	{
	}

	public LocalModelSourceViewModel(
		ILibraryService libraryService,
		IStatusService statusService)
	{
		_libraryService = libraryService ?? throw new ArgumentNullException(nameof(libraryService));
		_statusService = statusService ?? throw new ArgumentNullException(nameof(statusService));
	}

	[RelayCommand]
	private async Task BrowseFolderAsync()
	{
		try
		{
			ErrorMessage = null;

			var topLevel = GetTopLevel();
			// Without a classic desktop lifetime there is no window to host the picker, and the
			// command returns without a message.
			if (topLevel is null) return;

			var folders = await topLevel.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
			{
				Title = "Select Model Folder",
				AllowMultiple = false
			});

			if (folders.Count > 0)
			{
				var folder = folders[0];
				SourceFolderPath = folder.Path.LocalPath;

				// Auto-fill model name from folder name if it's empty
				if (string.IsNullOrWhiteSpace(ModelName))
				{
					// For example, picking C:\models\resnet50 gives the name "resnet50"; a name
					// the user already typed is kept.
					ModelName = Path.GetFileName(SourceFolderPath);
				}

				UpdateFolderSize();
				AutoDetectFramework();
				OnPropertyChanged(nameof(IsValid));
			}
		}
		catch (Exception ex)
		{
			ErrorMessage = $"Error selecting folder: {ex.Message}";
		}
	}

	[RelayCommand]
	private async Task AddModelAsync()
	{
		try
		{
			ErrorMessage = null;

			if (_libraryService is null)
			{
				ErrorMessage = "Library service not available";
				return;
			}
			if (_statusService is null)
			{
				ErrorMessage = "Status service not available";
				return;
			}

			// The checks run in the same order as IsValid's conditions, so the first failing
			// condition sets the message.
			if (!IsValid)
			{
				if (string.IsNullOrWhiteSpace(SourceFolderPath))
				{
					ErrorMessage = "Please select a model folder";
					return;
				}
				if (!Directory.Exists(SourceFolderPath))
				{
					ErrorMessage = "Selected folder does not exist";
					return;
				}
				if (string.IsNullOrWhiteSpace(ModelName))
				ErrorMessage = "Model name is required";
			return;
		}

		// A successful add leaves IsAdding true while the ModelSelected handler closes the dialog;
		// OnActivated clears it when the dialog opens again.
		IsAdding = true;
		if (CopyToLibrary)
		{
			// Let the library service handle everything (copying and adding)
			var importTask = _libraryService.ImportModelAsync(
				SourceFolderPath,
				ModelName.Trim(),
				string.IsNullOrWhiteSpace(ModelDescription) ? null : ModelDescription.Trim(),
				SelectedFramework == ServingFramework.Unknown ? null : SelectedFramework,
				CopyToLibrary
			);

			// The task is not awaited here; its completion is left to the status service, and
			// ModelSelected fires without waiting for the import.
			_statusService.Track(importTask);
			}
			else
			{
				// Otherwise, just add directly to library without copying
				var model = GetSelectedModel();
				if (model is null)
				{
					ErrorMessage = "Could not build model descriptor from current selection";
					IsAdding = false;
					return;
				}
				await _libraryService.AddModelToLibraryAsync(model);
			}

			// GetSelectedModel runs again here, so the raised model reflects the fields' current
			// values.
			ModelSelected?.Invoke(this, GetSelectedModel()!);
		}
		catch (Exception ex)
		{
			ErrorMessage = $"Failed to add model: {ex.Message}";
			IsAdding = false;
		}
	}

	private void UpdateFolderSize()
	{
		if (string.IsNullOrWhiteSpace(SourceFolderPath) || !Directory.Exists(SourceFolderPath))
		{
			FolderSizeDisplay = string.Empty;
			_folderSizeBytes = 0;
			return;
		}

		try
		{
			var dirInfo = new DirectoryInfo(SourceFolderPath);
			// Sums the lengths of all files in every subfolder; an empty folder gives 0, which
			// displays as "0 B".
			_folderSizeBytes = dirInfo.GetFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
			FolderSizeDisplay = FormatBytes(_folderSizeBytes);
		}
		catch
		{
			// Any exception during the scan, such as an unreadable subfolder, lands here, and the
			// size is treated as unknown.
			FolderSizeDisplay = "Unable to calculate size";
			_folderSizeBytes = 0;
		}
	}

	private void AutoDetectFramework()
	{
		SelectedFramework = ServingFramework.InferFromFolder(SourceFolderPath);
	}

	private static string FormatBytes(long bytes)
	{
		// Thresholds use powers of 1024, with one decimal place; for example, 1,572,864 bytes
		// gives "1.5 MB", 1536 gives "1.5 KB", and 1023 gives "1023 B".
		return bytes switch
		{
			>= 1_073_741_824 => $"{bytes / 1_073_741_824.0:F1} GB",
			>= 1_048_576 => $"{bytes / 1_048_576.0:F1} MB",
			>= 1024 => $"{bytes / 1024.0:F1} KB",
			_ => $"{bytes} B"
		};
	}

	private static TopLevel? GetTopLevel()
	{
		if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
		{
			return desktop.MainWindow;
		}
		return null;
	}
}
