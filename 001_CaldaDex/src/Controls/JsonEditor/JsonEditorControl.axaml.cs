/*
 * Hosts an AvaloniaEdit TextEditor named "TextEditor" for editing JSON, keeps its text in sync
 * with the two-way Text property, and paints Errors and Mappings through two background renderers.
 * Editor setup waits until the control is attached, then runs once on the dispatcher at Loaded
 * priority. Setup adds the renderers, loads a schema for completion, installs TextMate
 * highlighting and hooks the input and pointer handlers. Two near-identical Utf8JsonReader scans
 * turn the JSON into dotted paths with array indices such as "a[0].b". One scan finds where mapped
 * paths sit so they can be highlighted and hovered; the other finds the path under the caret so a
 * double-tap can raise MappingFocusRequested or MappingRequested.
 */
using System;
using System.Linq;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using AvaloniaEdit;
using AvaloniaEdit.CodeCompletion;
using AvaloniaEdit.Document;
using AvaloniaEdit.Rendering;
using AvaloniaEdit.TextMate;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NJsonSchema;
using TextMateSharp.Grammars;
using Avalonia.Media;
using Avalonia.Reactive;

namespace CaldaDex.Controls.JsonEditor;

public partial class JsonEditorControl : UserControl
{
    /// <summary>
    /// The default binding mode is TwoWay, so edits typed into the editor flow back to a bound view
    /// model through the TextChanged handler set up in InitializeEditor.
    /// </summary>
    public static readonly StyledProperty<string> TextProperty = AvaloniaProperty.Register<JsonEditorControl, string>(
        nameof(Text), defaultValue: string.Empty, defaultBindingMode: BindingMode.TwoWay);

    /// <summary>
    /// The default is one empty list created at registration and shared by every instance; the code
    /// here only reads it.
    /// </summary>
    public static readonly StyledProperty<System.Collections.Generic.IEnumerable<JsonError>> ErrorsProperty = AvaloniaProperty.Register<JsonEditorControl, System.Collections.Generic.IEnumerable<JsonError>>(
        nameof(Errors), defaultValue: new System.Collections.Generic.List<JsonError>());

    /// <summary>
    /// Each MappingInfo's JsonPath is matched against paths built by FindJsonPathPositions, so it
    /// must use the same dotted, "name[index]" form to be found.
    /// </summary>
    public static readonly StyledProperty<System.Collections.Generic.IEnumerable<MappingInfo>> MappingsProperty = AvaloniaProperty.Register<JsonEditorControl, System.Collections.Generic.IEnumerable<MappingInfo>>(
        nameof(Mappings), defaultValue: new System.Collections.Generic.List<MappingInfo>());

    /// <summary>
    /// Besides drawing errors, a non-null value marks the editor as already initialized, which
    /// InitializeEditor checks to run only once.
    /// </summary>
    private JsonErrorRenderer _errorRenderer;
    private JsonMappingHighlightRenderer _mappingRenderer;
    private JsonCompletionProvider _completionProvider;
    /// <summary>
    /// Set while a completion popup is open and reset to null by its Closed handler; OnTextEntering
    /// uses it to know whether to commit a selection.
    /// </summary>
    private CompletionWindow _completionWindow;
    /// <summary>
    /// Stays null when neither the embedded resource nor the file on disk is found, which also
    /// leaves _completionProvider null and turns completion off.
    /// </summary>
    private JsonSchema _schema;
    
    private ToolTip _hoverTooltip;
    private Popup _mappingPopup;
    private readonly Microsoft.Extensions.Logging.ILogger _logger;
    /// <summary>
    /// Key of the mapped path the pointer is over; the delayed popup in ShowHoverTooltip shows only
    /// if this still matches when the delay ends.
    /// </summary>
    private string _lastHoverPath;
    /// <summary>
    /// Keeps the delayed popup from opening again while one is open; HideHoverTooltip clears it.
    /// </summary>
    private bool _isPopupShowing;

