/*
 * Carries out one configuration file against the certificate stores. LoadConfiguration must run
 * first to fill the shared _configuration. ApplyConfiguration then settles the root CA and passes
 * it on, so the additional certificate can be kept or issued. Each setting is resolved as override
 * value ?? file value. The root CA is an imported PFX, the newest stored one with a private key,
 * or a newly made one. The additional certificate is recreated whenever none of its stored copies
 * was signed by that root CA.
 */
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Ixdalin.CertificateTool.Application.DllHelper;
using Ixdalin.CertificateTool.NuGet.Configuration;
using Microsoft.Extensions.Logging;

namespace Ixdalin.CertificateTool.Application.Certificates
{
    /// <summary>
    /// Applies one configuration file: makes or imports the root CA and issues the additional
    /// certificate with it.
    /// </summary>
    public class CertificateManager
    {
        private readonly ConfiguratorLoader _configuratorLoader;
        private readonly CertificateService _certificateService;
        private readonly CertificateHelper _certificateHelper;
        private readonly ILogger<CertificateManager> _logger;
        /// <summary>
        /// Null until LoadConfiguration has run, and ApplyConfiguration cannot work without it.
        /// Each LoadConfiguration call replaces it.
        /// </summary>
        private CertificateConfiguration _configuration;

        public CertificateManager(ConfiguratorLoader configuratorLoader, CertificateService certificateService, CertificateHelper certificateHelper, ILogger<CertificateManager> logger)
        {
            _configuratorLoader = configuratorLoader ?? throw new ArgumentNullException(nameof(configuratorLoader));
            _certificateService = certificateService ?? throw new ArgumentNullException(nameof(certificateService));
            _certificateHelper = certificateHelper ?? throw new ArgumentNullException(nameof(certificateHelper));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Loads the configuration file that ApplyConfiguration applies.
        /// </summary>
        public void LoadConfiguration(string path)
        {
            _configuration = _configuratorLoader.LoadConfiguration(path);
        }

        /// <summary>
        /// Applies the loaded configuration file. Each value is taken from the override where it is
        /// not null, else from the file.
        /// </summary>
        public void ApplyConfiguration(CertificateConfigurationOverride certConfigOverride)
        {
            // The root CA is settled first, because the additional certificate is checked against
            // it and signed by it.
            X509Certificate2 rootCa = ApplyRootCa(_configuration.RootCA, certConfigOverride.RootCA);
            ApplyAdditionalCertificate(_configuration.AdditionalCertificate, certConfigOverride.AdditionalCertificate, rootCa);
        }

        private X509Certificate2 ApplyRootCa(CertificateSettings rootCaSettings, RootCaOverride rootCaOverride)
        {
            // An imported PFX takes precedence over GenerateNewRootCa and over any stored root CA.
            // It goes into the store named in the file, under the file's store location.
            if (!String.IsNullOrEmpty(rootCaOverride.CustomRootCaFilePath))
            {
                X509Certificate2 customRootCa = _certificateHelper.LoadPfx(rootCaOverride.CustomRootCaFilePath, rootCaOverride.CustomRootCaPassword, rootCaSettings.StoreLocation);
                _certificateService.Add(customRootCa, rootCaSettings.StoreName, rootCaSettings.StoreLocation);
                _logger.LogInformation("Imported root CA " + customRootCa.Subject + " from " + rootCaOverride.CustomRootCaFilePath);
                return customRootCa;
            }

            // Only a certificate with its private key can sign the additional certificate.
            X509Certificate2 existingRootCa = _certificateService.FindBySubject(rootCaSettings.SubjectName, rootCaSettings.StoreName, rootCaSettings.StoreLocation)
                .Where(certificate => certificate.HasPrivateKey)
                .OrderByDescending(certificate => certificate.NotBefore)
                .FirstOrDefault();
            // A new root CA is also made when no stored one with a private key matches the
            // subject. Old root CAs are never removed here. Example: an override of null, a file
            // value of false and one stored root CA mean that root CA is reused.
            if ((rootCaOverride.GenerateNewRootCa ?? rootCaSettings.GenerateNewRootCa) || existingRootCa == null)
            {
                // The subject name always comes from the file; only the SANs can be overridden.
                X509Certificate2 rootCa = _certificateHelper.CreateRootCaCertificate(rootCaSettings.SubjectName, rootCaOverride.SubjectAlternativeNames ?? rootCaSettings.SubjectAlternativeNames, rootCaSettings.StoreLocation);
                _certificateService.Add(rootCa, rootCaSettings.StoreName, rootCaSettings.StoreLocation);
                _logger.LogInformation("Created root CA " + rootCa.Subject + " (" + rootCa.Thumbprint + ")");
                return rootCa;
            }

            _logger.LogInformation("Using existing root CA " + existingRootCa.Subject + " (" + existingRootCa.Thumbprint + ")");
            return existingRootCa;
        }

        private void ApplyAdditionalCertificate(CertificateSettings certificateSettings, AdditionalCertificateOverride certificateOverride, X509Certificate2 rootCa)
        {
            X509Certificate2Collection existingCertificates = _certificateService.FindBySubject(certificateSettings.SubjectName, certificateSettings.StoreName, certificateSettings.StoreLocation);
            // Expired certificates count too, because FindBySubject does not filter by validity.
            bool issuedByRootCa = existingCertificates.Any(certificate => _certificateHelper.IsIssuedBy(certificate, rootCa));
            // Example: with AllwaysRecreate false and one stored certificate signed by the current
            // root CA, that certificate is kept. After a new root CA is made, no stored copy
            // passes IsIssuedBy, so a new certificate is made.
            if (!(certificateOverride.AllwaysRecreate ?? certificateSettings.AllwaysRecreate) && issuedByRootCa)
            {
                _logger.LogInformation("Keeping existing certificate " + certificateSettings.SubjectName);
                return;
            }

            if (certificateOverride.DeleteOld ?? certificateSettings.DeleteOld)
            {
                // Removes every certificate found by subject, including ones still issued by the
                // root CA when AllwaysRecreate forced this path. Without DeleteOld, the old
                // certificates stay beside the new one.
                _certificateService.Remove(existingCertificates, certificateSettings.StoreName, certificateSettings.StoreLocation);
                _logger.LogInformation("Removed " + existingCertificates.Count + " old certificate(s) " + certificateSettings.SubjectName);
            }
            // CreateSignedCertificate cuts the validity to the root CA's expiry.
            X509Certificate2 certificate = _certificateHelper.CreateSignedCertificate(certificateSettings.SubjectName, certificateOverride.SubjectAlternativeNames ?? certificateSettings.SubjectAlternativeNames, rootCa, certificateSettings.StoreLocation);
            _certificateService.Add(certificate, certificateSettings.StoreName, certificateSettings.StoreLocation);
            _logger.LogInformation("Created certificate " + certificate.Subject + " (" + certificate.Thumbprint + ") issued by " + rootCa.Subject);
        }
    }
}
