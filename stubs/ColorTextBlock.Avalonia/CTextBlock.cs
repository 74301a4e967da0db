// Stand-in replacement for CTextBlock of the ColorTextBlock.Avalonia package: the real package is
// served only for Avalonia 12, which this code does not build against. The Markdown stand-in
// (stubs/Markdown.Avalonia) renders its text into CTextBlocks so that styles selecting
// ctb|CTextBlock (AgentChatWindow.axaml) apply. TextBlock has no template, so the class keeps its
// own style key: a style selector matches a control by its style key.
using Avalonia.Controls;

namespace ColorTextBlock.Avalonia;

public class CTextBlock : TextBlock
{
}
