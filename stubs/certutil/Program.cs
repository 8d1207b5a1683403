// Stand-in for Windows' certutil.exe, which cannot be had here. It does only what
// CertificateUpdaterTask asks of it: "-f -p PASSWORD -importpfx FILE" imports the PFX file
// with that password into the LocalMachine "My" store.
using System;
using System.Security.Cryptography.X509Certificates;

namespace CertUtil
{
    internal static class Program
    {
        static int Main(string[] args)
        {
            var password = string.Empty;
            string pfxFile = null;

            for (var i = 0; i < args.Length; i++)
            {
                switch (args[i].ToLower())
                {
                    case "-p":
                        password = args[++i];
                        break;
                    case "-importpfx":
                        pfxFile = args[++i];
                        break;
                }
            }

            if (pfxFile == null)
            {
                Console.WriteLine("Usage: certutil -f -p PASSWORD -importpfx FILE");
                return 1;
            }

            try
            {
                var certificate = new X509Certificate2(pfxFile, password, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet);
                var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadWrite);
                store.Add(certificate);
                store.Close();

                Console.WriteLine("Certificate \"{0}\" added to store.", certificate.Subject);
                Console.WriteLine("CertUtil: -importPFX command completed successfully.");
                return 0;
            }
            catch (Exception exception)
            {
                Console.WriteLine("CertUtil: -importPFX command FAILED: {0}", exception.Message);
                return 1;
            }
        }
    }
}
