namespace Ixdalin.CertificateTool.NuGet.Configuration
{
    /// <summary>
    /// One configuration file: the root CA and the additional certificate that it signs.
    /// </summary>
    public class CertificateConfiguration
    {
        public CertificateSettings RootCA { get; set; }
        public CertificateSettings AdditionalCertificate { get; set; }
    }
}
