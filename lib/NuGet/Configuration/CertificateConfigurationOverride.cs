namespace Ixdalin.CertificateTool.NuGet.Configuration
{
    /// <summary>
    /// The user's choices, applied over each configuration file. A null value keeps the file's
    /// value.
    /// </summary>
    public class CertificateConfigurationOverride
    {
        public RootCaOverride RootCA { get; set; } = new RootCaOverride();
        public AdditionalCertificateOverride AdditionalCertificate { get; set; } = new AdditionalCertificateOverride();
    }
}
