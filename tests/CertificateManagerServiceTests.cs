/*
 * Runs CertificateManagerService end to end against the real CurrentUser Root and My stores. Each
 * test works inside its own CertificateTestFolder with unique subjects. Most tests write a
 * configuration file with DeleteOld on and apply one or more overrides. They then read the stores
 * back to check how many certificates each subject has, and their thumbprints and issuers.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Ixdalin.CertificateTool.NuGet.Configuration;
using Ixdalin.CertificateTool.NuGet.Crypto;
using Ixdalin.CertificateTool.Wpf.Services;
using Xunit;

namespace Ixdalin.CertificateTool.Tests
{
    public class CertificateManagerServiceTests
    {
        [Fact]
        public async Task GenerateAddsRootCaAndSignedCertificateAndSavesChoices()
        {
            using (var folder = new CertificateTestFolder())
            {
                folder.WriteConfiguration("config/certificates.json");
                CertificateManagerService service = folder.CreateService();
                var sans = new List<SubjectAlternativeName>
                {
                    new SubjectAlternativeName() { Type = "dns", Value = "example.test" },
                    new SubjectAlternativeName() { Type = "ip", Value = "127.0.0.1" },
                };
                var certConfigOverride = new CertificateConfigurationOverride();
                // The same list object serves both certificates. The assertions check only the
                // additional certificate's extension and the saved choices.
                certConfigOverride.RootCA.SubjectAlternativeNames = sans;
                certConfigOverride.AdditionalCertificate.SubjectAlternativeNames = sans;
                certConfigOverride.AdditionalCertificate.AllwaysRecreate = true;

                await service.ApplyConfigurationAsync(certConfigOverride);

                // Assert.Single also fails on zero matches, so this proves that exactly one root
                // CA was made.
                X509Certificate2 rootCa = Assert.Single(folder.Find(folder.RootSubject, StoreName.Root));
                X509Certificate2 certificate = Assert.Single(folder.Find(folder.CertificateSubject, StoreName.My));
                Assert.True(rootCa.HasPrivateKey);
                Assert.True(certificate.HasPrivateKey);
                Assert.Equal(rootCa.Subject, certificate.Issuer);
                var names = new X509SubjectAlternativeNameExtension(certificate.Extensions["2.5.29.17"].RawData);
                Assert.Equal(new[] { "example.test" }, names.EnumerateDnsNames());
                Assert.Equal(new[] { IPAddress.Parse("127.0.0.1") }, names.EnumerateIPAddresses());

                // The saved choices come back with their SAN order and types as given, and a path
                // that was never set stays null.
                CertificateConfigurationOverride saved = service.ReadUserConfigurationFile();
                Assert.Equal(new[] { "example.test", "127.0.0.1" }, saved.AdditionalCertificate.SubjectAlternativeNames.Select(san => san.Value));
                Assert.Equal("ip", saved.RootCA.SubjectAlternativeNames[1].Type);
                Assert.Null(saved.RootCA.CustomRootCaFilePath);
            }
        }

        [Fact]
        public async Task CustomRootCaIsImportedAndIssuesTheCertificate()
        {
            using (var folder = new CertificateTestFolder())
            {
                folder.WriteConfiguration("config/certificates.json");
                var certConfigOverride = new CertificateConfigurationOverride();
                // This PFX expires in one year, so the additional certificate's validity is cut to
                // that date.
                certConfigOverride.RootCA.CustomRootCaFilePath = folder.WriteCustomRootCaPfx("secret");
                certConfigOverride.RootCA.CustomRootCaPassword = new NetworkCredential("", "secret").SecurePassword;

                CertificateManagerService service = folder.CreateService();
                await service.ApplyConfigurationAsync(certConfigOverride);
                // A second Generate in the same session still uses the chosen root CA.
                await service.ApplyConfigurationAsync(certConfigOverride);

                // Even after two imports, the test expects one copy of the imported root CA and no
                // root CA with the generated subject. It also expects the single additional
                // certificate to be signed by the imported root CA.
                Assert.Single(folder.Find(folder.CustomRootSubject, StoreName.Root));
                Assert.Empty(folder.Find(folder.RootSubject, StoreName.Root));
                Assert.Equal(folder.CustomRootSubject, Assert.Single(folder.Find(folder.CertificateSubject, StoreName.My)).Issuer);
            }
        }

        [Fact]
        public async Task CertificateIsKeptUntilRecreatedAndOldOnesGoOnlyWithDeleteOld()
        {
            using (var folder = new CertificateTestFolder())
            {
                folder.WriteConfiguration("config/certificates.json");
                CertificateManagerService service = folder.CreateService();
                await service.ApplyConfigurationAsync(new CertificateConfigurationOverride());
                // The first run makes both the root CA and the additional certificate.
                string first = Assert.Single(folder.Find(folder.CertificateSubject, StoreName.My)).Thumbprint;

                await service.ApplyConfigurationAsync(new CertificateConfigurationOverride());
                // A second run with no overrides finds the certificate signed by the stored root
                // CA and keeps it.
                Assert.Equal(first, Assert.Single(folder.Find(folder.CertificateSubject, StoreName.My)).Thumbprint);

                var recreate = new CertificateConfigurationOverride();
                recreate.AdditionalCertificate.AllwaysRecreate = true;
                recreate.AdditionalCertificate.DeleteOld = true;
                await service.ApplyConfigurationAsync(recreate);
                // With AllwaysRecreate and DeleteOld set, the one certificate is replaced by a new
                // one.
                string second = Assert.Single(folder.Find(folder.CertificateSubject, StoreName.My)).Thumbprint;
                Assert.NotEqual(first, second);

                recreate.AdditionalCertificate.DeleteOld = false;
                await service.ApplyConfigurationAsync(recreate);
                // With DeleteOld off, the old certificate stays beside the new one, and the root
                // CA is reused throughout.
                Assert.Equal(2, folder.Find(folder.CertificateSubject, StoreName.My).Length);
                Assert.Single(folder.Find(folder.RootSubject, StoreName.Root));
            }
        }

        [Fact]
        public async Task NewRootCaReissuesTheCertificate()
        {
            using (var folder = new CertificateTestFolder())
            {
                folder.WriteConfiguration("config/certificates.json");
                CertificateManagerService service = folder.CreateService();
                await service.ApplyConfigurationAsync(new CertificateConfigurationOverride());
                string first = Assert.Single(folder.Find(folder.CertificateSubject, StoreName.My)).Thumbprint;

                var newRootCa = new CertificateConfigurationOverride();
                newRootCa.RootCA.GenerateNewRootCa = true;
                await service.ApplyConfigurationAsync(newRootCa);

                // The new root CA sits beside the old one. The stored certificate was not signed
                // by the new root CA, so it is reissued, and the file's DeleteOld removes the old
                // copy.
                Assert.Equal(2, folder.Find(folder.RootSubject, StoreName.Root).Length);
                Assert.NotEqual(first, Assert.Single(folder.Find(folder.CertificateSubject, StoreName.My)).Thumbprint);
            }
        }

        [Fact]
        public async Task MissingConfigFolderThrowsAndSavesNothing()
        {
            using (var folder = new CertificateTestFolder())
            {
                // This test writes no configuration file and no config folder.
                await Assert.ThrowsAsync<DirectoryNotFoundException>(() => folder.CreateService().ApplyConfigurationAsync(new CertificateConfigurationOverride()));
                Assert.False(File.Exists(folder.Path + CertificateManagerService.RelativeUserConfigurationFileLocation));
            }
        }
    }
}
