/*
 * Holds the state of the certificate generation form and runs generation. It starts from the
 * override that the service reads from the user config file, and it writes the form's checkboxes
 * and texts into that same object. On Generate it parses the alternative names and checks the
 * chosen PFX with the password. It then hands the override to the service on a background task
 * while a simulated progress bar runs. IsGenerating disables Generate for the duration, and on
 * success the user is offered a restart.
 */
using System;
using Ixdalin.CertificateTool.Wpf.Services;
using Ixdalin.CertificateTool.NuGet.Crypto;
using System.Windows.Controls;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using Prism.Commands;
using System.Windows;
using System.Security;
using System.Linq;
using System.Windows.Input;
using Ixdalin.CertificateTool.NuGet.Configuration;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;
using System.IO;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Threading;
using System.Security.Cryptography.X509Certificates;

namespace Ixdalin.CertificateTool.Wpf.ViewModel
{
    public class CertificateGenerationOptionsViewModel : ViewModelBase
    {
        #region PrivateVariables
        private readonly ILogger<CertificateGenerationOptionsViewModel> _logger;
        private CertificateManagerService _certificateManagerService;
        /// <summary>
        /// The override read at construction and reused for every Generate; the setters and
        /// handlers write into it, and the service saves a reduced copy after a successful run.
        /// </summary>
        private CertificateConfigurationOverride _certConfigOverride;
        private bool _shouldUseCustomCertificate = false;
        private bool _addAlternativeNames = false;
        private String _subjectAlternativeNames = "";
        private bool _shouldDeleteCertificate = true;
        public String _userCertificatePfxPath;
        private bool _isGenerating = false;
        private int _progress = 0;
        /// <summary>
        /// Takes the form's PasswordBox as its parameter, so the password is read only when
        /// Generate is pressed.
        /// </summary>
        public DelegateCommand<PasswordBox> GenerateCommand { get; }
        public ICommand OpenCertificateFileDialogCommand { get; }
        public ICommand OpenExportFolderDialogCommand { get; }
        #endregion
        #region PublicVariables
        public bool ShouldUseCustomCertificate
        {
            get => _shouldUseCustomCertificate;
            // Unchecking clears the path in the override, so OnGenerateExecute skips the import;
            // checking copies back the path currently shown.
            set
            {
                _shouldUseCustomCertificate = value;
                if (!_shouldUseCustomCertificate) _certConfigOverride.RootCA.CustomRootCaFilePath = "";
                else _certConfigOverride.RootCA.CustomRootCaFilePath = UserCertificatePfxPath;
                OnPropertyChanged(nameof(ShouldUseCustomCertificate));
            }
        }

        public bool AddAlternativeNames
        {
            get => _addAlternativeNames;
            set
            {
                _addAlternativeNames = value;
                OnPropertyChanged(nameof(AddAlternativeNames));
            }
        }
        public string SubjectAlternativeNames
        {
            get => _subjectAlternativeNames;
            set
            {
                _subjectAlternativeNames = value;
                OnPropertyChanged(nameof(SubjectAlternativeNames));
            }
        }
        public bool ShouldDeleteCertificate
        {
            get => _shouldDeleteCertificate;
            set
            {
                _shouldDeleteCertificate = value;
                OnPropertyChanged(nameof(ShouldDeleteCertificate));
            }
        }

        public string UserCertificatePfxPath
        {
            get => _userCertificatePfxPath;
            set
            {
                _userCertificatePfxPath = value;
                OnPropertyChanged(nameof(UserCertificatePfxPath));
            }
        }

