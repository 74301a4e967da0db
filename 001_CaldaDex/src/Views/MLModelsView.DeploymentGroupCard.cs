/*
 * Builds, in code rather than markup, the collapsible card that shows one deployment group. The
 * header shows the bound location text, a count badge, a rate line and a button whose command and
 * enabled state come from the item. The body lists the group's Deployments, and each row is built
 * by BuildModelEntryRow. All bindings resolve against the DataContext the card receives, and
 * colours come from dynamic resources.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;

namespace CaldaDex.Views;

public partial class MLModelsView : UserControl
{
	private partial class DeploymentGroupTemplates
	{
		/// <summary>
		/// Each call creates a new control tree, because an Avalonia control can have only one
		/// parent and so cannot be shared between cards.
		/// </summary>
		public static object BuildDeploymentGroupCard()
		{
			var expander = new Expander
			{
				BorderThickness = new Thickness(1),
				CornerRadius = new CornerRadius(8),
				Margin = new Thickness(0, 0, 0, 15),
				HorizontalAlignment = HorizontalAlignment.Stretch
			};
			// The two-way binding sends the user's expand or collapse back to the item's
			// IsExpanded, and a change to IsExpanded on the item opens or closes the card.
			expander.Bind(Expander.IsExpandedProperty, new Binding("IsExpanded") { Mode = BindingMode.TwoWay });
			// A dynamic resource looks up the brush by key in the control's resource scope and
			// updates the control when that resource changes, such as on a theme switch.
			expander.Bind(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("CardBackgroundBrush"));
			expander.Bind(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("CardBorderBrush"));

			// The star column takes the width the button leaves, so the text fills the left side
			// and the button keeps its natural width at the right.
			var headerContent = new Grid
			{
				HorizontalAlignment = HorizontalAlignment.Stretch,
				Margin = new Thickness(10, 8, 15, 8),
				ColumnDefinitions =
				{
					new ColumnDefinition(1, GridUnitType.Star),
					new ColumnDefinition(GridLength.Auto)
				}
			};

			var nameColumn = new StackPanel
			{
				VerticalAlignment = VerticalAlignment.Center,
				Spacing = 3
			};
			Grid.SetColumn(nameColumn, 0);

			var modelNameRow = new StackPanel
			{
				Orientation = Orientation.Horizontal,
				Spacing = 10
			};

			var modelName = new TextBlock
			{
				FontSize = 14,
				FontWeight = FontWeight.SemiBold
			};
			modelName.Bind(TextBlock.TextProperty, new Binding("HostingLocationDisplay"));
			modelName.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("PrimaryTextBrush"));
			modelNameRow.Children.Add(modelName);

			var deploymentCount = new TextBlock
			{
				FontSize = 11,
				FontWeight = FontWeight.Medium
			};
			deploymentCount.Bind(TextBlock.TextProperty, new Binding("CountSummary"));
			deploymentCount.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("SecondaryTextBrush"));

			// The Border gives the count text a rounded background, which makes it look like a
			// pill.
			var deploymentCountBadge = new Border
			{
				CornerRadius = new CornerRadius(10),
				Padding = new Thickness(6, 2, 6, 2),
				Child = deploymentCount
			};
			deploymentCountBadge.Bind(Border.BackgroundProperty, new DynamicResourceExtension("HeaderBackgroundBrush"));
			modelNameRow.Children.Add(deploymentCountBadge);

			nameColumn.Children.Add(modelNameRow);

			var modelHourlyRate = new TextBlock
			{
				FontSize = 12
			};
			modelHourlyRate.Bind(TextBlock.TextProperty, new Binding("TotalHourlyRateDisplay"));
			modelHourlyRate.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TertiaryTextBrush"));
			nameColumn.Children.Add(modelHourlyRate);

			headerContent.Children.Add(nameColumn);

			var globeIcon = new TextBlock
			{
				Text = "\uF0AC",
				FontSize = 14,
				VerticalAlignment = VerticalAlignment.Center
			};
			// The glyph in Text shows as an icon only if the font from the IconFontFamily resource
			// contains it.
			globeIcon.Bind(TextBlock.FontFamilyProperty, new DynamicResourceExtension("IconFontFamily"));

			var showWebLabel = new TextBlock
			{
				Text = "Show Web",
				VerticalAlignment = VerticalAlignment.Center
			};

			var showWebContent = new StackPanel
			{
				Orientation = Orientation.Horizontal,
				Spacing = 6,
				Children = { globeIcon, showWebLabel }
			};

			var showWebButton = new Button
			{
				BorderThickness = new Thickness(0),
				CornerRadius = new CornerRadius(6),
				Padding = new Thickness(12, 8, 12, 8),
				FontSize = 13,
				FontWeight = FontWeight.Medium,
				VerticalAlignment = VerticalAlignment.Center,
				Margin = new Thickness(10, 0, 0, 0),
				Content = showWebContent
			};
			Grid.SetColumn(showWebButton, 1);
			showWebButton.Bind(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("SuccessBrush"));
			showWebButton.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("CardBackgroundBrush"));
			showWebButton.Bind(Button.CommandProperty, new Binding("ShowWebCommand"));
			// When CanShowWeb is false the button is disabled, which sets the :disabled
			// pseudo-class that the style below matches.
			showWebButton.Bind(InputElement.IsEnabledProperty, new Binding("CanShowWeb"));
			// The style is added to this button's own Styles, so it affects only this button. It
			// replaces the success colour with the tertiary brush at half opacity.
			showWebButton.Styles.Add(new Style(x => x.OfType<Button>().Class(":disabled"))
			{
				Setters =
				{
					new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("TertiaryTextBrush")),
					new Setter(Visual.OpacityProperty, 0.5)
				}
			});

			headerContent.Children.Add(showWebButton);
			expander.Header = headerContent;

			var instancesItemsControl = new ItemsControl
			{
				Margin = new Thickness(15, 5, 15, 15),
				ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildModelEntryRow())
			};
			// If Deployments is null, the list shows no rows.
			instancesItemsControl.Bind(ItemsControl.ItemsSourceProperty, new Binding("Deployments"));
			expander.Content = instancesItemsControl;

			return expander;
		}
	}
}
