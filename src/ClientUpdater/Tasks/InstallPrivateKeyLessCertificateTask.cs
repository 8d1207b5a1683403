/*
 * Replaces certificates in the local machine's personal store. The embedded PFX is extracted,
 * certificates matching two obsolete subjects are removed, and the PFX certificate is added again
 * without its private key. Removal runs before the add, so a DalnoVan BV certificate that still
 * carries a key is gone before the key-less one goes in.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;

using ClientUpdater.Common;

namespace ClientUpdater.Tasks
{
    class InstallPrivateKeyLessCertificateTask : ITask
    {
        public void Execute()
        {
            ReplaceCertificate();
        }

        public static void ReplaceCertificate()
        {
            // The PFX holds the private key: it is written to the working directory and deleted
            // again whether or not the store is updated.
            ResourceHelper.ExtractResource("DalnoVan.p12", Resources.DalnoVanCertificate);

            FileInfo fileInfo = new FileInfo("DalnoVan.p12");
            string finalCertificatePath = fileInfo.FullName;

            try
            {
                X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadWrite);

                RemoveObsoleteCertificates(store);

                AddCertificate(store, finalCertificatePath, "CERTIFICATE_PASSWORD");
            }
            finally
            {
                File.Delete(finalCertificatePath);
            }
        }
 
        private static void AddCertificate(X509Store store, string certificatePath, string password)
        {
            X509Certificate2 fullCert = new X509Certificate2(certificatePath, password);
            // Exporting as X509ContentType.Cert keeps only the public certificate, so reloading
            // those bytes yields a certificate with no private key.
            byte[] fullCertData = fullCert.Export(X509ContentType.Cert);
            X509Certificate2 certificate = new X509Certificate2(fullCertData);

            store.Open(OpenFlags.ReadWrite);
            // The Contains check keeps reruns from adding a second copy.
            if (!store.Certificates.Contains(certificate))
            {
                store.Add(certificate);
            }
        }

        private static void RemoveObsoleteCertificates(X509Store store)
        {
            // We have to remove 2 obsolete certificates that we do not need anymore.
            X509Certificate2Enumerator certificates = store.Certificates.GetEnumerator();
            while (certificates.MoveNext())
            {
                X509Certificate2 certificate2 = certificates.Current;

                // Subjects are matched as substrings of the distinguished name, so any certificate
                // whose subject contains the text is removed.
                if (certificate2.SubjectName.Name.Contains("CN=DigiNotar B.V. - Dalnovan client encryption"))
                {
                    store.Remove(certificate2);
                }

                // certificates with private key are no good either
                if (certificate2.SubjectName.Name.Contains("CN=DalnoVan BV") && certificate2.PrivateKey != null)
                {
                    store.Remove(certificate2);
                }
            }
        }

    }
}
