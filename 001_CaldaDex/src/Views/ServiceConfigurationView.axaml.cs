/*
 * Builds the service pricing screen in code rather than from markup. Every value comes from
 * bindings against the inherited DataContext. InitializeComponent stacks four sections in one
 * scroll viewer: a header, a toolbar of command buttons and mode toggles, a simple form with
 * service group cards, and a JSON editor with an issues panel. View model flags such as
 * ShowSimpleView, ShowTabControl and ShowJsonButtons decide which sections and buttons are
 * visible. The JSON editor's text cannot be bound, so events keep it in step with
 * EditableConfigurationJson.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Interactivity;
using AvaloniaEdit;
using AvaloniaEdit.TextMate;
using CaldaDex.ViewModels;
using Avalonia.VisualTree;

namespace CaldaDex.Views;

public partial class ServiceConfigurationView : UserControl
{
    /// <summary>
    /// One name scope serves the whole tree. The editor card registers its editor in it, and
    /// Complete runs only after every section is built, because a completed scope takes no more
    /// registrations. SetNameScope attaches the scope to this view, so name lookups starting here
    /// can find the editor.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        var root = new StackPanel
        {
            Spacing = 20,
            Margin = new Thickness(30, 20, 30, 20)
        };
        root.Children.Add(CreateHeader());
        root.Children.Add(CreateToolbar());
        root.Children.Add(CreateSimpleView());
        root.Children.Add(CreateJsonEditorCard(nameScope));

        Content = new ScrollViewer { Content = root };

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Static because it only builds new controls. The header is a title row with an icon glyph and
    /// title, then a wrapping description, with a 20 pixel gap below.
    /// </summary>
    private static Control CreateHeader()
    {
        var titleRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10
        };

        var icon = new TextBlock
        {
            Text = "\uF51E",
            FontFamily = IconFontFamily(),
            FontSize = 24,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Foregrounds come from named resources through BindResource rather than fixed brushes, so
        // they follow resource changes such as a theme switch.
        BindResource(icon, TextBlock.ForegroundProperty, "PrimaryTextBrush");
        titleRow.Children.Add(icon);

        var title = new TextBlock
        {
            Text = "Service Pricing",
            FontSize = 24,
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center
        };
        BindResource(title, TextBlock.ForegroundProperty, "PrimaryTextBrush");
        titleRow.Children.Add(title);

        var description = new TextBlock
        {
            Text = "Configure pricing, access duration, and service quality guarantees for your deployed services.",
            FontSize = 14,
            TextWrapping = TextWrapping.Wrap,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        BindResource(description, TextBlock.ForegroundProperty, "SecondaryTextBrush");

        var header = new StackPanel
        {
            Spacing = 8,
            Margin = new Thickness(0, 0, 0, 20)
        };
        header.Children.Add(titleRow);
        header.Children.Add(description);
        return header;
    }

    private static Control CreateToolbar()
    {
        // Column 0 is a star column, so the actions take all leftover width. Column 1 is empty and
        // sizes to zero, which pushes the toggles in column 2 to the right edge.
        var toolbar = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto")
        };

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10
        };
        Grid.SetColumn(actions, 0);

        var applyButton = CreateAccentButton();
        applyButton.Content = "Apply Pricing To Server";
        applyButton.Margin = new Thickness(0, 0, 10, 0);
        // The path goes through the nearest UserControl ancestor, which is this view. SaveCommand
        // therefore comes from the same DataContext as the other bindings, named explicitly in the
        // path.
        applyButton.Bind(Button.CommandProperty, new Binding("DataContext.SaveCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl)
            }
        });
        // The button stays disabled until the view model's HasUnsavedChanges becomes true.
        applyButton.Bind(InputElement.IsEnabledProperty, new Binding("HasUnsavedChanges"));
        actions.Children.Add(applyButton);

        var saveButton = CreateAccentButton();
        // Save and Reset share the ShowJsonButtons flag, so they appear and disappear together.
        // Each binds its own command by name on the view model.
        saveButton.Bind(Button.CommandProperty, new Binding("SaveJsonChangesCommand"));
        saveButton.Bind(Visual.IsVisibleProperty, new Binding("ShowJsonButtons"));
        saveButton.Content = CreateIconLabel("\uF0C7", "Save");
        actions.Children.Add(saveButton);

        var resetButton = CreateAccentButton();
        resetButton.Bind(Button.CommandProperty, new Binding("ResetJsonToCurrentCommand"));
        resetButton.Bind(Visual.IsVisibleProperty, new Binding("ShowJsonButtons"));
        resetButton.Content = CreateIconLabel("\uF021", "Reset to Current");
        actions.Children.Add(resetButton);

        toolbar.Children.Add(actions);

        var modes = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };
        Grid.SetColumn(modes, 2);
        // Each toggle binds its checked state to one flag and its visibility to another. IsChecked
        // binds two-way by default, so a click writes back to ServerMode or AdvancedMode.
        modes.Children.Add(CreateModeToggle("Server", "ServerMode", "ShowServerToggle"));
        modes.Children.Add(CreateModeToggle("Advanced", "AdvancedMode", "ShowAdvancedToggle"));
        toolbar.Children.Add(modes);

        return toolbar;
    }

    private Control CreateSimpleView()
    {
        var simpleView = new StackPanel();
        // Hiding this panel when ShowSimpleView is false hides the general card and the group
        // cards together. Their bindings stay attached while hidden.
        simpleView.Bind(Visual.IsVisibleProperty, new Binding("ShowSimpleView"));

        var generalCard = new Border
        {
            CornerRadius = new CornerRadius(12),
            Margin = new Thickness(0, 0, 0, 20)
        };
        BindResource(generalCard, Border.BackgroundProperty, "CardBackgroundBrush");

        var generalContent = new StackPanel();

        // The header has rounded top corners and no bottom border, and the body has rounded bottom
        // corners and no top border. Together they draw one outlined card whose radius matches the
        // outer 12.
        var generalHeader = new Border
        {
            CornerRadius = new CornerRadius(12, 12, 0, 0),
            Padding = new Thickness(20, 15, 20, 15),
            BorderThickness = new Thickness(1, 1, 1, 0)
        };
        BindResource(generalHeader, Border.BackgroundProperty, "HeaderBackgroundBrush");
        BindResource(generalHeader, Border.BorderBrushProperty, "CardBorderBrush");

        var generalTitle = new TextBlock
        {
            Text = "General",
            FontSize = 18,
            FontWeight = FontWeight.SemiBold
        };
        BindResource(generalTitle, TextBlock.ForegroundProperty, "HeaderForegroundBrush");
        generalHeader.Child = generalTitle;
        generalContent.Children.Add(generalHeader);

        var generalBody = new Border
        {
            CornerRadius = new CornerRadius(0, 0, 12, 12),
            BorderThickness = new Thickness(1, 0, 1, 1),
            Padding = new Thickness(20)
        };
        BindResource(generalBody, Border.BackgroundProperty, "CardBackgroundBrush");
        BindResource(generalBody, Border.BorderBrushProperty, "CardBorderBrush");

        var fields = new StackPanel { Spacing = 12 };

        fields.Children.Add(CreateFieldLabel("Server cost:"));

        var serverCost = new TextBlock { FontSize = 12 };
        // Read-only text; nothing here writes ServerCostInfo back.
        serverCost.Bind(TextBlock.TextProperty, new Binding("ServerCostInfo"));
        BindResource(serverCost, TextBlock.ForegroundProperty, "TertiaryTextBrush");
        fields.Children.Add(serverCost);

        fields.Children.Add(CreateFieldLabel("Quote duration:"));

        var durationRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*")
        };

        // The quote duration stays within 1 to 999999. With Increment 1 and format F0, the spinner
        // moves in whole steps shown without decimals, for example 30 to 31.
        var durationValue = new NumericUpDown
        {
            Minimum = 1m,
            Maximum = 999999m,
            Increment = 1m,
            FormatString = "F0",
            MinWidth = 80
        };
        Grid.SetColumn(durationValue, 0);
        // Two-way, so edits in the spinner reach QuoteValidityDuration and changes from the view
        // model appear in the spinner.
        durationValue.Bind(NumericUpDown.ValueProperty, new Binding("QuoteValidityDuration") { Mode = BindingMode.TwoWay });
        ToolTip.SetTip(durationValue, "How long issued quotes are valid for");
        durationRow.Children.Add(durationValue);

        var durationUnit = new ComboBox
        {
            Margin = new Thickness(8, 0, 0, 0),
            Width = 80
        };
        Grid.SetColumn(durationUnit, 1);
        durationUnit.Bind(ItemsControl.ItemsSourceProperty, new Binding("DurationUnits"));
        // The combo box lists DurationUnits and writes the chosen unit back to QuoteValidityUnit.
        // QuoteValiditySummary fills the star column beside it.
        durationUnit.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("QuoteValidityUnit") { Mode = BindingMode.TwoWay });
        durationRow.Children.Add(durationUnit);

        var durationSummary = new TextBlock
        {
            Margin = new Thickness(16, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 12,
            FontStyle = FontStyle.Italic
        };
        Grid.SetColumn(durationSummary, 2);
        durationSummary.Bind(TextBlock.TextProperty, new Binding("QuoteValiditySummary"));
        BindResource(durationSummary, TextBlock.ForegroundProperty, "TertiaryTextBrush");
        durationRow.Children.Add(durationSummary);

        fields.Children.Add(durationRow);
        generalBody.Child = fields;
        generalContent.Children.Add(generalBody);
        generalCard.Child = generalContent;
        simpleView.Children.Add(generalCard);

        var groupsSection = new StackPanel();

        var groupsHint = new TextBlock
        {
            Text = "Click the broader pricing categories below to price them for this service.",
            FontSize = 14,
            FontWeight = FontWeight.Medium,
            Margin = new Thickness(0, 0, 0, 16)
        };
        BindResource(groupsHint, TextBlock.ForegroundProperty, "PrimaryTextBrush");
        groupsSection.Children.Add(groupsHint);

        // Items are ServiceGroupViewModel instances. Each one gets the same card built by
        // BuildServiceGroupCard, and the data context supplies its values.
        var serviceGroups = new ItemsControl
        {
            ItemsPanel = WrapItemsPanel,
            ItemTemplate = new FuncDataTemplate<ServiceGroupViewModel>((_, _) => BuildServiceGroupCard())
        };
        // One card is built per entry in DisplayServiceGroups. The wrap panel lets the cards flow
        // onto new rows as width runs out.
        serviceGroups.Bind(ItemsControl.ItemsSourceProperty, new Binding("DisplayServiceGroups"));
        groupsSection.Children.Add(serviceGroups);

        simpleView.Children.Add(groupsSection);
        return simpleView;
    }

    private Control CreateJsonEditorCard(NameScope nameScope)
    {
        var card = new Border
        {
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(0)
        };
        BindResource(card, Border.BackgroundProperty, "CardBackgroundBrush");
        // The whole expert editor card shows only while ShowTabControl is true, independent of the
        // simple view's flag.
        card.Bind(Visual.IsVisibleProperty, new Binding("ShowTabControl"));

        var layout = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
            Margin = new Thickness(20)
        };

        var heading = new StackPanel
        {
            Spacing = 10,
            Margin = new Thickness(0, 0, 0, 20)
        };
        Grid.SetRow(heading, 0);

        var titleRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto")
        };
        titleRow.Children.Add(new TextBlock
        {
            Text = "Expert JSON Editor",
            FontSize = 18,
            FontWeight = FontWeight.Bold
        });

        var editorActions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };
        Grid.SetColumn(editorActions, 1);
        // Format and Validate only bind commands by name. What they do to the JSON is up to the
        // view model.
        editorActions.Children.Add(CreateEditorButton("Format", "FormatJsonCommand", "Format JSON with proper indentation"));
        editorActions.Children.Add(CreateEditorButton("Validate", "ValidateJsonCommand", "Validate JSON against schema"));
        titleRow.Children.Add(editorActions);
        heading.Children.Add(titleRow);

        var editorDescription = new TextBlock
        {
            Text = "Direct JSON editing of the complete BrileVo configuration with live validation.",
            FontSize = 14
        };
        BindResource(editorDescription, TextBlock.ForegroundProperty, "TertiaryTextBrush");
        heading.Children.Add(editorDescription);
        layout.Children.Add(heading);

        // The root stack panel sits in a ScrollViewer and gets unbounded height, so the fixed 600
        // gives the editor a bounded area to scroll within instead of growing with its text.
        var editorFrame = new Border
        {
            CornerRadius = new CornerRadius(8),
            Height = 600
        };
        Grid.SetRow(editorFrame, 1);
        BindResource(editorFrame, Border.BackgroundProperty, "CardBackgroundBrush");
        editorFrame.Classes.Add("shadow");

        // The issues column is fixed at 300 pixels. The editor host takes the rest but keeps at
        // least 400 through its MinWidth.
        var editorGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,300"),
            ColumnSpacing = 0,
            Height = 600
        };

        var editorHost = new Border
        {
            CornerRadius = new CornerRadius(8, 0, 0, 8),
            Height = 600,
            MinWidth = 400
        };
        Grid.SetColumn(editorHost, 0);
        BindResource(editorHost, Border.BackgroundProperty, "CardBackgroundBrush");

        // Line numbers are on and wrapping is off, so long JSON lines scroll sideways. The font
        // list is tried in order until a monospaced font is found.
        var jsonEditor = new TextEditor
        {
            Name = "JsonEditorDirect",
            FontFamily = new FontFamily("Consolas,Monaco,Courier New,monospace"),
            FontSize = 12,
            ShowLineNumbers = true,
            WordWrap = false,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        // Setting Name alone does not add a code-built control to any scope. Registering it lets
        // lookups by "JsonEditorDirect" from this view reach the editor.
        nameScope.Register("JsonEditorDirect", jsonEditor);
        // The editor's text is not a bindable property, so it follows EditableConfigurationJson
        // both ways through events.
        jsonEditor.TextChanged += (_, _) =>
        {
            // The equality check stops a write-back loop. When the text was just copied from the
            // view model, both sides already match and nothing is assigned.
            if (DataContext is ServiceConfigurationViewModel vm && vm.EditableConfigurationJson != jsonEditor.Text)
                vm.EditableConfigurationJson = jsonEditor.Text;
        };
        // Runs on every DataContext change. A context of another type is ignored and the editor
        // keeps its current text, while a null JSON string is shown as empty text.
        DataContextChanged += (_, _) =>
        {
            if (DataContext is not ServiceConfigurationViewModel vm)
                return;
            jsonEditor.Text = vm.EditableConfigurationJson ?? string.Empty;
            vm.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(ServiceConfigurationViewModel.EditableConfigurationJson))
                    Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                    {
                        // Checked again inside the queued action, since the values may match by
                        // then. For example, after typing "{", TextChanged has already pushed the
                        // text to the view model, so the queued copy finds equal strings and
                        // leaves the editor untouched.
                        if (jsonEditor.Text != vm.EditableConfigurationJson)
                            jsonEditor.Text = vm.EditableConfigurationJson ?? string.Empty;
                    });
            };
        };
        BindResource(jsonEditor, TemplatedControl.BackgroundProperty, "CardBackgroundBrush");
        BindResource(jsonEditor, TemplatedControl.ForegroundProperty, "PrimaryTextBrush");
        editorHost.Child = jsonEditor;
        editorGrid.Children.Add(editorHost);

        // A left border only, separating the issues column from the editor.
        var issuesHost = new Border
        {
            BorderBrush = new ImmutableSolidColorBrush(Color.Parse("#E5E7EB")),
            BorderThickness = new Thickness(1, 0, 0, 0),
            CornerRadius = new CornerRadius(0, 8, 8, 0)
        };
        Grid.SetColumn(issuesHost, 1);
        BindResource(issuesHost, Border.BackgroundProperty, "NeutralBackgroundBrush");

        var issuesScroller = new ScrollViewer
        {
            Padding = new Thickness(15)
        };

        var issuesOuter = new StackPanel { Spacing = 15 };
        var issues = new StackPanel { Spacing = 8 };

        issues.Children.Add(new TextBlock
        {
            Text = "Issues",
            FontWeight = FontWeight.SemiBold,
            FontSize = 14
        });

        var successGreen = new ImmutableSolidColorBrush(Color.Parse("#16A34A"));

        var noIssues = new Border
        {
            BorderBrush = successGreen,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(8)
        };
        BindResource(noIssues, Border.BackgroundProperty, "SuccessBackgroundBrush");
        // The leading "!" turns Count into a boolean and negates it. A count of 0 shows this
        // panel, and a count of 2 hides it.
        noIssues.Bind(Visual.IsVisibleProperty, new Binding("!ValidationErrors.Count"));

        var noIssuesContent = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5
        };
        noIssuesContent.Children.Add(new TextBlock
        {
            Text = "\uF00C",
            FontFamily = IconFontFamily(),
            FontSize = 14,
            Foreground = successGreen
        });
        noIssuesContent.Children.Add(new TextBlock
        {
            Text = "No Issues",
            FontSize = 12,
            FontWeight = FontWeight.Medium
        });
        noIssues.Child = noIssuesContent;
        issues.Children.Add(noIssues);

        // Items are typed as object, so any error entry the view model supplies is accepted.
        // CreateErrorMessage decides how it is shown.
        var errors = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<object>((_, _) => CreateErrorMessage())
        };
        errors.Bind(ItemsControl.ItemsSourceProperty, new Binding("ValidationErrors"));
        // The counterpart of the panel above: the error list is visible when Count converts to
        // true, so only one of the two shows at a time.
        errors.Bind(Visual.IsVisibleProperty, new Binding("ValidationErrors.Count"));
        issues.Children.Add(errors);

        // Warnings have no visibility binding. An empty ValidationWarnings collection simply
        // renders no items below the errors.
        var warnings = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<object>((_, _) => CreateWarningMessage())
        };
        warnings.Bind(ItemsControl.ItemsSourceProperty, new Binding("ValidationWarnings"));
        issues.Children.Add(warnings);

        issuesOuter.Children.Add(issues);
        issuesScroller.Content = issuesOuter;
        issuesHost.Child = issuesScroller;
        editorGrid.Children.Add(issuesHost);

        editorFrame.Child = editorGrid;
        layout.Children.Add(editorFrame);
        card.Child = layout;
        return card;
    }

    /// <summary>
    /// Shared look for toolbar buttons: the accent brush as fill and the card background brush as
    /// text color. Callers set Content, Command and any extra bindings.
    /// </summary>
    private static Button CreateAccentButton()
    {
        var button = new Button
        {
            BorderThickness = new Thickness(0),
            Padding = new Thickness(15, 8, 15, 8),
            CornerRadius = new CornerRadius(6)
        };
        BindResource(button, TemplatedControl.BackgroundProperty, "AccentBrush");
        BindResource(button, TemplatedControl.ForegroundProperty, "CardBackgroundBrush");
        return button;
    }

    /// <summary>
    /// The command is resolved by path on the inherited DataContext, and the tooltip text is fixed.
    /// </summary>
    private static Button CreateEditorButton(string label, string commandPath, string tip)
    {
        var button = new Button
        {
            Content = label,
            Padding = new Thickness(12, 6, 12, 6),
            FontSize = 12
        };
        button.Bind(Button.CommandProperty, new Binding(commandPath));
        ToolTip.SetTip(button, tip);
        return button;
    }

    /// <summary>
    /// The glyph is drawn with IconFontFamily, so how it looks depends on that resource. The label
    /// beside it uses the default font.
    /// </summary>
    private static StackPanel CreateIconLabel(string icon, string label)
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6
        };
        panel.Children.Add(new TextBlock
        {
            Text = icon,
            FontFamily = IconFontFamily(),
            FontSize = 14,
            VerticalAlignment = VerticalAlignment.Center
        });
        panel.Children.Add(new TextBlock
        {
            Text = label,
            VerticalAlignment = VerticalAlignment.Center
        });
        return panel;
    }

    /// <summary>
    /// The outline class lets styles target these toggles. Both paths are bound one after the
    /// other, with no link between checked state and visibility.
    /// </summary>
    private static ToggleButton CreateModeToggle(string label, string checkedPath, string visiblePath)
    {
        var toggle = new ToggleButton
        {
            MinWidth = 80,
            Content = new TextBlock
            {
                Text = label,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            }
        };
        toggle.Bind(ToggleButton.IsCheckedProperty, new Binding(checkedPath));
        toggle.Bind(Visual.IsVisibleProperty, new Binding(visiblePath));
        toggle.Classes.Add("outline");
        return toggle;
    }

    private static TextBlock CreateFieldLabel(string text)
    {
        var label = new TextBlock
        {
            Text = text,
            FontSize = 14,
            FontWeight = FontWeight.Medium
        };
        BindResource(label, TextBlock.ForegroundProperty, "SecondaryTextBrush");
        return label;
    }

    /// <summary>
    /// GetResourceObservable produces the resource's value and produces it again whenever the
    /// lookup result changes, for example when the control joins the tree or the resource is
    /// replaced. Bind keeps the property tied to the latest value.
    /// </summary>
    private static void BindResource(Control control, AvaloniaProperty property, string key)
    {
        control.Bind(property, control.GetResourceObservable(key));
    }

    private static FontFamily IconFontFamily()
    {
        // Looked up once per call, with no tracking of later changes. It falls back to
        // FontFamily.Default when there is no Application, the key is missing or the resource is
        // not a FontFamily.
        return Application.Current?.FindResource("IconFontFamily") as FontFamily ?? FontFamily.Default;
    }
}
