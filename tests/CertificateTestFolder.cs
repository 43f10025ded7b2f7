/*
 * Gives each test a fresh temporary working folder and subject names made unique by a GUID, then
 * undoes it all on Dispose. Dispose restores the previous working directory, removes every
 * CurrentUser Root or My certificate whose subject holds the GUID, and deletes the folder. The
 * constructor changes the process-wide working directory, so tests run one at a time. The class
 * also writes the configuration file and a custom root CA PFX, and builds the service from DI
 * registrations.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Ixdalin.CertificateTool.Application.Certificates;
using Ixdalin.CertificateTool.Application.DllHelper;
using Ixdalin.CertificateTool.Wpf.Services;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ixdalin.CertificateTool.Tests
{
    /// <summary>
    /// A temporary working folder and subjects unique to one test, in CurrentUser stores. Dispose
    /// removes the certificates with these subjects and the folder.
    /// </summary>
    public sealed class CertificateTestFolder : IDisposable
    {
        /// <summary>
        /// Captured by the field initializer, before the constructor changes the working directory.
        /// </summary>
        private readonly string _previousDirectory = Directory.GetCurrentDirectory();
        /// <summary>
        /// Format N gives 32 hex digits without hyphens. Dispose removes certificates by this
        /// value, so certificates from other tests or from the machine stay.
        /// </summary>
        private readonly string _id = Guid.NewGuid().ToString("N");

        public string Path { get; }
        public string RootSubject => "CN=Certificate Tool Test Root " + _id;
        public string CustomRootSubject => "CN=Certificate Tool Test Custom Root " + _id;
        public string CertificateSubject => "CN=Certificate Tool Test " + _id;

        public CertificateTestFolder()
        {
            Path = Directory.CreateTempSubdirectory("certificate-tool-").FullName;
            Directory.SetCurrentDirectory(Path);
        }

        /// <summary>
        /// Writes a configuration file, relative to the working folder, with DeleteOld set and
        /// AllwaysRecreate and GenerateNewRootCa unset.
        /// </summary>
        public void WriteConfiguration(string relativePath)
        {
            // The path is resolved against the working folder; for "config/certificates.json" this
            // creates <Path>/config.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(relativePath)));
            // Store names and locations are written as enum names. The root CA has no SANs, and
            // the additional certificate has localhost.
            File.WriteAllText(relativePath,
                "{\"RootCA\": {\"SubjectName\": \"" + RootSubject + "\", \"StoreName\": \"Root\", \"StoreLocation\": \"CurrentUser\", \"GenerateNewRootCa\": false},\n" +
                " \"AdditionalCertificate\": {\"SubjectName\": \"" + CertificateSubject + "\", \"StoreName\": \"My\", \"StoreLocation\": \"CurrentUser\", " +
                "\"DeleteOld\": true, \"AllwaysRecreate\": false, \"SubjectAlternativeNames\": [{\"Type\": \"dns\", \"Value\": \"localhost\"}]}}");
        }

        /// <summary>
        /// Writes a self-signed CA with the custom root subject to a password-protected .pfx.
        /// </summary>
        public string WriteCustomRootCaPfx(string password)
        {
            // Only basic constraints are set. NotBefore is a day back, so a certificate signed now
            // does not start before its issuer; NotAfter is one year on.
            using (RSA key = RSA.Create(2048))
            {
                var request = new CertificateRequest(CustomRootSubject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
                using (X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1)))
                {
                    string path = System.IO.Path.Combine(Path, "custom-root.pfx");
                    File.WriteAllBytes(path, certificate.Export(X509ContentType.Pfx, password));
                    return path;
                }
            }
        }

        /// <summary>
        /// The service from the same registrations as the window's.
        /// </summary>
        public CertificateManagerService CreateService()
        {
            var services = new ServiceCollection();
            services.AddTransient<CertificateHelper>();
            services.AddTransient<CertificateService>();
            services.AddTransient<ConfiguratorLoader>();
            services.AddTransient<CertificateManager>();
            services.AddTransient<CertificateManagerService>();
            services.AddLogging();
            // Every type is transient, so each resolution gets new instances. AddLogging supplies
            // the ILogger<T> that CertificateManager needs.
            return services.BuildServiceProvider().GetRequiredService<CertificateManagerService>();
        }

        public X509Certificate2[] Find(string subjectName, StoreName storeName)
        {
            using (var store = new X509Store(storeName, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadOnly);
                // Only CurrentUser stores are searched, which is where the written configuration
                // puts both certificates.
                return store.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, subjectName, false).ToArray();
            }
        }

        public void Dispose()
        {
            // Restored first, so the temporary folder is no longer the working directory when it
            // is deleted.
            Directory.SetCurrentDirectory(_previousDirectory);
            foreach (StoreName storeName in new[] { StoreName.Root, StoreName.My })
            {
                using (var store = new X509Store(storeName, StoreLocation.CurrentUser))
                {
                    store.Open(OpenFlags.ReadWrite);
                    // Contains matches the GUID in any of the three subjects, including generated
                    // and imported root CAs.
                    foreach (X509Certificate2 certificate in store.Certificates.Where(certificate => certificate.Subject.Contains(_id)))
                    {
                        store.Remove(certificate);
                    }
                }
            }
            // The delete is recursive, so the config folder and the PFX go too.
            Directory.Delete(Path, true);
        }
    }
}
