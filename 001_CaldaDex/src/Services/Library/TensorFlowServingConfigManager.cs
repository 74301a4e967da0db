/*
 * Reads, edits and writes the text of a TensorFlow Serving models.config model list. ParseConfig
 * scans the text line by line into ModelConfig objects, and GenerateConfig writes a list back out.
 * AddOrUpdateModel and RemoveModel return new lists and leave their input list unchanged.
 * ValidateConfig runs ParseConfig to check a text. Parsing reads only name, base_path and
 * model_platform, so version policy and labels exist only when set on the objects in code.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace CaldaDex.Services.Library;

public class TensorFlowServingConfigManager
{
    private readonly ILogger _logger;

    public TensorFlowServingConfigManager(ILogger logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public List<ModelConfig> ParseConfig(string configContent)
    {
        var models = new List<ModelConfig>();
        
        try
        {
            // Parse the config file format:
            // model_config_list {
            //   config {
            //     name: 'model-name'
            //     base_path: '/path/to/model'
            //     model_platform: 'tensorflow'
            //   }
            // }
            
            var lines = configContent.Split('\n');
            // Holds the block being read. While it is null, lines are outside any config block and
            // are ignored.
            ModelConfig? currentModel = null;
            
            foreach (var line in lines)
            {
                var trimmedLine = line.Trim();
                
                // The opening line must read exactly config { after trimming. A second opening
                // line before a closing brace discards the model still open.
                if (trimmedLine == "config {")
                {
                    currentModel = new ModelConfig();
                }
                else if (trimmedLine == "}" && currentModel != null)
                {
                    // Any closing brace ends the open model, including one that closes a nested
                    // block. A model without both a name and a base path is dropped.
                    if (!string.IsNullOrEmpty(currentModel.Name) && !string.IsNullOrEmpty(currentModel.BasePath))
                    {
                        models.Add(currentModel);
                    }
                    currentModel = null;
                }
                else if (currentModel != null)
                {
                    // Keys match only at the start of the trimmed line, and all other keys are
                    // ignored.
                    if (trimmedLine.StartsWith("name:"))
                    {
                        currentModel.Name = ExtractQuotedValue(trimmedLine, "name:");
                    }
                    else if (trimmedLine.StartsWith("base_path:"))
                    {
                        currentModel.BasePath = ExtractQuotedValue(trimmedLine, "base_path:");
                    }
                    else if (trimmedLine.StartsWith("model_platform:"))
                    {
                        currentModel.Platform = ExtractQuotedValue(trimmedLine, "model_platform:");
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // On an error, the models completed before it are still returned. A null input ends up
            // here and gives an empty list.
            _logger.LogWarning(ex, "Error parsing models.config content");
        }
        
        return models;
    }

    public string GenerateConfig(List<ModelConfig> models)
    {
        var sb = new StringBuilder();
        sb.AppendLine("model_config_list {");
        
        // Models are written sorted by name, so the output order does not depend on the list
        // order.
        foreach (var model in models.OrderBy(m => m.Name))
        {
            sb.AppendLine("  config {");
            sb.AppendLine($"    name: \"{model.Name}\"");
            sb.AppendLine($"    base_path: \"{model.BasePath}\"");
            sb.AppendLine($"    model_platform: \"{model.Platform}\"");
            if (!string.IsNullOrEmpty(model.VersionPolicy))
            {
                // The version policy string is written verbatim as one line inside the block.
                sb.AppendLine($"    {model.VersionPolicy}");
            }
            if (model.VersionLabels != null && model.VersionLabels.Count > 0)
            {
                foreach (var (key, value) in model.VersionLabels)
                {
                    sb.AppendLine("    version_labels {");
                    sb.AppendLine($"      key: \"{key}\"");
                    // The label value is written without quotes, unlike the key.
                    sb.AppendLine($"      value: {value}");
                    sb.AppendLine("    }");
                }
            }
            sb.AppendLine("  }");
        }
        
        sb.AppendLine("}");
        return sb.ToString();
    }

    public List<ModelConfig> AddOrUpdateModel(List<ModelConfig> existingModels, string modelName, string basePath, string platform = "tensorflow")
    {
        // Copies the list so the caller's list stays unchanged, though the model objects are
        // shared. Replacing by name, ignoring case, drops the old entry's version policy and
        // labels.
        var updatedModels = new List<ModelConfig>(existingModels);
        
        // Remove existing model with same name if it exists
        updatedModels.RemoveAll(m => string.Equals(m.Name, modelName, StringComparison.OrdinalIgnoreCase));
        
        // Add new/updated model
        updatedModels.Add(new ModelConfig
        {
            Name = modelName,
            BasePath = basePath,
            Platform = platform
        });
        
        return updatedModels;
    }

    public List<ModelConfig> RemoveModel(List<ModelConfig> existingModels, string modelName)
    {
        // Name matching ignores case, so removing m1 also removes M1.
        return existingModels.Where(m => !string.Equals(m.Name, modelName, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    public (bool IsValid, string? ErrorMessage) ValidateConfig(string configContent)
    {
        try
        {
            // ParseConfig handles its own errors, so unreadable text shows up here as an empty
            // list and produces the first message below.
            var models = ParseConfig(configContent);
            
            if (models.Count == 0)
            {
                return (false, "No valid model configurations found");
            }
            
            // Check for duplicate names
            var duplicates = models.GroupBy(m => m.Name, StringComparer.OrdinalIgnoreCase)
                                  .Where(g => g.Count() > 1)
                                  .Select(g => g.Key)
                                  .ToList();
            
            if (duplicates.Count > 0)
            {
                return (false, $"Duplicate model names found: {string.Join(", ", duplicates)}");
            }
            
            // Check for empty names or paths
            var invalidModels = models.Where(m => string.IsNullOrWhiteSpace(m.Name) || string.IsNullOrWhiteSpace(m.BasePath)).ToList();
            // Parsing already drops empty names and paths, so this catches values made only of
            // spaces. For example, name: ' ' parses to a single space.
            if (invalidModels.Count > 0)
            {
                return (false, "Some models have empty names or base paths");
            }
            
            return (true, null);
        }
        catch (Exception ex)
        {
            return (false, $"Config parsing error: {ex.Message}");
        }
    }

    private string ExtractQuotedValue(string line, string prefix)
    {
        try
        {
            var value = line.Substring(line.IndexOf(prefix) + prefix.Length).Trim();
            // Takes the first run of characters between quotes of either kind. For example,
            // base_path: '/models/m1' gives /models/m1. A value with no quotes gives the empty
            // string, which later causes the model to be dropped.
            var match = Regex.Match(value, @"[""']([^""']+)[""']");
            return match.Success ? match.Groups[1].Value : string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    public class ModelConfig
    {
        public string Name { get; set; } = string.Empty;
        public string BasePath { get; set; } = string.Empty;
        /// <summary>
        /// Stays tensorflow when the text has no platform line.
        /// </summary>
        public string Platform { get; set; } = "tensorflow";
        public string? VersionPolicy { get; set; }
        public Dictionary<string, string>? VersionLabels { get; set; }
    }
}