        public SecureString UserCertificatePassword { get; set; }
        /// <summary>
        /// GenerateCommand observes this property, so each change re-evaluates OnGenerateCanExecute
        /// and disables the command while it is true.
        /// </summary>
        public bool IsGenerating
        {
            get => _isGenerating;
            set
            {
                _isGenerating = value;
                OnPropertyChanged(nameof(IsGenerating));
            }
        }
        /// <summary>
        /// ProgressSimulation cycles this from 0 to 99 and sets 100 at the end; OnGenerateExecute
        /// resets it to 0 afterwards.
        /// </summary>
        public int Progress { get => _progress; set { _progress = value; OnPropertyChanged(nameof(Progress)); } }
        #endregion
        public CertificateGenerationOptionsViewModel(ILogger<CertificateGenerationOptionsViewModel> logger, CertificateManagerService certificateManagerService)
        {
            _certificateManagerService = certificateManagerService;
            _logger = logger;
            // This must run before anything uses _certConfigOverride, because it is what assigns
            // that field; the ShouldUseCustomCertificate setter it may call already writes into
            // that object.
            SetUpUiValues();
            GenerateCommand = new DelegateCommand<PasswordBox>(OnGenerateExecute, OnGenerateCanExecute)
            .ObservesProperty(() => IsGenerating);
            OpenCertificateFileDialogCommand = new DelegateCommand(OpenCertificateFileDialog);
        }

        private void SetUpUiValues()
        {
            _certConfigOverride = _certificateManagerService.ReadUserConfigurationFile();

            // Saved names tick the checkbox and fill the text box. A null list, which is saved
            // when the box was unchecked, leaves both at their defaults.
            if(_certConfigOverride.RootCA.SubjectAlternativeNames != null)
            {
                SubjectAlternativeNames = SanToTextBoxString(_certConfigOverride.RootCA.SubjectAlternativeNames);
                AddAlternativeNames = true;
            }

            if (!String.IsNullOrEmpty(_certConfigOverride.RootCA.CustomRootCaFilePath))
            {
                // The path is set before the checkbox, because the checkbox setter copies
                // UserCertificatePfxPath into the override.
                UserCertificatePfxPath = _certConfigOverride.RootCA.CustomRootCaFilePath;
                ShouldUseCustomCertificate = true;
            }
        }

        public string SanToTextBoxString(List<SubjectAlternativeName> subjectAlternativeNames)
        {
            bool containsNonDnsSan = false;
            foreach (SubjectAlternativeName san in subjectAlternativeNames)
            {
                if (san.Type != "dns") containsNonDnsSan = true;
            }
            string sanString = "";
            foreach (SubjectAlternativeName san in subjectAlternativeNames)
            {
                if (containsNonDnsSan)
                {
                    sanString += san.Type + " = " + san.Value + "\n" ;
                }
                else
                {
                    sanString += san.Value + "\n";
                }
                
            }
            return sanString;
        }

        /// <summary>
        /// Validation comes first. A SAN parse error or a failed certificate import returns before
        /// IsGenerating is set, so nothing is generated and Generate stays enabled.
        /// </summary>
        private async void OnGenerateExecute(PasswordBox pwBox)
        {
            _logger.LogDebug("OnGenerateExecute");
            if (!TryParseSubjectAlternativeNames()) return;

            // The password is taken on every press, even when no custom certificate is used.
            _certConfigOverride.RootCA.CustomRootCaPassword = pwBox.SecurePassword;

            if (!String.IsNullOrEmpty(_certConfigOverride.RootCA.CustomRootCaFilePath))
            {
                
                _logger.LogInformation("Using user defined Certificate: " + _certConfigOverride.RootCA.CustomRootCaFilePath);
                // The certificate is only opened here as a check; the service gets the path and
                // password through the override.
                if (!TryImportCert(_certConfigOverride.RootCA.CustomRootCaFilePath, _certConfigOverride.RootCA.CustomRootCaPassword))
                {
                    MessageBox.Show("Could not import provided certificate. Check if password is correct.");
                    return;
                }
                
            }
            _certConfigOverride.AdditionalCertificate.DeleteOld = ShouldDeleteCertificate;
            _logger.LogDebug(ShouldDeleteCertificate.ToString());
            _certConfigOverride.AdditionalCertificate.AllwaysRecreate = true;

            IsGenerating = true;
            Progress = 0;
            var ct = new CancellationTokenSource();
            // Started without await so the bar animates while the service works; cancelling the
            // token in the finally block stops it.
            var progressSimulation = ProgressSimulation(ct.Token);

            try
            {
                await _certificateManagerService.ApplyConfigurationAsync(_certConfigOverride);
            }
            catch (Exception e)
            {
                // Caught here, as an exception leaving this async void would end the app.
                MessageBox.Show("Could not generate certificates.\n\nError:\n" + e.Message,
                    "Could not generate certificates", MessageBoxButton.OK);
                return;
            }
            finally
            {
                // Runs on failure too, so the bar stops and Generate is enabled again.
                ct.Cancel();
                // Awaiting lets the simulation show 100 for its final 100 ms before Progress
                // returns to 0.
                await progressSimulation;

                Progress = 0;
                IsGenerating = false;
            }

            _logger.LogDebug("Finished success");

            // Reached only when ApplyConfigurationAsync completed, because the catch returns.
            AskForRestart();
        }