    public string Text
    {
        get => GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public System.Collections.Generic.IEnumerable<JsonError> Errors
    {
        get => GetValue(ErrorsProperty);
        set => SetValue(ErrorsProperty, value);
    }

    public System.Collections.Generic.IEnumerable<MappingInfo> Mappings
    {
        get => GetValue(MappingsProperty);
        set => SetValue(MappingsProperty, value);
    }

    /// <summary>
    /// Raised with the JSON path under the caret when a double-tap lands on a path that has no
    /// mapping yet.
    /// </summary>
    public event EventHandler<string> MappingRequested;
    /// <summary>
    /// Raised with the JSON path when a double-tap lands on a path that already has a mapping in
    /// _mappedRanges.
    /// </summary>
    public event EventHandler<string> MappingFocusRequested;

    // Track which JSON paths are mapped (path -> (startOffset, endOffset, mapping))
    private System.Collections.Generic.Dictionary<string, (int Start, int End, MappingInfo Mapping)> _mappedRanges = new();
    private DateTime _lastHoverTime = DateTime.MinValue;

    /// <summary>
    /// The order matters: InitializeComponent must create the named TextEditor before
    /// SetupPropertyBindings subscribes, because GetObservable sends the current value right away
    /// and the Text handler looks up the editor.
    /// </summary>
    public JsonEditorControl()
    {
        // Try to get logger, but don't fail if DI isn't ready yet
        try
        {
            // Looks for a "Services" property on the running Application by reflection; if it is
            // missing or throws, _logger stays null and every log call below is skipped by the
            // null-conditional.
            if (Avalonia.Application.Current is Avalonia.Application app && app.GetType().GetProperty("Services") != null)
            {
                var services = app.GetType().GetProperty("Services")?.GetValue(app) as System.IServiceProvider;
                _logger = services?.GetService<ILogger<JsonEditorControl>>();
            }
        }
        catch { }
        _logger?.LogInformation("JsonEditorControl constructor called");
        
        InitializeComponent();
        SetupPropertyBindings();
        
        // Initialize editor when control is attached to visual tree
        AttachedToVisualTree += OnAttachedToVisualTree;
        
        // Also force layout update when visibility changes
        this.GetObservable(IsVisibleProperty).Subscribe(new AnonymousObserver<bool>(isVisible =>
        {
            // When the control becomes visible again, the editor's template and layout are
            // refreshed at Render priority so it does not stay blank after being hidden.
            if (isVisible)
            {
                // Force layout update when control becomes visible
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    var editor = this.FindControl<TextEditor>("TextEditor");
                    if (editor != null)
                    {
                        editor.ApplyTemplate();
                        editor.InvalidateMeasure();
                        editor.InvalidateArrange();
                        editor.UpdateLayout();
                    }
                }, Avalonia.Threading.DispatcherPriority.Render);
            }
        }));
        
