using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using Ixdalin.CertificateTool.NuGet.Crypto;

namespace Ixdalin.CertificateTool.NuGet.Configuration
{
    /// <summary>
    /// One certificate of a configuration file. GenerateNewRootCa is read for the root CA only,
    /// DeleteOld and AllwaysRecreate for the additional certificate only.
    /// </summary>
    public class CertificateSettings
    {
        public string SubjectName { get; set; }
        public StoreName StoreName { get; set; }
        public StoreLocation StoreLocation { get; set; }
        public bool GenerateNewRootCa { get; set; }
        public bool DeleteOld { get; set; }
        public bool AllwaysRecreate { get; set; }
        public List<SubjectAlternativeName> SubjectAlternativeNames { get; set; }
    }
}
