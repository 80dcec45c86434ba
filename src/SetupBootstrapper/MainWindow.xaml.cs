/*
 * Window whose close button closes it.
 */
using System.Windows;

namespace Abacus.SetupBootstrapper
{
  public partial class MainWindow : Window
  {
    public MainWindow()
    {
      InitializeComponent();
    }
    private void ButtonCloseClick(object sender, RoutedEventArgs e)
    {
      Close();
    }
  }
}