        _logger?.LogInformation("JsonEditorControl initialized");
    }

    /// <summary>
    /// Can run more than once if the control is removed and attached again; the layout refresh
    /// repeats each time, but InitializeEditor guards itself.
    /// </summary>
    private void OnAttachedToVisualTree(object sender, VisualTreeAttachmentEventArgs e)
    {
        // Force the TextEditor to render when control is attached
        var editor = this.FindControl<TextEditor>("TextEditor");
        if (editor != null)
        {
            // Ensure TextEditor is visible and has proper layout
            editor.ApplyTemplate();
            editor.InvalidateMeasure();
            editor.InvalidateArrange();
            editor.UpdateLayout();
        }
        
        // Deferring to Loaded priority lets the first layout pass finish before renderers and
        // handlers are attached to the TextView.
        Avalonia.Threading.Dispatcher.UIThread.Post(() => 
        {
            InitializeEditor();
        }, Avalonia.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Wires the three styled properties to the editor; each handler looks up the editor again
    /// because it may not exist or be initialized yet.
    /// </summary>
    private void SetupPropertyBindings()
    {
        // Update text editor when Text property changes (two-way binding)
        this.GetObservable(TextProperty).Subscribe(new AnonymousObserver<string>(text =>
        {
            // Note: OnAttachedToVisualTree may run later, so also handle editor==null and retry
            var editor = this.FindControl<TextEditor>("TextEditor");
            // With no editor yet, the text is applied on a later Loaded pass, and only if it still
            // differs from what the editor holds.
            if (editor == null)
            {
                // Editor isn't ready yet — post to UI thread and only apply if text differs
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    var later = this.FindControl<TextEditor>("TextEditor");
                    if (later != null && later.Text != text)
                    {
                        later.Text = text ?? string.Empty;
                    }
                }, Avalonia.Threading.DispatcherPriority.Loaded);
            }
            else
            {
                // This equality check, together with the matching one in the editor's TextChanged
                // handler, stops the two sides from setting each other in a loop.
                if (editor.Text != text)
                {
                    try
                    {
                        editor.Text = text ?? string.Empty;
                    }
                    catch (InvalidOperationException)
                    {
                        // If the document refuses the change with InvalidOperationException, the
                        // same text is retried at Background priority and any second failure is
                        // ignored.
                        var deferred = text;
                        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                        {
                            try
                            {
                                if (editor.Text != deferred) editor.Text = deferred ?? string.Empty;
                            }
                            catch (Exception) { }
                        }, Avalonia.Threading.DispatcherPriority.Background);
                    }
                }
                // Mapped offsets depend on the text, so they are recomputed after every text
                // change, including the echo of the user's own typing.
                UpdateMappedRanges();
            }
        }));

        // Update error renderer when Errors property changes
        this.GetObservable(ErrorsProperty).Subscribe(new AnonymousObserver<System.Collections.Generic.IEnumerable<JsonError>>(errors =>
        {
            // Errors that arrive before InitializeEditor has created the renderer are not stored
            // by this handler.
            if (_errorRenderer != null)
            {
                _errorRenderer.SetErrors(errors ?? new System.Collections.Generic.List<JsonError>());
                var editor = this.FindControl<TextEditor>("TextEditor");
                editor?.TextArea.TextView.InvalidateLayer(_errorRenderer.Layer);
            }
        }));

        // Update mapped ranges and renderer when Mappings property changes
        this.GetObservable(MappingsProperty).Subscribe(new AnonymousObserver<System.Collections.Generic.IEnumerable<MappingInfo>>(mappings => 
        {
            // Rebuilds offsets and repaints whenever the mapping set is replaced.
            UpdateMappedRanges();
        }));
    }

    /// <summary>
    /// Rebuilds _mappedRanges from the current Text and Mappings, then hands the plain (Start, End)
    /// pairs to the highlight renderer and repaints its layer.
    /// </summary>
    private void UpdateMappedRanges()
    {
        _mappedRanges.Clear();
        
        var mappings = Mappings?.ToList();
        // The dictionary was already cleared, but this early return skips the renderer step, so
        // the renderer keeps whatever ranges it was given last.
        if (mappings == null || !mappings.Any() || string.IsNullOrWhiteSpace(Text))
            return;

        try
        {
            // Find positions of JSON properties that have mappings
            // We need to locate each JsonPath in the JSON text
            // Use HashSet for O(1) lookups instead of List
            var mappedPaths = mappings.Select(m => m.JsonPath)
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .ToHashSet();

            // Use a lighter-weight scan to collect property token ranges
            var foundPositions = FindJsonPathPositions(Text, mappedPaths);

            // Because _mappedRanges is keyed by path, if two mappings share a JsonPath the later
            // one in the list replaces the earlier one.
            foreach (var mapping in mappings)
            {
                // Paths not found in the text, for example because the JSON is invalid before that
                // point, simply get no range.
                if (foundPositions.TryGetValue(mapping.JsonPath, out var position))
                {
                    _mappedRanges[mapping.JsonPath] = (position.Start, position.End, mapping);
                }
            }
        }
        catch (Exception) { }

        // Update renderer
        if (_mappingRenderer != null)
        {
            // This also runs after an exception was swallowed above, so the renderer gets whatever
            // ranges were collected up to that point.
            _mappingRenderer.SetMappedRanges(_mappedRanges.Values.Select(r => (r.Start, r.End)).ToList());
            var editor = this.FindControl<TextEditor>("TextEditor");
            editor?.TextArea.TextView.InvalidateLayer(_mappingRenderer.Layer);
        }
    }

    /// <summary>
    /// Scans the JSON once and returns, for each requested path, the character range of its
    /// property name with both quotes included. If a path occurs more than once, the last
    /// occurrence wins. On invalid JSON the reader throws; the catch keeps the positions found
    /// before the bad token.
    /// </summary>
    private System.Collections.Generic.Dictionary<string, (int Start, int End)> FindJsonPathPositions(string json, System.Collections.Generic.HashSet<string> paths)
    {
        var positions = new System.Collections.Generic.Dictionary<string, (int Start, int End)>();
        if (string.IsNullOrWhiteSpace(json) || paths.Count == 0) return positions;

        try
        {
            // Utf8JsonReader works on UTF-8 bytes, so its token offsets are byte offsets and must
            // be turned back into character offsets before the editor can use them.
            var jsonBytes = System.Text.Encoding.UTF8.GetBytes(json);
            var reader = new Utf8JsonReader(jsonBytes, new JsonReaderOptions
            {
                AllowTrailingCommas = true,
                CommentHandling = JsonCommentHandling.Skip
            });

            // pathStack holds the named containers currently open, each with the index of the
            // current element if it is an array (-1 otherwise). The two bool stacks have one entry
            // per open container, saying whether it pushed a pathStack entry and whether it is an
            // array.
            var pathStack = new System.Collections.Generic.Stack<(string Name, int Index)>(); // (PropertyName, CurrentArrayIndex)
            var containerIsNamedProperty = new System.Collections.Generic.Stack<bool>();
            var containerIsArrayStack = new System.Collections.Generic.Stack<bool>();
            string currentPropertyName = null;

            while (reader.Read())
            {
                switch (reader.TokenType)
                {
                    // For {"a":[{"b":1}]} the name "b" is seen with ("a",0) on pathStack, so its
                    // path is "a[0].b".
                    case JsonTokenType.PropertyName:
                        currentPropertyName = reader.GetString();
                        var currentPath = BuildPathWithArrayIndices(pathStack, currentPropertyName);
                        
                        if (paths.Contains(currentPath))
                        {
                            // record start and end (quote characters inclusive)
                            int start = System.Text.Encoding.UTF8.GetCharCount(jsonBytes, 0, (int)reader.TokenStartIndex);
                            // The end is the start plus the decoded name plus two quotes; for
                            // {"name": 1} the start is 1 and the end is 7, covering "\"name\"".
                            var display = "\"" + currentPropertyName + "\"";
                            int end = start + display.Length;
                            positions[currentPath] = (start, end);
                        }
                        break;

                    // An object that is an array element first bumps the enclosing array's index.
                    // It pushes a pathStack entry only when a property name came just before it;
                    // the root object and array elements push none.
                    case JsonTokenType.StartObject:
                        IncrementArrayIndexIfNeeded(pathStack, containerIsArrayStack);
                        if (currentPropertyName != null)
                        {
                            pathStack.Push((currentPropertyName, -1));
                            containerIsNamedProperty.Push(true);
                            currentPropertyName = null;
                        }
                        else
                        {
                            containerIsNamedProperty.Push(false);
                        }
                        containerIsArrayStack.Push(false);
                        break;

                    // Same as StartObject, but the container is marked as an array so the elements
                    // inside it advance its index.
                    case JsonTokenType.StartArray:
                        IncrementArrayIndexIfNeeded(pathStack, containerIsArrayStack);
                        if (currentPropertyName != null)
                        {
                            pathStack.Push((currentPropertyName, -1));
                            containerIsNamedProperty.Push(true);
                            currentPropertyName = null;
                        }
                        else
                        {
                            containerIsNamedProperty.Push(false);
                        }
                        containerIsArrayStack.Push(true);
                        break;

                    // Pops the container flags and, only if this container pushed a path entry,
                    // that entry too; the name is cleared because a closing token ends any pending
                    // property.
                    case JsonTokenType.EndObject:
                    case JsonTokenType.EndArray:
                        if (containerIsArrayStack.Count > 0) containerIsArrayStack.Pop();
                        if (containerIsNamedProperty.Count > 0 && containerIsNamedProperty.Pop())
                            pathStack.Pop();
                        currentPropertyName = null;
                        break;

                    // A scalar with no pending name is an array element, so it advances the index;
                    // a scalar with a pending name is that property's value and only clears the
                    // name.
                    default:
                        if (currentPropertyName == null)
                            IncrementArrayIndexIfNeeded(pathStack, containerIsArrayStack);
                        currentPropertyName = null;
                        break;
                }
            }
        }
        catch (Exception) { }

        // Always returns a dictionary, possibly empty, and never throws.
        return positions;
    }

    /// <summary>
    /// Runs once per control; later calls return at the _errorRenderer guard, so renderers and
    /// event handlers are never added twice.
    /// </summary>
    private void InitializeEditor()
    {
        var editor = this.FindControl<TextEditor>("TextEditor");
        if (editor == null) return;
        // _errorRenderer is only assigned here, so a non-null value means setup has already run.
        if (_errorRenderer != null) return;

        // Register error renderer
        _errorRenderer = new JsonErrorRenderer();
        editor.TextArea.TextView.BackgroundRenderers.Add(_errorRenderer);

        // Register mapping highlight renderer
        _mappingRenderer = new JsonMappingHighlightRenderer();
        editor.TextArea.TextView.BackgroundRenderers.Add(_mappingRenderer);

        // Load schema and setup completion
        LoadSchema();

        // Setup syntax highlighting
        SetupSyntaxHighlighting(editor);

        // Setup event handlers
        editor.TextArea.TextEntered += OnTextEntered;
        // Pointer tracking drives both the delayed mapping popup and the error tooltips.
        editor.TextArea.PointerMoved += (sender, e) => OnPointerMoved(sender, e);
        editor.TextArea.PointerExited += OnPointerExited;
        
        // Setup custom text input handling for completion
        editor.TextArea.TextEntering += OnTextEntering;

        // Enable double-tap to create or focus a mapping
        editor.TextArea.DoubleTapped += OnDoubleTapped;

        // Subscribe to text changes
        editor.TextChanged += (s, e) =>
        {
            // Pushes editor edits into the Text property; the inequality check avoids writing back
            // text that the Text handler has just applied.
            if (Text != editor.Text)
            {
                Text = editor.Text ?? string.Empty;
            }
        };
        
        // Ensure TextEditor is visible and has content
        if (!string.IsNullOrEmpty(Text))
        {
            // Text may have been set before the editor existed, so it is copied across here; an
            // empty Text leaves the editor as it is.
            editor.Text = Text;
        }

        // Initialize mapped ranges
        UpdateMappedRanges();
    }

    /// <summary>
    /// Reads the schema from the embedded resource first and otherwise from a Schemas folder next
    /// to the application; on success it builds the completion provider from it.
    /// </summary>
    private void LoadSchema()
    {
        try
        {
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            var resourceName = "CaldaDex.Schemas.BrileVoConfigSchema.json";
            
            using (var stream = assembly.GetManifestResourceStream(resourceName))
            {
                // The resource was not found, so the file on disk is tried; if that file is
                // missing too, the method returns with completion left off.
                if (stream == null)
                {
                    // Try file system
                    var schemaPath = System.IO.Path.Combine(
                        AppDomain.CurrentDomain.BaseDirectory,
                        "Schemas",
                        "BrileVoConfigSchema.json");

                    if (System.IO.File.Exists(schemaPath))
                    {
                        var fileSchemaJson = System.IO.File.ReadAllText(schemaPath);
                        // Blocks on the async parse with .Result, so it runs synchronously on the
                        // UI thread while the editor initializes.
                        _schema = JsonSchema.FromJsonAsync(fileSchemaJson).Result;
                        _completionProvider = new JsonCompletionProvider(_schema);
                    }
                    return;
                }

                using var reader = new System.IO.StreamReader(stream);
                var schemaJson = reader.ReadToEnd();
                _schema = JsonSchema.FromJsonAsync(schemaJson).Result;
                _completionProvider = new JsonCompletionProvider(_schema);
            }
        }
        catch (Exception ex)
        {
            // Parse or IO failures are only printed; the editor works without completion.
            Console.WriteLine($"Failed to load JSON schema: {ex.Message}");
        }
    }

    /// <summary>
    /// Uses the DarkPlus theme and picks the grammar registered for the ".json" extension; if this
    /// fails, the editor keeps plain text and only a console message is written.
    /// </summary>
    private void SetupSyntaxHighlighting(TextEditor editor)
    {
        try
        {
            var registryOptions = new RegistryOptions(ThemeName.DarkPlus);
            var textMateInstallation = editor.InstallTextMate(registryOptions);
            var language = registryOptions.GetLanguageByExtension(".json");
            textMateInstallation.SetGrammar(registryOptions.GetScopeByLanguageId(language.Id));
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Failed to setup syntax highlighting: {ex.Message}");
        }
    }

    /// <summary>
    /// After a quote, colon or space is typed, a completion window is offered for the caret
    /// position; nothing happens when no schema was loaded.
    /// </summary>
    private void OnTextEntered(object sender, TextInputEventArgs e)
    {
        var editor = this.FindControl<TextEditor>("TextEditor");
        if (editor == null || _completionProvider == null) return;

        // Show completion window when typing certain characters
        if (e.Text == "\"" || e.Text == ":" || (e.Text == " " && editor.CaretOffset > 0))
        {
            ShowCompletionWindow(editor);
        }
    }

    /// <summary>
    /// Runs before the typed character is inserted, so a punctuation key first commits the
    /// highlighted completion and then types itself, while letters and digits keep filtering the
    /// list.
    /// </summary>
    private void OnTextEntering(object sender, TextInputEventArgs e)
    {
        // Commit the selected completion when a non-alphanumeric character is typed
        if (e.Text?.Length > 0 && _completionWindow != null)
        {
            if (!char.IsLetterOrDigit(e.Text[0]))
            {
                // The event args are passed on so the completion list can handle the insertion
                // together with the typed character.
                _completionWindow.CompletionList.RequestInsertion(e);
            }
        }
    }

    /// <summary>
    /// Builds a new completion window from the provider's items for the current document and caret;
    /// if there are no items, no window is created.
    /// </summary>
    private void ShowCompletionWindow(TextEditor editor)
    {
        if (_completionProvider == null) return;

        var completions = _completionProvider.GetCompletions(editor.Document, editor.CaretOffset);
        if (!completions.Any()) return;

        _completionWindow = new CompletionWindow(editor.TextArea);
        var data = _completionWindow.CompletionList.CompletionData;
        
        foreach (var completion in completions)
        {
            data.Add(completion);
        }

        // Clearing the field on close lets OnTextEntering stop routing keystrokes to a window that
        // is gone.
        _completionWindow.Closed += (o, args) => _completionWindow = null;
        _completionWindow.Show();
    }

    /// <summary>
    /// Maps the double-tap position to a JSON path and raises one of the two mapping events;
    /// nothing is raised if no path is close enough.
    /// </summary>
    private void OnDoubleTapped(object sender, TappedEventArgs e)
    {
        // Handle double-tap in editor text area; find TextEditor by sender or control relation
        var editor = this.FindControl<TextEditor>("TextEditor");
        if (editor == null) return;

        // The caret offset is used as the tap position because a double-tap has already moved the
        // caret to the point that was tapped.
        var caretOffset = editor.CaretOffset;
        var jsonPath = GetJsonPathAtOffset(editor.Document, caretOffset);
        if (string.IsNullOrEmpty(jsonPath)) return;

        // If this path already has a mapping, raise focus event to highlight the parameter
        var existing = _mappedRanges.Values.FirstOrDefault(r => r.Mapping.JsonPath == jsonPath).Mapping;
        // When no value matches, FirstOrDefault returns a default tuple whose Mapping is null, so
        // this null check tells whether the path is already mapped.
        if (existing != null)
        {
            // Ask parent to focus/scroll to this mapping
            MappingFocusRequested?.Invoke(this, jsonPath);
        }
        else
        {
            // Request mapping creation - raise event
            MappingRequested?.Invoke(this, jsonPath);
        }
    }

    /// <summary>
    /// Scans the JSON recording byte ranges for property names and for scalar property values, each
    /// tagged with its path. It returns the first range that contains the caret, else the nearest
    /// range within 50 bytes, else null. Invalid JSON throws in the reader and gives null, even for
    /// positions before the error.
    /// </summary>
    private string GetJsonPathAtOffset(TextDocument document, int offset)
    {
        var text = document.Text;
        // An offset equal to text.Length is allowed, so a caret at the very end can still match a
        // nearby token.
        if (string.IsNullOrWhiteSpace(text) || offset < 0 || offset > text.Length) return null;

        try
        {
            // Compute byte offset corresponding to the caret (UTF-8)
            var byteOffset = System.Text.Encoding.UTF8.GetByteCount(text.AsSpan(0, Math.Min(offset, text.Length)));

            // Comparisons below use byte offsets, which is why the caret was converted with
            // GetByteCount rather than compared as a character index.
            var jsonBytes = System.Text.Encoding.UTF8.GetBytes(text);
            var reader = new Utf8JsonReader(jsonBytes, new JsonReaderOptions
            {
                AllowTrailingCommas = true,
                CommentHandling = JsonCommentHandling.Skip
            });

            var pathStack = new System.Collections.Generic.Stack<(string Name, int Index)>(); // (PropertyName, CurrentArrayIndex)
            var containerIsNamedProperty = new System.Collections.Generic.Stack<bool>();
            var containerIsArrayStack = new System.Collections.Generic.Stack<bool>();
            string currentPropertyName = null;

            // Collect positions of property names and values
            var positions = new System.Collections.Generic.List<(long TokenStart, long TokenEnd, string Path)>();

            // Same path tracking as FindJsonPathPositions; only array elements and containers are
            // left out of the positions list.
            while (reader.Read())
            {
                var tokenStart = reader.TokenStartIndex;

                switch (reader.TokenType)
                {
                    case JsonTokenType.PropertyName:
                        currentPropertyName = reader.GetString();
                        var currentPath = BuildPathWithArrayIndices(pathStack, currentPropertyName);

                        // PropertyName token in Utf8JsonReader.TokenStartIndex points at the opening quote.
                        // ValueSpan doesn't include quotes for property names, so compute the full token length
                        // by adding 2 for the surrounding quotes.
                        var nameLength = reader.HasValueSequence ? reader.ValueSequence.Length : reader.ValueSpan.Length;
                        // For "name" at byte 1 with a 4-byte raw name, the range is 1 to 7, which
                        // includes both quotes.
                        var endPos = tokenStart + nameLength + 2;

                        positions.Add((tokenStart, endPos, currentPath));
                        break;

                    case JsonTokenType.StartObject:
                        IncrementArrayIndexIfNeeded(pathStack, containerIsArrayStack);
                        if (currentPropertyName != null)
                        {
                            pathStack.Push((currentPropertyName, -1));
                            containerIsNamedProperty.Push(true);
                            currentPropertyName = null;
                        }
                        else
                        {
                            containerIsNamedProperty.Push(false);
                        }
                        containerIsArrayStack.Push(false);
                        break;

                    case JsonTokenType.StartArray:
                        IncrementArrayIndexIfNeeded(pathStack, containerIsArrayStack);
                        if (currentPropertyName != null)
                        {
                            pathStack.Push((currentPropertyName, -1));
                            containerIsNamedProperty.Push(true);
                            currentPropertyName = null;
                        }
                        else
                        {
                            containerIsNamedProperty.Push(false);
                        }
                        containerIsArrayStack.Push(true);
                        break;

                    case JsonTokenType.EndObject:
                    case JsonTokenType.EndArray:
                        if (containerIsArrayStack.Count > 0) containerIsArrayStack.Pop();
                        if (containerIsNamedProperty.Count > 0 && containerIsNamedProperty.Pop())
                            pathStack.Pop();
                        currentPropertyName = null;
                        break;

                    // A scalar that follows a property name is recorded under that property's
                    // path, so a tap on the value resolves like a tap on its name.
                    case JsonTokenType.String:
                    case JsonTokenType.Number:
                    case JsonTokenType.True:
                    case JsonTokenType.False:
                    case JsonTokenType.Null:
                        // A scalar with no pending name is an array element; it advances the index
                        // but is not recorded.
                        if (currentPropertyName == null)
                            IncrementArrayIndexIfNeeded(pathStack, containerIsArrayStack);
                        if (currentPropertyName != null)
                        {
                            var propPath = BuildPathWithArrayIndices(pathStack, currentPropertyName);
                            long valueLength = reader.HasValueSequence ? (long)reader.ValueSequence.Length : reader.ValueSpan.Length;
                            // String values get two extra bytes for their quotes; numbers,
                            // booleans and null have none.
                            var extra = reader.TokenType == JsonTokenType.String ? 2 : 0;
                            positions.Add((tokenStart, tokenStart + valueLength + extra, propPath));
                            currentPropertyName = null;
                        }
                        break;
                }
            }

            // An empty document or one with only containers has nothing to match.
            if (positions.Count == 0) return null;

            // First pass: check containment using byteOffset
            foreach (var pos in positions)
            {
                // Both ends are inclusive, so a caret just after a closing quote still counts;
                // ranges are checked in document order and the first hit wins.
                var start = pos.TokenStart;
                var end = pos.TokenEnd;
                if (byteOffset >= start && byteOffset <= end)
                {
                    return pos.Path;
                }
            }

            // If none contain the byte offset, pick the nearest token
            string closestPath = null;
            long closestDistance = long.MaxValue;
            foreach (var pos in positions)
            {
                var start = pos.TokenStart;
                var end = pos.TokenEnd;
                // Distance is measured to the near edge of each range; ties keep the earlier range
                // because the comparison below is strict.
                long dist = byteOffset < start ? start - byteOffset : byteOffset - end;
                if (dist < closestDistance)
                {
                    closestDistance = dist;
                    closestPath = pos.Path;
                }
            }

            // A tap on whitespace or punctuation more than 50 bytes from any recorded token
            // selects nothing.
            const int maxDistance = 50;
            return closestDistance <= maxDistance ? closestPath : null;
        }
        catch (Exception)
        {
            // Any reader or conversion failure results in "no path" instead of an exception in the
            // tap handler.
            return null;
        }
    }

    /// <summary>
    /// If the innermost open container is an array, increments the index of the top pathStack
    /// entry, so the first element turns -1 into 0. It does nothing when no array is open or
    /// pathStack is empty, for example in a root-level array.
    /// </summary>
    private static void IncrementArrayIndexIfNeeded(System.Collections.Generic.Stack<(string Name, int Index)> pathStack, System.Collections.Generic.Stack<bool> containerIsArrayStack)
    {
        if (containerIsArrayStack.Count > 0 && containerIsArrayStack.Peek() && pathStack.Count > 0)
        {
            var last = pathStack.Pop();
            pathStack.Push((last.Name, last.Index + 1));
        }
    }

    /// <summary>
    /// Joins the stack from outermost to innermost, writing "name[i]" for entries with an index of
    /// 0 or more and the plain name otherwise, then adds the property name; with ("a",0) and "b"
    /// this gives "a[0].b".
    /// </summary>
    private static string BuildPathWithArrayIndices(System.Collections.Generic.Stack<(string Name, int Index)> pathStack, string propertyName)
    {
        var parts = pathStack.Reverse().Select(s => s.Index >= 0 ? $"{s.Name}[{s.Index}]" : s.Name).ToList();
        if (!string.IsNullOrEmpty(propertyName))
            parts.Add(propertyName);
        return string.Join(".", parts);
    }

    /// <summary>
    /// Converts the pointer position to a document offset and passes it to ShowHoverTooltip; when
    /// no text position is found, the tooltip is hidden.
    /// </summary>
    private void OnPointerMoved(object sender, PointerEventArgs e)
    {
        var editor = this.FindControl<TextEditor>("TextEditor");
        if (editor == null) return;
        
        // Check if visual lines are valid before calling GetPositionFloor
        if (!editor.TextArea.TextView.VisualLinesValid) return;
        
        try
        {
            var pointerPosition = e.GetPosition(editor.TextArea.TextView);
            
            // Get text position from pointer
            var textPosition = editor.TextArea.TextView.GetPositionFloor(pointerPosition + editor.TextArea.TextView.ScrollOffset);
            // Adding ScrollOffset turns the view-relative pointer point into document coordinates
            // before the lookup; a null result means the pointer is past the text.
            if (textPosition.HasValue)
            {
                // This is a character offset, which matches the ranges in _mappedRanges and the
                // error offsets computed below.
                var offset = editor.Document.GetOffset(textPosition.Value.Location);
                
                // Show tooltip if hovering over a mapped range or error
                ShowHoverTooltip(editor, offset, pointerPosition);
            }
            else
            {
                HideHoverTooltip();
            }
        }
        catch (VisualLinesInvalidException)
        {
            // Visual lines aren't ready yet, skip this update
        }
    }

    /// <summary>
    /// Leaving the text area always closes the tooltip and clears the popup flag.
    /// </summary>
    private void OnPointerExited(object sender, PointerEventArgs e)
    {
        HideHoverTooltip();
    }

    /// <summary>
    /// Mapped ranges are checked before errors, so where both overlap the mapping popup wins.
    /// Entering a new mapped path starts a 400 ms delay; moving within the same path returns
    /// without starting another one.
    /// </summary>
    private void ShowHoverTooltip(TextEditor editor, int offset, Point position)
    {
        // Check if over a mapped range
        foreach (var kvp in _mappedRanges)
        {
            var (start, end, mapping) = (kvp.Value.Start, kvp.Value.End, kvp.Value.Mapping);
            if (offset >= start && offset <= end)
            {
                // Delay tooltip appearance (non-blocking)
                var now = DateTime.Now;
                // Only a change of hovered path schedules a popup, so moving the pointer around
                // inside one range does not stack up delayed calls.
                if (_lastHoverPath != kvp.Key)
                {
                    _lastHoverPath = kvp.Key;
                    _lastHoverTime = now;
                    
                    // Delay tooltip by 400ms - using non-blocking approach
                    Avalonia.Threading.Dispatcher.UIThread.Post(async () =>
                    {
                        await System.Threading.Tasks.Task.Delay(400);
                        // The popup shows only if the pointer is still on the same path after the
                        // delay and no popup is open yet; leaving every target sets _lastHoverPath
                        // to null, which cancels it.
                        if (_lastHoverPath == kvp.Key && !_isPopupShowing)
                        {
                            ShowMappingPopup(editor, mapping, position);
                        }
                    });
                }
                // Returning here also skips the error check for this pointer position.
                return;
            }
        }

        // Check if over an error
        var errors = Errors?.ToList() ?? new System.Collections.Generic.List<JsonError>();
        // Each error's span starts at its line's start offset plus ColumnNumber and runs for
        // Length characters, with both ends inclusive.
        foreach (var error in errors)
        {
            var line = editor.Document.GetLineByNumber(error.LineNumber);
            // For an error on a line starting at offset 40 with ColumnNumber 5 and Length 3, the
            // hover span is 45 to 48.
            var errorOffset = line.Offset + error.ColumnNumber;
            var errorEnd = errorOffset + error.Length;
            
            if (offset >= errorOffset && offset <= errorEnd)
            {
                if (_hoverTooltip == null)
                {
                    _hoverTooltip = new ToolTip();
                }
                _hoverTooltip.Content = error.Message;
                // The error message string itself is set as the editor's tooltip, replacing any
                // mapping popup that was shown before.
                ToolTip.SetTip(editor, _hoverTooltip.Content);
                ToolTip.SetIsOpen(editor, true);
                return;
            }
        }

        // No hover target
        _lastHoverPath = null;
        HideHoverTooltip();
    }

    /// <summary>
    /// Builds a small dark card with the parameter name, its data type with "(required)" when
    /// needed, and the description if there is one, then shows it as the editor's tooltip.
    /// </summary>
    private void ShowMappingPopup(TextEditor editor, MappingInfo mapping, Point position)
    {
        _isPopupShowing = true;
        
        var panel = new StackPanel 
        { 
            Margin = new Thickness(8), 
            Spacing = 4 
        };

        // Parameter name
        panel.Children.Add(new TextBlock 
        { 
            Text = mapping.ParameterName, 
            FontWeight = FontWeight.Bold,
            FontSize = 13,
            Foreground = Brushes.White
        });

        // Data type and required status
        var typeText = mapping.DataType;
        // The required marker is added to the type text so both appear on one line.
        if (mapping.IsRequired)
            typeText += " (required)";
        panel.Children.Add(new TextBlock 
        { 
            Text = typeText, 
            FontSize = 11,
            Foreground = new SolidColorBrush(Color.FromRgb(180, 180, 180))
        });

        // Description if available
        if (!string.IsNullOrWhiteSpace(mapping.Description))
        {
            panel.Children.Add(new TextBlock 
            { 
                Text = mapping.Description, 
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 250,
                Foreground = new SolidColorBrush(Color.FromRgb(200, 200, 200)),
                Margin = new Thickness(0, 4, 0, 0)
            });
        }

        var border = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(45, 45, 48)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(80, 80, 85)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Child = panel
        };

        // The tooltip belongs to the editor, not to the hovered text, so the next SetTip call or
        // HideHoverTooltip replaces or closes it.
        ToolTip.SetTip(editor, border);
        ToolTip.SetIsOpen(editor, true);
    }

    /// <summary>
    /// Closes any tooltip on the editor and clears _isPopupShowing so the next hovered mapping can
    /// open its popup again.
    /// </summary>
    private void HideHoverTooltip()
    {
        _isPopupShowing = false;
        var editor = this.FindControl<TextEditor>("TextEditor");
        if (editor != null)
        {
            ToolTip.SetIsOpen(editor, false);
        }
    }
}