        /// <summary>
        /// Both certificates receive the same list instance. Any exception from ParseSan, such as
        /// for an invalid URI or IP address, is shown to the user and turned into false.
        /// </summary>
        public bool TryParseSubjectAlternativeNames()
        {
            if (AddAlternativeNames)
            {
                try
                {
                    List<SubjectAlternativeName> sans = ParseSan(SubjectAlternativeNames);
                    _certConfigOverride.AdditionalCertificate.SubjectAlternativeNames = sans;
                    _certConfigOverride.RootCA.SubjectAlternativeNames = sans;
                }
                catch (Exception e)
                {
                    MessageBox.Show($"Could not parse Subject Alternative Names.\n\n" +
                        $"Input must equal scheme:\n" +
                        $"\tDNS Name = example\n" +
                        $"\tUrl = https://otherExample.com\n\nError:\n" + e.Message, 
                        "Could not parse Subject Alternative Names", MessageBoxButton.OK);
                    return false;
                }
            }
            else
            {
                // Cleared names are saved as null, so on the next start the checkbox is left
                // unticked.
                _certConfigOverride.AdditionalCertificate.SubjectAlternativeNames = null;
                _certConfigOverride.RootCA.SubjectAlternativeNames = null;
            }
            return true;
        }

        private void AskForRestart()
        {
            MessageBoxResult restartResult = MessageBox.Show(
            "You must restart your computer to apply these changes.\n" +
            "Would you like to restart now?", "Success", MessageBoxButton.YesNo);
            switch (restartResult)
            {
                case MessageBoxResult.Yes:
                    // -r restarts the machine and -t 0 sets a zero-second delay, so the restart
                    // begins at once.
                    Process.Start("shutdown.exe", $"-r -t 0");
                    break;
                case MessageBoxResult.No:
                    break;
            }
        }

        /// <summary>
        /// The PasswordBox parameter is ignored; only the running state decides.
        /// </summary>
        bool OnGenerateCanExecute(PasswordBox e)
        {
            return !IsGenerating;
        }

        void OpenCertificateFileDialog()
        {
            var dlg = new OpenFileDialog();
            dlg.Filter = "signing certificates (*.pfx)|*.pfx";

            bool? result = dlg.ShowDialog();
            // Only a confirmed choice changes the override's path and the shown path.
            if (result == true)
            {
                // The path is written into the override directly, because the
                // UserCertificatePfxPath setter only updates the display.
                _certConfigOverride.RootCA.CustomRootCaFilePath = dlg.FileName;
                UserCertificatePfxPath = dlg.FileName;
            }
        }

