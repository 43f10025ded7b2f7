using Prism.Commands;

namespace Ixdalin.CertificateTool.Wpf.ViewModel
{
    /// <summary>
    /// Root data context for MainWindow. Exposes the options view model so the window's XAML can
    /// bind its child control to it.
    /// </summary>
    public class MainWindowViewModel : ViewModelBase
    {
        
        /// <summary>
        /// Contains the importing and exporting options view model.
        /// </summary>
        public CertificateGenerationOptionsViewModel CertificateGenerationOptionsViewModel { get; }
        /// <summary>
        /// Initializes a new instance of the <see cref="MainWindowViewModel"/> class.
        /// </summary>
        /// <param name="certificateGenerationOptionsViewModel">Certificate generation view model.</param>
        public MainWindowViewModel(CertificateGenerationOptionsViewModel certificateGenerationOptionsViewModel)
        {   
            CertificateGenerationOptionsViewModel = certificateGenerationOptionsViewModel;

            
        }

        


    }
}
