/*
 * Code-behind for the certificate generation options control; its constructor only loads the
 * control's XAML layout.
 */
using Ixdalin.CertificateTool.Wpf.ViewModel;
using System.Windows;
using System.Windows.Controls;

namespace Ixdalin.CertificateTool.Wpf.View
{
    public partial class CertificateGenerationOptions : UserControl
    {
        public double SanBackgroundOpacity;
        public CertificateGenerationOptions()
        {
            InitializeComponent();
        }
    }
}
