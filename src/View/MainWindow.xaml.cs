/*
 * Main window created by dependency injection together with its view model, which becomes the
 * DataContext so the XAML bindings resolve against it.
 */
using Ixdalin.CertificateTool.NuGet.Crypto;
using Ixdalin.CertificateTool.Wpf.ViewModel;
using System.Windows;

namespace Ixdalin.CertificateTool.Wpf.View
{
    public partial class MainWindow : Window
    {
        private readonly MainWindowViewModel _mainWindowViewModel;

        public MainWindow(MainWindowViewModel mainWindowViewModel)
        {
            InitializeComponent();

            _mainWindowViewModel = mainWindowViewModel;

            DataContext = mainWindowViewModel;
            Loaded += MainWindowLoaded;
        }

        private void MainWindowLoaded(object sender, RoutedEventArgs e)
        {

        }
    }
}
