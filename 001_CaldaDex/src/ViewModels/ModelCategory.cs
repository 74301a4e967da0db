using CaldaDex.Models.Library;

namespace CaldaDex.ViewModels;

/// <summary>
/// Filter options for model categories.
/// </summary>
public enum ModelCategory
{
	/// <summary>
	/// Means no filter, so every category matches.
	/// </summary>
	All,
	/// <summary>
	/// Covers large language models.
	/// </summary>
	LLM,
	/// <summary>
	/// Covers image and vision models.
	/// </summary>
	ComputerVision,
	/// <summary>
	/// Covers models that generate images.
	/// </summary>
	ImageGeneration,
	/// <summary>
	/// Covers speech and audio models.
	/// </summary>
	AudioProcessing,
	/// <summary>
	/// Covers text processing models other than LLMs.
	/// </summary>
	NLP,
	/// <summary>
	/// Covers models that combine more than one input kind.
	/// </summary>
	MultiModal,
	/// <summary>
	/// Covers models that generate source code.
	/// </summary>
	CodeGeneration,
	/// <summary>
	/// Covers models that produce vector embeddings.
	/// </summary>
	Embedding
}
