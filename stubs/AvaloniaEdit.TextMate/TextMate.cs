// Stand-in replacement for the AvaloniaEdit.TextMate package (the InstallTextMate extension and its
// Installation): the real package is served only for Avalonia 12, which this code does not build
// against. It loads the grammar and theme through TextMateSharp, tokenizes each document line with
// the grammar and colours the tokens with the theme's foreground colours.
using Avalonia.Media;
using AvaloniaEdit.Document;
using AvaloniaEdit.Rendering;
using TextMateSharp.Grammars;
using TextMateSharp.Registry;
using TextMateSharp.Themes;

namespace AvaloniaEdit.TextMate;

public static class TextMate
{
    public static Installation InstallTextMate(this TextEditor editor, IRegistryOptions registryOptions)
    {
        return new Installation(editor, registryOptions);
    }

    public class Installation
    {
        private readonly TextEditor _editor;
        private readonly Registry _registry;
        private Colorizer? _colorizer;

        public Installation(TextEditor editor, IRegistryOptions registryOptions)
        {
            _editor = editor;
            _registry = new Registry(registryOptions);
        }

        public void SetGrammar(string scopeName)
        {
            if (_colorizer != null)
            {
                _editor.TextArea.TextView.LineTransformers.Remove(_colorizer);
                _colorizer.Detach();
            }

            _colorizer = new Colorizer(_editor, _registry.LoadGrammar(scopeName), _registry.GetTheme());
            _editor.TextArea.TextView.LineTransformers.Add(_colorizer);
            _editor.TextArea.TextView.Redraw();
        }
    }

    private sealed class Colorizer : DocumentColorizingTransformer
    {
        private static readonly TimeSpan LineTimeLimit = TimeSpan.FromSeconds(1);

        private readonly TextEditor _editor;
        private readonly IGrammar _grammar;
        private readonly Theme _theme;
        private readonly Dictionary<int, IBrush> _brushes = new();
        // _endStates[i] is the grammar state after line i + 1; lines past the first edit are dropped.
        private readonly List<IStateStack?> _endStates = new();
        private TextDocument? _document;

        public Colorizer(TextEditor editor, IGrammar grammar, Theme theme)
        {
            _editor = editor;
            _grammar = grammar;
            _theme = theme;
            _editor.DocumentChanged += OnDocumentChanged;
            Watch(_editor.Document);
        }

        public void Detach()
        {
            _editor.DocumentChanged -= OnDocumentChanged;
            Watch(null);
        }

        private void OnDocumentChanged(object? sender, EventArgs e) => Watch(_editor.Document);

        private void Watch(TextDocument? document)
        {
            if (_document != null)
                _document.Changed -= OnTextChanged;
            _document = document;
            if (_document != null)
                _document.Changed += OnTextChanged;
            _endStates.Clear();
        }

        private void OnTextChanged(object? sender, DocumentChangeEventArgs e)
        {
            // A change can alter the state every later line starts in, so those lines are redrawn.
            var firstLine = _document!.GetLineByOffset(Math.Min(e.Offset, _document.TextLength)).LineNumber;
            if (_endStates.Count >= firstLine)
                _endStates.RemoveRange(firstLine - 1, _endStates.Count - firstLine + 1);
            _editor.TextArea.TextView.Redraw();
        }

        protected override void ColorizeLine(DocumentLine line)
        {
            var document = CurrentContext.Document;
            if (document != _document)
                Watch(document);

            while (_endStates.Count < line.LineNumber - 1)
                Tokenize(document.GetLineByNumber(_endStates.Count + 1), document);

            foreach (var token in Tokenize(line, document))
            {
                var brush = ForegroundOf(token);
                var start = line.Offset + Math.Min(token.StartIndex, line.Length);
                var end = line.Offset + Math.Min(token.EndIndex, line.Length);
                if (brush != null && end > start)
                    ChangeLinePart(start, end, element => element.TextRunProperties.SetForegroundBrush(brush));
            }
        }

        private IToken[] Tokenize(DocumentLine line, TextDocument document)
        {
            var previous = line.LineNumber > 1 ? _endStates[line.LineNumber - 2] : null;
            var result = _grammar.TokenizeLine(document.GetText(line), previous, LineTimeLimit);
            if (_endStates.Count == line.LineNumber - 1)
                _endStates.Add(result.RuleStack);
            return result.Tokens;
        }

        private IBrush? ForegroundOf(IToken token)
        {
            var foreground = 0;
            foreach (var rule in _theme.Match(token.Scopes))
            {
                if (rule.foreground > 0)
                {
                    foreground = rule.foreground;
                    break;
                }
            }
            if (foreground == 0)
                return null;

            // Theme colours are #RRGGBB or #RRGGBBAA; Avalonia reads eight digits as #AARRGGBB.
            var hex = _theme.GetColor(foreground);
            if (hex.Length == 9)
                hex = "#" + hex.Substring(7, 2) + hex.Substring(1, 6);
            if (!_brushes.TryGetValue(foreground, out var brush) && Color.TryParse(hex, out var color))
            {
                brush = new SolidColorBrush(color).ToImmutable();
                _brushes[foreground] = brush;
            }
            return brush;
        }
    }
}
