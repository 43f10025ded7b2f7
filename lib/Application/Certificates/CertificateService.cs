/*
 * Wraps X509Store. Each call opens the named store on its own, read-only for searches and
 * read-write for changes, and closes it before returning.
 */
using System.Security.Cryptography.X509Certificates;

namespace Ixdalin.CertificateTool.Application.Certificates
{
    /// <summary>
    /// Finds, adds and removes certificates in a certificate store.
    /// </summary>
    public class CertificateService
    {
        /// <summary>
        /// Matches the whole distinguished name, such as "CN=Example", not a part of it. An empty
        /// collection means no such certificate is stored.
        /// </summary>
        public X509Certificate2Collection FindBySubject(string subjectName, StoreName storeName, StoreLocation storeLocation)
        {
            using (var store = new X509Store(storeName, storeLocation))
            {
                store.Open(OpenFlags.ReadOnly);
                // Expired certificates are found too, so that they can be replaced or removed.
                return store.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, subjectName, false);
            }
        }

        public void Add(X509Certificate2 certificate, StoreName storeName, StoreLocation storeLocation)
        {
            using (var store = new X509Store(storeName, storeLocation))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Add(certificate);
            }
        }

        public void Remove(X509Certificate2Collection certificates, StoreName storeName, StoreLocation storeLocation)
        {
            using (var store = new X509Store(storeName, storeLocation))
            {
                store.Open(OpenFlags.ReadWrite);
                store.RemoveRange(certificates);
            }
        }
    }
}
