/*
 * Shows a help window whose constructor loads its markup, makes a named border drag the window,
 * and hooks two close buttons plus two buttons that open fixed web addresses. Controls are looked
 * up by name, and any the markup lacks is skipped without error.
 */
using Avalonia.Controls;
using Avalonia.Input;

namespace CaldaDex.Views.Dialogs
{
    public partial class PublicPreviewHelpDialog : Window
    {
        private const string DiscordUrl = "https://chat.example/invite/community";
        private const string GitHubUrl = "https://git.example/community/project";

        public PublicPreviewHelpDialog()
        {
            // Must come before the two setup calls, because FindControl only finds controls once
            // the markup is loaded.
            InitializeComponent();
            SetupTitleBar();
            WireButtons();
        }

        private void SetupTitleBar()
        {
            var dragArea = this.FindControl<Border>("TitleBarDragArea");
            if (dragArea is not null)
            {
                dragArea.PointerPressed += (_, e) =>
                {
                    // Only a left-button press starts a move, so other mouse buttons on the bar do
                    // nothing.
                    if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
                    {
                        BeginMoveDrag(e);
                    }
                };
            }
        }

        private void WireButtons()
        {
            var closeButton = this.FindControl<Button>("CloseButton");
            if (closeButton is not null)
            {
                closeButton.Click += (_, _) => Close();
            }

            var titleCloseButton = this.FindControl<Button>("TitleCloseButton");
            if (titleCloseButton is not null)
            {
                titleCloseButton.Click += (_, _) => Close();
            }

            var discordButton = this.FindControl<Button>("OpenDiscordButton");
            if (discordButton is not null)
            {
                discordButton.Click += (_, _) => OpenUrl(DiscordUrl);
            }

            var githubButton = this.FindControl<Button>("OpenGitHubButton");
            if (githubButton is not null)
            {
                githubButton.Click += (_, _) => OpenUrl(GitHubUrl);
            }
        }

        /// <summary>
        /// UseShellExecute lets the operating system open the address with its default handler; any
        /// exception is swallowed, so a failed launch shows no message.
        /// </summary>
        private static void OpenUrl(string url)
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch
            {
            }
        }
    }
}
