/*
 * Error dialog: callers fill statusText, and its close button closes it.
 */
using System.Windows;

namespace Abacus.SetupBootstrapper
{
  public partial class ErrorWindow : Window
  {
    public ErrorWindow()
    {
      InitializeComponent();
    }
    private void ButtonCloseClick(object sender, RoutedEventArgs e)
    {
      Close();
    }
  }
}
