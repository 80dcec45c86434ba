/*
 * Progress window; App makes an InstallerModel its DataContext.
 */
using System.Windows;

namespace Abacus.SetupBootstrapper
{
  public partial class ProgressWindow : Window
  {
    public ProgressWindow()
    {
      InitializeComponent();
    }
  }
}
