namespace Ixdalin.CertificateTool.NuGet.Crypto
{
    /// <summary>
    /// One subject alternative name of a certificate.
    /// </summary>
    public class SubjectAlternativeName
    {
        /// <summary>
        /// "dns", "ip", "uri" or "url".
        /// </summary>
        public string Type { get; set; }
        public string Value { get; set; }
    }
}
