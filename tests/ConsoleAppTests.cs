/*
 * Checks that the console entry point applies a configuration file named on the command line,
 * putting its certificate into the personal store, and returns 1 when the named file is absent.
 */
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace Ixdalin.CertificateTool.Tests
{
    public class ConsoleAppTests
    {
        [Fact]
        public void ExecuteAppliesTheNamedFileAndFailsOnAMissingOne()
        {
            using (var folder = new CertificateTestFolder())
            {
                folder.WriteConfiguration("certificates.json");

                Assert.Equal(0, ConsoleApp.ConsoleApp.Execute(new[] { "--noConsole", "certificates.json" }));
                // Exactly one match is expected, so a duplicate install fails the test as well as
                // a missing one.
                Assert.Single(folder.Find(folder.CertificateSubject, StoreName.My));

                Assert.Equal(1, ConsoleApp.ConsoleApp.Execute(new[] { "--noConsole", "missing.json" }));
            }
        }
    }
}
