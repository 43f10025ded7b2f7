/*
 * Runs the certificate steps for each JSON file in the working directory's config folder and keeps
 * the user's form choices in a JSON file under UserConfig. ApplyConfigurationAsync moves the work
 * off the calling thread. ApplyConfiguration loads and applies each file through the same
 * CertificateManager, then saves the user file. ReadUserConfigurationFile supplies the form's
 * starting values, with defaults when no file exists yet.
 */
using Microsoft.Extensions.Logging;
using System;
using Ixdalin.CertificateTool.Application.Certificates;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Ixdalin.CertificateTool.NuGet.Configuration;

namespace Ixdalin.CertificateTool.Wpf.Services
{
    /// <summary>	
    /// Application service wrapper   
    /// </summary>   
    public class CertificateManagerService
    {
        private readonly CertificateManager _certificateManager;
        private readonly ILogger<CertificateManagerService> _logger;
        /// <summary>
        /// This is appended to the current working directory, so reading and writing both depend on
        /// the directory the process was started in.
        /// </summary>
        public const String RelativeUserConfigurationFileLocation = @"/UserConfig/userConfig.json";
        /// <summary>        
        /// Main application service
        /// </summary>    
        public CertificateManagerService(CertificateManager certificateManager, ILogger<CertificateManagerService> logger)
        {
            _certificateManager = certificateManager ?? throw new ArgumentNullException(nameof(CertificateManager));
            _logger = logger ?? throw new ArgumentNullException(nameof(ILogger));
        }

        /// <summary>
        /// Runs ApplyConfiguration on a thread-pool thread so a UI caller stays responsive; any
        /// exception it rethrows surfaces at the await.
        /// </summary>
        public async Task ApplyConfigurationAsync(CertificateConfigurationOverride certConfigOverride)
        {
            await Task.Run(() => ApplyConfiguration(certConfigOverride));
        }
        
        private void ApplyConfiguration(CertificateConfigurationOverride certConfigOverride)
        {
            try
            {
                // Load configuration
                string currentDirectory = Directory.GetCurrentDirectory();
                // If the config folder is missing, EnumerateFiles throws, and the catch below logs
                // and rethrows it. An empty folder applies nothing but still saves the user file.
                foreach (string file in Directory.EnumerateFiles(currentDirectory + "/config", "*.json"))
                {
                    _logger.LogInformation("Execution configuration-file: " + file);
                    // Every file is loaded into the same manager and applied with the same
                    // override before the next file is read.
                    _certificateManager.LoadConfiguration(file);
                    // Execute the desired steps
                    _certificateManager.ApplyConfiguration(certConfigOverride);
                }

                // Saved only after every file succeeded.
                WriteUserConfigurationFile(certConfigOverride);
            }
            catch (System.Exception exc)
            {
                // Only the message texts are logged: the outer exception and one level of inner
                // exception. throw; then passes the original exception on with its stack.
                _logger.LogError(exc.Message);
                if (exc.InnerException != null) _logger.LogError(exc.InnerException.Message);
                throw;
                
            }
            
        }

        public CertificateConfigurationOverride ReadUserConfigurationFile()
        {
            var path = Directory.GetCurrentDirectory() + RelativeUserConfigurationFileLocation;
            // With no saved file yet, the form starts from a fresh default override.
            if (!File.Exists(path))
            {
                
                return new CertificateConfigurationOverride();
            }
            else
            {
                string jsonString = File.ReadAllText(path);
                return JsonSerializer.Deserialize<CertificateConfigurationOverride>(jsonString);
            }
        }
        /// <summary>
        /// Only Password can be imported later, so always remove custom cert path before i/o json
        /// </summary>
        /// <param name="certConfigOverride"></param>
        public void WriteUserConfigurationFile(CertificateConfigurationOverride certConfigOverride)
        {
            // A copy without the custom path, password and GenerateNewRootCa is saved. The caller's
            // override keeps them, so a later Generate in the same session imports the file again.
            var userConfig = new CertificateConfigurationOverride()
            {
                RootCA = new RootCaOverride() { SubjectAlternativeNames = certConfigOverride.RootCA.SubjectAlternativeNames },
                AdditionalCertificate = certConfigOverride.AdditionalCertificate
            };
            var path = Directory.GetCurrentDirectory() + RelativeUserConfigurationFileLocation;

            FileInfo file = new FileInfo(path);
            // Creates the UserConfig folder if it does not exist; an existing folder is left as it
            // is.
            file.Directory.Create();
            string userConfigJson = Newtonsoft.Json.Linq.JToken.FromObject(userConfig).ToString();
            // Overwrites any earlier user file completely.
            File.WriteAllText(path, userConfigJson);
        }
    }
}
