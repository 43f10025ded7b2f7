/*
 * Per-run choices for the additional certificate. CertificateManager applies each one over the
 * file's value with ??, so a null value keeps the file's value.
 */
using System.Collections.Generic;
using Ixdalin.CertificateTool.NuGet.Crypto;

namespace Ixdalin.CertificateTool.NuGet.Configuration
{
    public class AdditionalCertificateOverride
    {
        public bool? DeleteOld { get; set; }
        public bool? AllwaysRecreate { get; set; }
        public List<SubjectAlternativeName> SubjectAlternativeNames { get; set; }
    }
}
