using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace dorvaFen.Adapter.Common
{
    /// <summary>
    /// Finds the site's certificate in the machine's "My" store.
    /// </summary>
    public class CertificateStore
    {
        public X509Certificate2 GetDefaultEntityCertificate()
        {
            var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly);
            try
            {
                var cert = store.Certificates.Cast<X509Certificate2>().FirstOrDefault();
                if (cert == null)
                {
                    throw new InvalidOperationException("no site certificate in the LocalMachine My store");
                }
                return cert;
            }
            finally
            {
                store.Close();
            }
        }

        /// <summary>
        /// the site the certificate is issued to (its common name)
        /// </summary>
        public string GetDefaultEntity()
        {
            return GetDefaultEntityCertificate().GetNameInfo(X509NameType.SimpleName, false);
        }
    }
}