        public List<SubjectAlternativeName> ParseSan(string input)
        {
            
            var allMatches = Regex.Matches(input, @"(.*)=(.*)", RegexOptions.IgnoreCase);
            var uniqueTags = @"dns|ip|uri|url";
            var pattern = "("+uniqueTags+").*=(.*)";
            var matches = Regex.Matches(input, pattern, RegexOptions.IgnoreCase);
            // If no dns, ip, uri or url tag appears anywhere, the input is read as plain host
            // names, one per line.
            if(matches.Count == 0)return ParseHostName(input);
            // A line holding '=' but no known tag makes the counts differ; the message lists the
            // lines that did match.
            if (allMatches.Count != matches.Count)
            {
                string correctlyParsed = "";
                foreach(Match m in matches) correctlyParsed += m.Groups[0].Value +"\n";
                throw new Exception("Could not Parse at least one input Subject Alternative Name.\n" +
                    "Input:\n" + input + "\n---------------\nCorrectly Parsed:\n" + correctlyParsed);
            }

            var sans = new List<SubjectAlternativeName>();
            foreach(Match m in matches)
            {
                switch (m.Groups[1].Value.ToLower())
                {
                    case "dns":
                        sans.Add(new SubjectAlternativeName() { Type = "dns",Value = m.Groups[2].Value.Trim()});
                        break;
                    case "uri":
                        // The Uri is built only so that an invalid value throws
                        // UriFormatException; the stored value is the trimmed text.
                        _ = new Uri(m.Groups[2].Value.Trim());
                        sans.Add(new SubjectAlternativeName() { Type = "uri", Value = m.Groups[2].Value.Trim() });
                        break;
                    case "url":
                        _ = new Uri(m.Groups[2].Value.Trim());
                        sans.Add(new SubjectAlternativeName() { Type = "url", Value = m.Groups[2].Value.Trim() });
                        break;
                    case "ip":
                        // IPAddress.Parse throws FormatException for text that is not an IP
                        // address; the parsed value is discarded.
                        _ = IPAddress.Parse(m.Groups[2].Value.Trim());
                        sans.Add(new SubjectAlternativeName() { Type = "ip", Value = m.Groups[2].Value.Trim() });
                        break;
                    default:
                        break;
                }
            }
            return sans;

        }
        /// <summary>
        /// Parses the user input into a List of subject alternative names
        /// </summary>
        /// <returns> Returns a list of Subect Alternative Names</returns>
        /// <exception cref="Exception">
        /// Thrown if input == null or if there are multiple names on the same line
        /// </exception>
        private List<SubjectAlternativeName> ParseHostName(string input)
        {
            if (input == null) throw new Exception("No alternative hostnames defined. Uncheck box if not needed.");
            List<SubjectAlternativeName> sans = new List<SubjectAlternativeName>();

            using (StringReader reader = new StringReader(input))
            {
                string line = reader.ReadLine();
                while (line != null)
                {
                    // The split uses a single space, so "a b" gives 2 parts and throws, and so
                    // does a line with any space, including a trailing one.
                    if (line.Split(" ").Length > 1) throw new Exception("Only one hostname per line");
                    // Lines that trim to nothing are skipped; otherwise the line is stored as it
                    // is, with no trimming.
                    if (line.Trim().Length > 0) sans.Add(new SubjectAlternativeName() { Type = "dns", Value = line });
                    line = reader.ReadLine();
                }
                return sans;
            }
        }
        /// <summary>
        /// Simulates progress until cancellation is requested
        /// </summary>
        /// <param name="ct">
        /// Signal to cancel progress
        /// </param>
        private async Task ProgressSimulation(CancellationToken ct)
        {
            // Started from the UI thread, each await resumes there, so Progress changes on that
            // thread.
            int i = 0;
            while (true)
            {
                await Task.Delay(1);
                Progress = i++;
                // Cancellation is checked after the update, so one more value can show before the
                // bar jumps to 100.
                if (ct.IsCancellationRequested)
                {
                    Progress = 100;  
                    await Task.Delay(100);
                    return;
                }
                // After Progress is set to 99, i reaches 100 and wraps to 0, so the shown values
                // cycle from 0 to 99.
                if (i == 100) i = 0;
            }
        }
        /// <summary>
        /// Returns whether or not the certificate could be imported successfully
        /// </summary>
        /// <param name="path">
        /// Path to Certificate
        /// </param>
        /// <param name="password">
        /// Password for Certificate
        /// </param>
        private bool TryImportCert(string path, SecureString password)
        {
            try
            {
                // The X509Certificate2 constructor throws when the file cannot be read or the
                // password is wrong; the loaded certificate itself is discarded.
                _ = new X509Certificate2(path, password);
            }
            catch
            {
                return false;
            }
            return true;
        }
    }
}
