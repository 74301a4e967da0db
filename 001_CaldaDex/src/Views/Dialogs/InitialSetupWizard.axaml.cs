/*
 * Builds the first-run setup window entirely in code. The window is borderless, and
 * InitializeComponent stacks a custom title bar, a header, four step panels and a navigation bar,
 * each bound by property name to the data context. Which step panel and which navigation buttons
 * show, and whether those buttons are enabled, comes from view-model booleans such as
 * IsPasswordStep, CanGoNext and IsPasswordValid, so the view keeps no step state of its own. Theme
 * brushes are attached as resource observables, and Enter presses from the window and from focused
 * text boxes go to HandleEnterKey, which picks the command for the current step.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using Avalonia.Styling;
using System;
using Avalonia.Threading;
using CaldaDex.ViewModels.Dialogs;

namespace CaldaDex.Views.Dialogs
{
    public partial class InitialSetupWizard : Window
    {
        // Observer to detect when the dialog is actually closed by user
        private IDisposable? _visibilityObserver;
        /// <summary>
        /// Calls InitializeComponent first because the lookup of the close button by name only
        /// succeeds after that method has registered the name and completed the name scope; the
        /// key, focus and visibility handlers are then attached to the finished tree.
        /// </summary>
        public InitialSetupWizard()
        {
            InitializeComponent();

            // Setup explicit click handler for the close button as a fallback
            if (this.Find<Button>("CloseButton") is Button closeButton)
            {
                // The close button has no command binding, so this handler is its only action;
                // Close runs first and Hide follows it, and marking the event handled stops the
                // click from routing further up.
                closeButton.Click += (sender, e) => {
                    // Prevent default handling
                    e.Handled = true;

                    // Force immediate close
                    this.Close();

                    // Also directly hide it as a safeguard
                    this.Hide();
                };
            }

            // Handle Enter key press on the form
            // This will trigger the primary action button when Enter is pressed,
            // but only if that button is enabled (e.g., password is valid)
            this.KeyDown += InitialSetupWizard_KeyDown;

            // Setup explicit global key handling at the window level to catch 'Enter' key
            // even when focus is elsewhere. This is needed because Avalonia's KeyBinding
            // can't directly evaluate conditional enabling of commands.
            KeyDown += (sender, e) => {
                // HandleEnterKey returns true only when a command actually ran, so Enter stays
                // unhandled and keeps routing whenever the current step's command cannot execute.
                if (e.Key == Key.Enter)
                {
                    e.Handled = HandleEnterKey();
                }
            };

            // Additional direct handler for focus events on text boxes
            this.GotFocus += (sender, e) =>
            {
                // When a TextBox gets focus, add specific KeyDown handler that explicitly
                // checks for Enter and validation state
                if (e.Source is TextBox textBox)
                {
                    // Attached to the focused text box itself, so Enter is processed on the box
                    // before the KeyDown event bubbles up to the window-level handlers.
                    textBox.KeyDown += (s, args) =>
                    {
                        if (args.Key == Key.Enter)
                        {
                            args.Handled = HandleEnterKey();
                        }
                    };
                }
            };

            // Register for visibility changes to clean up event handlers
            this.PropertyChanged += (s, e) =>
            {
                // IsVisible carries a boxed bool, and cleanup runs only on a change to false, such
                // as when Close or Hide makes the window invisible; a change to true does nothing.
                if (e.Property == Control.IsVisibleProperty && !(bool)e.NewValue!)
                {
                    // Dialog is being closed/hidden, clean up event handlers
                    CleanupEventHandlers();
                }
            };

            // Setup shared titlebar drag behavior for title bar and container
            this.AttachSharedTitleBarDragHandler();
        }

        /// <summary>
        /// Chains to the parameterless constructor so the whole tree and its bindings exist before
        /// DataContext is set; assigning it then resolves every path-based binding, from Title to
        /// the step flags, against this view model.
        /// </summary>
        public InitialSetupWizard(InitialSetupWizardViewModel viewModel) : this()
        {
            DataContext = viewModel;
        }

        /// <summary>
        /// Uses one local NameScope, which CreateTitleBar fills with the drag area and close
        /// button; the scope is attached to the window and completed only after the tree is built,
        /// so name lookups made later in the constructor find those controls. SizeToContent lets
        /// the window follow its content, clamped between 600×550 and 800×800. Native decorations
        /// are removed and the client area is extended, so the custom title bar takes the place of
        /// the system chrome. The four sections are added top to bottom in the order they appear.
        /// </summary>
        private void InitializeComponent()
        {
            var nameScope = new NameScope();

            this.Bind(TitleProperty, new Binding("Title"));
            SizeToContent = SizeToContent.WidthAndHeight;
            MinWidth = 600;
            MinHeight = 550;
            MaxWidth = 800;
            MaxHeight = 800;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            CanResize = true;
            Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://CaldaDex/Assets/avalonia-logo.ico")));
            ExtendClientAreaToDecorationsHint = true;
            ExtendClientAreaChromeHints = ExtendClientAreaChromeHints.NoChrome;
            ExtendClientAreaTitleBarHeightHint = -1;
            SystemDecorations = SystemDecorations.None;

            var root = new StackPanel { Spacing = 0 };
            root.Children.Add(CreateTitleBar(nameScope));
            root.Children.Add(CreateHeader());
            root.Children.Add(CreateStepContent());
            root.Children.Add(CreateNavigation());
            Content = root;

            NameScope.SetNameScope(this, nameScope);
            nameScope.Complete();
        }

        /// <summary>
        /// Uses three grid columns: auto for the title, star for the drag area and auto for the
        /// close button, so the drag area takes all the width left between the title and the
        /// button.
        /// </summary>
        private Control CreateTitleBar(NameScope nameScope)
        {
            var titleBar = new Border
            {
                BorderThickness = new Thickness(0, 0, 0, 1),
                Height = 32
            };
            BindResource(titleBar, Border.BackgroundProperty, "HeaderBackgroundBrush");
            BindResource(titleBar, Border.BorderBrushProperty, "BorderBrush");

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));

            var titlePanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(12, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(titlePanel, 0);
            // Passes the ActionIconBrush key into CreateIcon, which looks up the brush once when
            // the icon is built, unlike the text below, whose foreground is bound to the resource.
            titlePanel.Children.Add(CreateIcon("\uF0E7", 14, "ActionIconBrush", new Thickness(0, 0, 8, 0)));

            var titleText = new TextBlock
            {
                FontSize = 13,
                FontWeight = FontWeight.Medium,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Binds to the same Title property as the window caption and the header, so all three
            // show the view model's text.
            titleText.Bind(TextBlock.TextProperty, new Binding("Title"));
            BindResource(titleText, TextBlock.ForegroundProperty, "PrimaryTextBrush");
            titlePanel.Children.Add(titleText);
            grid.Children.Add(titlePanel);

            // A transparent background, rather than none, makes the empty area receive pointer
            // input so it can act as a drag surface.
            var dragArea = new Border
            {
                Name = "TitleBarDragArea",
                Background = Brushes.Transparent
            };
            Grid.SetColumn(dragArea, 1);
            // Registered under the same string as its Name so that lookups through the window's
            // name scope return this instance.
            nameScope.Register("TitleBarDragArea", dragArea);
            grid.Children.Add(dragArea);

            var closeButton = new Button
            {
                Name = "CloseButton",
                Width = 46,
                Height = 32,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                CornerRadius = new CornerRadius(0)
            };
            Grid.SetColumn(closeButton, 2);
            nameScope.Register("CloseButton", closeButton);
            ToolTip.SetTip(closeButton, "Close");
            // Local styles scoped to this button: the first changes the background while the
            // pointer is over it, and the second targets TextBlocks inside the hovered button,
            // which here is the × glyph.
            closeButton.Styles.Add(new Style(x => x.OfType<Button>().Class(":pointerover"))
            {
                Setters = { new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0xFFE81123)) }
            });
            closeButton.Styles.Add(new Style(x => x.OfType<Button>().Class(":pointerover").Descendant().OfType<TextBlock>())
            {
                Setters = { new Setter(TextBlock.ForegroundProperty, Brushes.White) }
            });

            var closeGlyph = new TextBlock
            {
                Text = "×",
                FontSize = 18,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            BindResource(closeGlyph, TextBlock.ForegroundProperty, "SecondaryTextBrush");
            closeButton.Content = closeGlyph;
            grid.Children.Add(closeButton);

            titleBar.Child = grid;
            return titleBar;
        }

        /// <summary>
        /// Header with a large icon beside the bound title and a fixed subtitle; the icon font is
        /// read once through FindStaticResource, while the colours are bound through BindResource.
        /// </summary>
        private Control CreateHeader()
        {
            var header = new Border { Padding = new Thickness(30) };
            BindResource(header, Border.BackgroundProperty, "HeaderBackgroundBrush");

            var headerPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center
            };

            var headerIcon = new TextBlock
            {
                Text = "\uF0E7",
                FontSize = 32,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 15, 0)
            };
            // When the IconFontFamily key is missing or holds something other than a FontFamily,
            // the glyph keeps the default font.
            if (FindStaticResource("IconFontFamily") is FontFamily iconFont)
            {
                headerIcon.FontFamily = iconFont;
            }
            BindResource(headerIcon, TextBlock.ForegroundProperty, "AccentBrush");
            headerPanel.Children.Add(headerIcon);

            var textPanel = new StackPanel();
            var titleText = new TextBlock
            {
                FontSize = 24,
                FontWeight = FontWeight.Bold
            };
            titleText.Bind(TextBlock.TextProperty, new Binding("Title"));
            BindResource(titleText, TextBlock.ForegroundProperty, "PrimaryTextBrush");
            textPanel.Children.Add(titleText);

            var subtitleText = CreateText("Let's get you set up with BrileVo Desktop", "SecondaryTextBrush");
            subtitleText.FontSize = 14;
            textPanel.Children.Add(subtitleText);
            headerPanel.Children.Add(textPanel);

            header.Child = headerPanel;
            return header;
        }

        /// <summary>
        /// All four step panels stay in the tree at once, and only their IsVisible bindings change,
        /// so controls such as the password boxes keep their bound values when the user moves back
        /// and forth between steps.
        /// </summary>
        private Control CreateStepContent()
        {
            var content = new Border { Padding = new Thickness(30) };
            BindResource(content, Border.BackgroundProperty, "AppBackgroundBrush");

            var steps = new StackPanel { Spacing = 20 };
            steps.Children.Add(CreateWelcomeStep());
            steps.Children.Add(CreateVastAiStep());
            steps.Children.Add(CreatePasswordStep());
            steps.Children.Add(CreateCompleteStep());

            content.Child = steps;
            return content;
        }

        /// <summary>
        /// Welcome step with the theme picker and a security note card.
        /// </summary>
        private Control CreateWelcomeStep()
        {
            var step = CreateStepPanel("IsWelcomeStep");
            step.Children.Add(CreateStepHeading("Welcome to BrileVo Desktop!"));
            step.Children.Add(CreateParagraph("BrileVo Desktop allows you to monetise your servers and ML models, or pay for access to computing resources for your machine learning and compute-intensive tasks.", 15));
            step.Children.Add(CreateParagraph("This wizard will guide you through the initial setup process to get you started.", 15));

            var themeComboBox = new ComboBox
            {
                MinWidth = 200,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            // SelectedItem on a SelectingItemsControl binds two-way by default, so picking an
            // entry writes it back to SelectedTheme on the view model.
            themeComboBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("AvailableThemes"));
            themeComboBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedTheme"));

            // Everything after the title is passed to CreateCard's params body and appended below
            // the card's header row in the given order.
            step.Children.Add(CreateCard("CardBackgroundBrush", "CardBorderBrush", new Thickness(0, 0, 0, 20),
                "\uF53F", "ActionIconBrush", "Choose Your Theme",
                CreateParagraph("Select a theme for the application. You can change this later in Settings.", 10, "SecondaryTextBrush"),
                themeComboBox));

            step.Children.Add(CreateCard("InfoBackgroundBrush", "InfoBrush", new Thickness(0),
                "\uF023", "ActionIconBrush", "Security First",
                CreateParagraph("BrileVo Desktop uses double encryption to keep your data secure:", 8),
                CreateParagraph("• Your master password encrypts all sensitive data", 4),
                CreateParagraph("• Your operating system's secure storage provides an additional layer", 0)));

            return step;
        }

        /// <summary>
        /// Step whose panel is shown while IsVastAiStep is true; the card with the register button
        /// and the card marking the step as optional are stacked below the intro text.
        /// </summary>
        private Control CreateVastAiStep()
        {
            var step = CreateStepPanel("IsVastAiStep");
            step.Children.Add(CreateStepHeading("Vast.ai Integration"));
            step.Children.Add(CreateParagraph("To create and manage your own GPU servers, you'll need a Vast.ai account. Vast.ai is a decentralized cloud computing platform that provides access to low-cost GPU servers.", 15));

            var registerButton = new Button
            {
                Content = "Register with Vast.ai",
                Padding = new Thickness(20, 10),
                HorizontalAlignment = HorizontalAlignment.Left
            };
            // Bound by path, so the click runs whatever OpenVastAiRegistrationCommand the data
            // context exposes.
            registerButton.Bind(Button.CommandProperty, new Binding("OpenVastAiRegistrationCommand"));
            BindResource(registerButton, TemplatedControl.BackgroundProperty, "AccentBrush");
            // Uses the card background brush as the text colour so the label follows the theme
            // resource on the accent-coloured button.
            BindResource(registerButton, TemplatedControl.ForegroundProperty, "CardBackgroundBrush");

            step.Children.Add(CreateCard("InfoBackgroundBrush", "InfoBrush", new Thickness(0, 20, 0, 20),
                "\uF135", "ActionIconBrush", "Get Started with Vast.ai",
                CreateParagraph("Click the button below to register for a Vast.ai account using our referral link. This helps support the development of BrileVo Desktop at no cost to you.", 15),
                registerButton));

            step.Children.Add(CreateCard("WarningBackgroundBrush", "WarningBrush", new Thickness(0, 0, 0, 20),
                "\uF071", "WarningIconBrush", "Optional Step",
                CreateParagraph("If you only want to use BrileVo Desktop as a consumer (rent servers created by others), you can skip this step and set up Vast.ai integration later in the settings.", 0)));

            return step;
        }

        /// <summary>
        /// Password step: two masked boxes, a requirements card and an error panel bound to
        /// ErrorMessage.
        /// </summary>
        private Control CreatePasswordStep()
        {
            var step = CreateStepPanel("IsPasswordStep");
            step.Children.Add(CreateStepHeading("Create Master Password"));
            step.Children.Add(CreateParagraph("Your master password is used to encrypt all sensitive data stored by BrileVo Desktop, including your API keys and account information.", 15));

            var fields = new StackPanel { Margin = new Thickness(0, 20, 0, 0) };
            fields.Children.Add(CreateFieldLabel("Master Password:"));
            // TextBox.Text binds two-way by default, so each edit writes MasterPassword into the
            // view model, and the same happens for ConfirmPassword below.
            fields.Children.Add(CreatePasswordBox("MasterPassword"));
            fields.Children.Add(CreateFieldLabel("Confirm Password:"));

            var confirmPasswordBox = CreatePasswordBox("ConfirmPassword");
            var enterBinding = new KeyBinding { Gesture = KeyGesture.Parse("Enter") };
            // A KeyBinding has no DataContext of its own, so the command is read through the
            // password box's inherited DataContext.
            enterBinding.Bind(KeyBinding.CommandProperty, new Binding("DataContext.CompleteSetupCommand") { Source = confirmPasswordBox });
            // The binding is attached to the confirm box only, so Enter pressed in the first
            // password box does not go through it.
            confirmPasswordBox.KeyBindings.Add(enterBinding);
            fields.Children.Add(confirmPasswordBox);
            step.Children.Add(fields);

            step.Children.Add(CreateCard("InfoBackgroundBrush", "InfoBrush", new Thickness(0, 20, 0, 0),
                "\uF023", "ActionIconBrush", "Password Requirements",
                CreateParagraph("Your password must: • Be at least 8 characters long • Contain uppercase and lowercase letters • Contain at least one number • Match the confirmation password", 0)));

            var errorBorder = new Border
            {
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(5),
                Padding = new Thickness(15),
                Margin = new Thickness(0, 15, 0, 0)
            };
            BindResource(errorBorder, Border.BackgroundProperty, "ErrorBackgroundBrush");
            BindResource(errorBorder, Border.BorderBrushProperty, "ErrorBrush");
            // StringConverters.IsNotNullOrEmpty hides the whole error panel while ErrorMessage is
            // null or empty; any non-empty message, such as a mismatch text, makes it appear.
            errorBorder.Bind(IsVisibleProperty, new Binding("ErrorMessage") { Converter = StringConverters.IsNotNullOrEmpty });

            var errorText = new TextBlock { FontWeight = FontWeight.Bold };
            errorText.Bind(TextBlock.TextProperty, new Binding("ErrorMessage"));
            BindResource(errorText, TextBlock.ForegroundProperty, "ErrorBrush");
            errorBorder.Child = errorText;
            step.Children.Add(errorBorder);

            return step;
        }

        /// <summary>
        /// Final step: a success card listing next actions and a warning card about the master
        /// password.
        /// </summary>
        private Control CreateCompleteStep()
        {
            var step = CreateStepPanel("IsCompleteStep");
            step.Children.Add(CreateStepHeading("Setup Complete!"));
            step.Children.Add(CreateParagraph("Congratulations! You've successfully set up BrileVo Desktop. Your master password has been configured and your data is now secure.", 15));

            step.Children.Add(CreateCard("SuccessBackgroundBrush", "SuccessBrush", new Thickness(0, 20, 0, 0),
                "\uF00C", "InfoIconBrush", "What's Next?",
                CreateParagraph("• Configure your Vast.ai API key in Settings to manage servers", 4),
                CreateParagraph("• Browse available GPU servers in the Servers tab", 4),
                CreateParagraph("• Set up your Stellar wallet to handle payments", 4),
                CreateParagraph("• Start earning or spending with your servers and ML models", 0)));

            step.Children.Add(CreateCard("WarningBackgroundBrush", "WarningBrush", new Thickness(0, 15, 0, 0),
                "\uF084", "StatusIconBrush", "Remember Your Password",
                CreateParagraph("You'll need to enter your master password each time you start BrileVo Desktop. If you forget it, you'll need to reset the application and lose all stored data.", 0)));

            return step;
        }

        /// <summary>
        /// Navigation bar with the step indicator above a right-aligned row of buttons.
        /// </summary>
        private Control CreateNavigation()
        {
            var navigation = new Border
            {
                Padding = new Thickness(30),
                BorderThickness = new Thickness(0, 1, 0, 0)
            };
            BindResource(navigation, Border.BackgroundProperty, "SectionBackgroundBrush");
            BindResource(navigation, Border.BorderBrushProperty, "BorderBrush");

            var panel = new StackPanel { Spacing = 20 };

            var stepIndicator = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                Spacing = 5
            };
            stepIndicator.Children.Add(CreateText("Step ", "SecondaryTextBrush"));
            var currentStepText = new TextBlock { FontWeight = FontWeight.Bold };
            // Only the current step number is bound; the total in the following text block is
            // fixed at four, matching the four panels created in CreateStepContent, so adding a
            // step means changing that text too.
            currentStepText.Bind(TextBlock.TextProperty, new Binding("CurrentStepDisplay"));
            BindResource(currentStepText, TextBlock.ForegroundProperty, "PrimaryTextBrush");
            stepIndicator.Children.Add(currentStepText);
            stepIndicator.Children.Add(CreateText(" of 4", "SecondaryTextBrush"));
            panel.Children.Add(stepIndicator);

            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Spacing = 10
            };

            var backButton = CreateNavigationButton("Back", "PreviousStepCommand");
            backButton.Bind(IsEnabledProperty, new Binding("CanGoBack"));
            ApplySecondaryButtonStyle(backButton);
            buttons.Children.Add(backButton);

            var nextButton = CreateNavigationButton("Next", "NextStepCommand");
            nextButton.Bind(IsEnabledProperty, new Binding("CanGoNext"));
            // The leading "!" negates the bound bool. On the password step, Next is hidden and
            // Create Password shows instead, enabled by IsPasswordValid rather than CanGoNext, so
            // the visible buttons there are Back, Create Password and Cancel.
            nextButton.Bind(IsVisibleProperty, new Binding("!IsPasswordStep"));
            ApplyPrimaryButtonStyle(nextButton, "AccentBrush");
            buttons.Children.Add(nextButton);

            var createPasswordButton = CreateNavigationButton("Create Password", "CompleteSetupCommand");
            createPasswordButton.Bind(IsEnabledProperty, new Binding("IsPasswordValid"));
            createPasswordButton.Bind(IsVisibleProperty, new Binding("IsPasswordStep"));
            ApplyPrimaryButtonStyle(createPasswordButton, "SuccessBrush");
            buttons.Children.Add(createPasswordButton);

            var finishButton = CreateNavigationButton("Finish", "FinishSetupCommand");
            // Visible only on the complete step, where Cancel is hidden through the negated
            // binding below.
            finishButton.Bind(IsVisibleProperty, new Binding("IsCompleteStep"));
            ApplyPrimaryButtonStyle(finishButton, "AccentBrush");
            buttons.Children.Add(finishButton);

            var cancelButton = CreateNavigationButton("Cancel", "CancelCommand");
            cancelButton.Bind(IsVisibleProperty, new Binding("!IsCompleteStep"));
            ApplySecondaryButtonStyle(cancelButton);
            buttons.Children.Add(cancelButton);

            panel.Children.Add(buttons);
            navigation.Child = panel;
            return navigation;
        }

        /// <summary>
        /// Binds the command by path string, so a misspelt command name shows up only as a binding
        /// error at run time, not at compile time.
        /// </summary>
        private static Button CreateNavigationButton(string content, string commandPath)
        {
            var button = new Button
            {
                Content = content,
                Padding = new Thickness(15, 10),
                CornerRadius = new CornerRadius(6)
            };
            button.Bind(Button.CommandProperty, new Binding(commandPath));
            return button;
        }

        /// <summary>
        /// Primary look: background from the given brush key, text in the card background brush,
        /// and no border.
        /// </summary>
        private static void ApplyPrimaryButtonStyle(Button button, string backgroundKey)
        {
            BindResource(button, TemplatedControl.BackgroundProperty, backgroundKey);
            BindResource(button, TemplatedControl.ForegroundProperty, "CardBackgroundBrush");
            button.BorderThickness = new Thickness(0);
        }

        /// <summary>
        /// Secondary look: transparent background with a one-pixel themed border and tertiary text
        /// colour.
        /// </summary>
        private static void ApplySecondaryButtonStyle(Button button)
        {
            button.Background = Brushes.Transparent;
            BindResource(button, TemplatedControl.ForegroundProperty, "TertiaryTextBrush");
            button.BorderThickness = new Thickness(1);
            BindResource(button, TemplatedControl.BorderBrushProperty, "BorderBrush");
        }

        /// <summary>
        /// The panel is visible exactly while the named view-model bool is true, so the view model
        /// has to keep one step flag true at a time for a single step to show.
        /// </summary>
        private static StackPanel CreateStepPanel(string visibilityPath)
        {
            var panel = new StackPanel();
            panel.Bind(IsVisibleProperty, new Binding(visibilityPath));
            return panel;
        }

        /// <summary>
        /// Heading with a 20-unit gap below, set after CreateText so it overrides the plain text
        /// defaults.
        /// </summary>
        private static TextBlock CreateStepHeading(string text)
        {
            var heading = CreateText(text, "PrimaryTextBrush");
            heading.FontSize = 22;
            heading.FontWeight = FontWeight.Bold;
            heading.Margin = new Thickness(0, 0, 0, 20);
            return heading;
        }

        /// <summary>
        /// Wrapping text whose bottom margin sets the gap to the next element; for example, 15
        /// separates intro paragraphs, while 0 is used for the last line in a card.
        /// </summary>
        private static TextBlock CreateParagraph(string text, double bottomMargin, string brushKey = "PrimaryTextBrush")
        {
            var paragraph = CreateText(text, brushKey);
            paragraph.TextWrapping = TextWrapping.Wrap;
            paragraph.Margin = new Thickness(0, 0, 0, bottomMargin);
            return paragraph;
        }

        /// <summary>
        /// Base for all plain text here; the foreground follows the named resource through
        /// BindResource.
        /// </summary>
        private static TextBlock CreateText(string text, string brushKey)
        {
            var textBlock = new TextBlock { Text = text };
            BindResource(textBlock, TextBlock.ForegroundProperty, brushKey);
            return textBlock;
        }

        /// <summary>
        /// Bold label bound to the primary text brush, placed above each password box.
        /// </summary>
        private static Label CreateFieldLabel(string text)
        {
            var label = new Label
            {
                Content = text,
                FontWeight = FontWeight.Bold
            };
            BindResource(label, TemplatedControl.ForegroundProperty, "PrimaryTextBrush");
            return label;
        }

        /// <summary>
        /// PasswordChar only masks what is drawn; the bound view-model property still receives the
        /// plain text.
        /// </summary>
        private static TextBox CreatePasswordBox(string textPath)
        {
            var passwordBox = new TextBox
            {
                PasswordChar = '●',
                Margin = new Thickness(0, 5, 0, 15),
                MinHeight = 35
            };
            passwordBox.Bind(TextBox.TextProperty, new Binding(textPath));
            return passwordBox;
        }

        /// <summary>
        /// Themed card. The background, border and icon colours come from the given resource keys,
        /// the header row shows the glyph and the bold title, and each body control is appended
        /// beneath it in argument order.
        /// </summary>
        private Border CreateCard(string backgroundKey, string borderKey, Thickness margin, string glyph, string iconBrushKey, string title, params Control[] body)
        {
            var card = new Border
            {
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(5),
                Padding = new Thickness(15),
                Margin = margin
            };
            BindResource(card, Border.BackgroundProperty, backgroundKey);
            BindResource(card, Border.BorderBrushProperty, borderKey);

            var content = new StackPanel();
            var headerRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 10)
            };
            headerRow.Children.Add(CreateIcon(glyph, 16, iconBrushKey, new Thickness(0, 0, 8, 0)));

            var titleText = CreateText(title, "PrimaryTextBrush");
            titleText.FontWeight = FontWeight.Bold;
            titleText.VerticalAlignment = VerticalAlignment.Center;
            headerRow.Children.Add(titleText);
            content.Children.Add(headerRow);

            foreach (var control in body)
            {
                content.Children.Add(control);
            }

            card.Child = content;
            return card;
        }

        /// <summary>
        /// The font and brush are looked up once at build time, so the icon keeps the brush found
        /// here even if the resource changes later; a missing key leaves the default foreground.
        /// </summary>
        private TextBlock CreateIcon(string glyph, double fontSize, string brushKey, Thickness margin)
        {
            var icon = new TextBlock
            {
                Text = glyph,
                FontSize = fontSize,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = margin
            };
            if (FindStaticResource("IconFontFamily") is FontFamily iconFont)
            {
                icon.FontFamily = iconFont;
            }
            if (FindStaticResource(brushKey) is IBrush brush)
            {
                icon.Foreground = brush;
            }
            return icon;
        }

        /// <summary>
        /// Returns null when the key is not found, so callers test the result with a type pattern
        /// before using it.
        /// </summary>
        private object? FindStaticResource(string resourceKey)
        {
            return this.TryFindResource(resourceKey, out var value) ? value : null;
        }

        /// <summary>
        /// GetResourceObservable yields the current value and again on each change of that
        /// resource, so bound properties follow theme resource updates without rebuilding the tree.
        /// </summary>
        private static void BindResource(StyledElement target, AvaloniaProperty property, string resourceKey)
        {
            target.Bind(property, target.GetResourceObservable(resourceKey));
        }

        /// <summary>
        /// A named method rather than a lambda, so CleanupEventHandlers can detach it again.
        /// </summary>
        private void InitialSetupWizard_KeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = HandleEnterKey();
            }
        }

        /// <summary>
        /// Central handler for Enter key presses that triggers the appropriate command
        /// based on the current wizard state
        /// </summary>
        /// <returns>True if the key event was handled successfully, false otherwise</returns>
        private bool HandleEnterKey()
        {
            // Check if the current step allows next (e.g. password validation passed)
            if (DataContext is InitialSetupWizardViewModel viewModel)
            {
                // On the password step Enter acts as the visible Create Password button, so the
                // setup is stored; elsewhere it goes to the next step.
                System.Windows.Input.ICommand command = viewModel.IsPasswordStep ? viewModel.CompleteSetupCommand : viewModel.NextStepCommand;
                // CanExecute guards the call: for example, on the password step Enter runs
                // CompleteSetupCommand only when that command allows it; otherwise nothing
                // executes and false is returned, leaving the key event unhandled.
                if (command.CanExecute(null))
                {
                    command.Execute(null);
                    return true;
                }
            }
            // Also reached when DataContext is not an InitialSetupWizardViewModel, so Enter does
            // nothing without the expected view model.
            return false;
        }

        /// <summary>
        /// Runs from the visibility-change handler. It disposes the observer if one is set and
        /// detaches the named KeyDown handler, since only a method reference can be removed this
        /// way.
        /// </summary>
        private void CleanupEventHandlers()
        {
            // Any exception is written to debug output instead of escaping, because this runs
            // inside a property-change notification raised while the window hides.
            try
            {
                // Dispose of the visibility observer
                _visibilityObserver?.Dispose();
                // Cleared after disposal, so a later call, for example when the window is hidden
                // again, finds null and skips the dispose.
                _visibilityObserver = null;

                // Remove KeyDown event handlers explicitly
                this.KeyDown -= InitialSetupWizard_KeyDown;
            }
            catch (Exception ex)
            {
                // Log error but don't crash during cleanup
                System.Diagnostics.Debug.WriteLine($"Error cleaning up event handlers: {ex.Message}");
            }
        }
    }
}
