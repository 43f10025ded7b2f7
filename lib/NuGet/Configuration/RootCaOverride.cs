using System.Collections.Generic;
using System.Security;
using Ixdalin.CertificateTool.NuGet.Crypto;

namespace Ixdalin.CertificateTool.NuGet.Configuration
{
    public class RootCaOverride
    {
        /// <summary>
        /// A .pfx to import and use as root CA instead of a generated one.
        /// </summary>
        public string CustomRootCaFilePath { get; set; }
        public SecureString CustomRootCaPassword { get; set; }
        public bool? GenerateNewRootCa { get; set; }
        public List<SubjectAlternativeName> SubjectAlternativeNames { get; set; }
    }
}
