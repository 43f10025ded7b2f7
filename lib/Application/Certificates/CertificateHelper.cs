/*
 * Builds RSA certificates with CertificateRequest and returns each one reloaded from a PFX with
 * PersistKeySet, so its private key is kept in a key store instead of only in memory.
 * CreateRootCaCertificate self-signs a CA. CreateSignedCertificate signs a TLS server certificate
 * with an issuer that must hold its private key. Both share the SAN builder and the Persist step.
 * LoadPfx imports an existing file with the same key storage flags, and IsIssuedBy checks a
 * certificate against one given issuer by building a chain that trusts only that issuer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Ixdalin.CertificateTool.NuGet.Crypto;

namespace Ixdalin.CertificateTool.Application.Certificates
{
    /// <summary>
    /// Makes and loads certificates. Every certificate it returns holds a persisted private key,
    /// so a certificate store keeps the key together with the certificate.
    /// </summary>
    public class CertificateHelper
    {
        private const int KeySize = 2048;
        /// <summary>
        /// Both validity spans are added to the UTC creation time; the signed certificate's span is
        /// cut further when its issuer expires sooner.
        /// </summary>
        private const int RootCaValidityYears = 10;
        private const int CertificateValidityYears = 2;
        /// <summary>
        /// Extended key usage OID for TLS server authentication.
        /// </summary>
        private const string ServerAuthenticationOid = "1.3.6.1.5.5.7.3.1";

        public X509Certificate2 CreateRootCaCertificate(string subjectName, List<SubjectAlternativeName> subjectAlternativeNames, StoreLocation storeLocation)
        {
            using (RSA key = RSA.Create(KeySize))
            {
                var request = new CertificateRequest(subjectName, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                // Marks a CA with no path length limit, since the limit flag is false and the 0 is
                // ignored; the extension is critical.
                request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
                request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign | X509KeyUsageFlags.DigitalSignature, true));
                request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
                AddSubjectAlternativeNames(request, subjectAlternativeNames);

                DateTimeOffset now = DateTimeOffset.UtcNow;
                // Valid from the moment of creation to ten years later. This self-signed object
                // lives only inside the block, and Persist returns a new object loaded from its
                // exported bytes.
                using (X509Certificate2 certificate = request.CreateSelfSigned(now, now.AddYears(RootCaValidityYears)))
                {
                    return Persist(certificate, storeLocation);
                }
            }
        }

        public X509Certificate2 CreateSignedCertificate(string subjectName, List<SubjectAlternativeName> subjectAlternativeNames, X509Certificate2 issuer, StoreLocation storeLocation)
        {
            using (RSA key = RSA.Create(KeySize))
            {
                var request = new CertificateRequest(subjectName, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                // Not a CA, so it cannot sign further certificates; the key usage and the server
                // authentication EKU fit a TLS server.
                request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
                request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
                request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid(ServerAuthenticationOid) }, false));
                request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
                AddSubjectAlternativeNames(request, subjectAlternativeNames);

                DateTimeOffset now = DateTimeOffset.UtcNow;
                // A certificate must not outlive its issuer.
                DateTimeOffset notAfter = now.AddYears(CertificateValidityYears);
                // Example: a root CA made today ends in ten years, so the two years stand. An
                // imported root that ends in one year cuts notAfter to that date.
                // CertificateRequest.Create rejects a notAfter later than the issuer's.
                if (notAfter > issuer.NotAfter) notAfter = issuer.NotAfter;
                // Signs with the issuer's private key and a random 16-byte serial number. The
                // result carries only the public key, so CopyWithPrivateKey attaches the new key
                // before Persist exports it.
                using (X509Certificate2 publicCertificate = request.Create(issuer, now, notAfter, RandomNumberGenerator.GetBytes(16)))
                using (X509Certificate2 certificate = publicCertificate.CopyWithPrivateKey(key))
                {
                    return Persist(certificate, storeLocation);
                }
            }
        }

        public X509Certificate2 LoadPfx(string path, SecureString password, StoreLocation storeLocation)
        {
            // Uses the same key storage flags as Persist, so an imported root CA's key goes into
            // the user or machine key set that matches the target store.
            return new X509Certificate2(path, password, KeyStorageFlags(storeLocation));
        }

        /// <summary>
        /// Whether the certificate's signature was made with the issuer's key.
        /// </summary>
        public bool IsIssuedBy(X509Certificate2 certificate, X509Certificate2 issuer)
        {
            using (var chain = new X509Chain())
            {
                // Only the given issuer is trusted as a root, and no revocation lists are fetched.
                chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
                chain.ChainPolicy.CustomTrustStore.Add(issuer);
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                // The Build result is ignored, so expiry or other chain errors don't matter here.
                // Only two things count: which certificate was found as the issuer, and whether
                // the leaf's signature checks out. If no issuer is found, the chain has one
                // element and the method returns false.
                chain.Build(certificate);
                // The chain takes an issuer by its name, so its signature is checked too.
                return chain.ChainElements.Count > 1 && chain.ChainElements[1].Certificate.Thumbprint == issuer.Thumbprint
                    && !chain.ChainElements[0].ChainElementStatus.Any(status => status.Status == X509ChainStatusFlags.NotSignatureValid);
            }
        }

        private static void AddSubjectAlternativeNames(CertificateRequest request, List<SubjectAlternativeName> subjectAlternativeNames)
        {
            // An empty extension is not valid, so an empty list adds none.
            if (subjectAlternativeNames == null || subjectAlternativeNames.Count == 0) return;
            var builder = new SubjectAlternativeNameBuilder();
            foreach (SubjectAlternativeName san in subjectAlternativeNames)
            {
                // ToLower makes the type case-insensitive, so "DNS" and "dns" both match.
                switch (san.Type.ToLower())
                {
                    case "dns":
                        builder.AddDnsName(san.Value);
                        break;
                    case "ip":
                        // IPAddress.Parse throws FormatException on a value that is not an IPv4 or
                        // IPv6 address, and new Uri throws on a relative URI. Either exception
                        // stops the whole certificate creation.
                        builder.AddIpAddress(IPAddress.Parse(san.Value));
                        break;
                    case "uri":
                    case "url":
                        builder.AddUri(new Uri(san.Value));
                        break;
                    default:
                        // This throws before the extension is added, so no certificate is made
                        // from a list with any unknown type.
                        throw new NotSupportedException("Unknown Subject Alternative Name type: " + san.Type);
                }
            }
            request.CertificateExtensions.Add(builder.Build());
        }

        /// <summary>
        /// Reloads the certificate with a persisted key, in the machine's key set for LocalMachine
        /// stores.
        /// </summary>
        private static X509Certificate2 Persist(X509Certificate2 certificate, StoreLocation storeLocation)
        {
            // Exporting to a PFX without a password and reloading it with PersistKeySet writes the
            // private key to the key store. The caller still disposes the original object.
            return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null, KeyStorageFlags(storeLocation));
        }

        private static X509KeyStorageFlags KeyStorageFlags(StoreLocation storeLocation)
        {
            // Example: LocalMachine gives PersistKeySet | MachineKeySet; CurrentUser, or any other
            // value, gives PersistKeySet | UserKeySet.
            return X509KeyStorageFlags.PersistKeySet | (storeLocation == StoreLocation.LocalMachine ? X509KeyStorageFlags.MachineKeySet : X509KeyStorageFlags.UserKeySet);
        }
    }
}
