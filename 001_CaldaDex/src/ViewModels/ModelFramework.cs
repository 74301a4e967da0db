/*
 * Lists four model frameworks, with an All value placed before them.
 */
namespace CaldaDex.ViewModels;

public enum ModelFramework
{
    All,
    PyTorch,
    TensorFlow,
    HuggingFace,
    ONNX
}
