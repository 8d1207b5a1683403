using System;
using System.Diagnostics;
using System.IO;

namespace ClientUpdater.Tasks
{
    public class CertificateUpdaterTask : ITask
    {
        public void Execute()
        {
            // We extract the resources
            Common.ResourceHelper.ExtractResource("certadm.dll", Resources.certadm);
            Common.ResourceHelper.ExtractResource("DalnoVan.p12", Resources.DalnoVanCertificate);
            Common.ResourceHelper.ExtractResource("certutil.exe", Resources.certutil);
            // Mono on Unix starts only a file with an execute bit, which Windows does not use;
            // Mono's attribute 0x80000000 sets it.
            if (Environment.OSVersion.Platform == PlatformID.Unix)
                File.SetAttributes("certutil.exe", File.GetAttributes("certutil.exe") | (FileAttributes)unchecked((int)0x80000000));

            // to install the certificate, we use certutil
            FileInfo fileInfo = new FileInfo("DalnoVan.p12");
            // certutil is started by bare file name, so it resolves against the working directory,
            // the same place the relative "DalnoVan.p12" and the two extracted files were written.
            AddCertificate(fileInfo.FullName);

            // We have to delete the extracted files.
            File.Delete("certadm.dll");
            File.Delete("DalnoVan.p12");
            File.Delete("certutil.exe");
        }

        private static void AddCertificate(string certificatePath)
        {
            Process certUtilProcess = new Process();
            certUtilProcess.StartInfo.FileName = "certutil.exe";
            certUtilProcess.StartInfo.Arguments = string.Format("-f -p CERTIFICATE_PASSWORD -importpfx \"{0}\"", certificatePath); // -f Force. -p Password. -importpfx Imports a PFX file
            certUtilProcess.StartInfo.UseShellExecute = false;
            certUtilProcess.StartInfo.RedirectStandardOutput = true;
            certUtilProcess.Start();

            // Standard output is read to the end before WaitForExit, so a full pipe buffer cannot
            // block the child while this process waits on it.
            string answer = certUtilProcess.StandardOutput.ReadToEnd();
            certUtilProcess.WaitForExit();
            Console.WriteLine("Output:");
            Console.WriteLine(answer);
        }
    }
}
