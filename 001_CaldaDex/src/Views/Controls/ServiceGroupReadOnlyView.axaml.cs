/*
 * Avalonia user control whose constructor loads its markup-defined layout through
 * InitializeComponent.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using CaldaDex.ViewModels;

namespace CaldaDex.Views.Controls;

public partial class ServiceGroupReadOnlyView : UserControl
{
  public ServiceGroupReadOnlyView()
  {
    InitializeComponent();
  }
}
