/*
 * Builds a support zip on the current user's desktop and returns its path. The archive holds the
 * systeminfo command output and a listing of installed .NET Framework folders. It also holds every
 * *.log file from the local app data directory and the setting.db and overlay.db files, all at the
 * archive root. The async form runs the same work on a task. An existing file of the same name is
 * never overwritten; a numbered name is chosen instead.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Ionic.Zip;

namespace Mellera.Sync.Common.Helpers
{
    public static class SupportFileHelper
    {
        // The installation's own password, from its app config; the code holds none.
        private static string PASSWORD { get { return System.Configuration.ConfigurationManager.AppSettings["SupportFilePassword"]; } }

        public static Task<string> GenerateSupportFileToDesktopAsync(string fileName, bool usePassword)
        {
            // StartNew uses the default scheduler, so the work runs off the calling thread and its
            // exceptions surface through the returned task.
            return Task.Factory.StartNew(() => GenerateSupportFileToDesktop(fileName, usePassword));
        }

        public static string GenerateSupportFileToDesktop(string fileName, bool usePassword)
        {
            var localDirectory = ApplicationHelper.GetLocalAppDataDirectory();
            var filename = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), fileName + ".zip");
            using (var zip = new ZipFile())
            {
                if (usePassword)
                {
                    // Without a SupportFilePassword setting the file gets no password.
                    zip.Password = PASSWORD;
                }

                // Create system info file
                zip.AddEntry("sys.txt", GetSystemInfo());

                // Create .NET Framework info file
                zip.AddEntry("net.txt", GetDotNetInfo());

                // Add log files
                var directoryInfo = new DirectoryInfo(localDirectory);
                // An empty directory path in the archive places each file at the zip's root.
                directoryInfo.GetFiles("*.log").ToList().ForEach(f => { zip.AddFile(f.FullName, string.Empty); });

                // Add database files
                zip.AddFile(Path.Combine(directoryInfo.FullName, "setting.db"), string.Empty);
                zip.AddFile(Path.Combine(directoryInfo.FullName, "overlay.db"), string.Empty);

                string originalFilename = filename;
                int counter = 0;
                // Tries numbered names until one is free: with report.zip present, report(1).zip
                // is tried next, then report(2).zip.
                while (File.Exists(filename))
                {
                    counter++;
                    string newFilename = String.Format("{0}({1}){2}", Path.GetFileNameWithoutExtension(originalFilename), counter, Path.GetExtension(originalFilename));
                    filename = Path.Combine(Path.GetDirectoryName(originalFilename), newFilename);
                }

                zip.Save(filename);
            }

            return filename;
        }

        private static string GetSystemInfo()
        {
            using (var process = new Process
            {
                EnableRaisingEvents = false,
                StartInfo = {
                    FileName = "systeminfo",
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            })
            {
                process.Start();
                // Reads all output to the end before the process is disposed, blocking until
                // systeminfo closes its output.
                return process.StandardOutput.ReadToEnd();
            }
        }

        private static string GetDotNetInfo()
        {
            // Lists subfolders of the 32-bit and 64-bit Framework directories under SystemRoot,
            // each on its own line indented by three spaces with CRLF endings. A missing directory
            // adds no section, so the result can be empty.
            var path32 = Environment.GetEnvironmentVariable("SystemRoot") + "\\Microsoft.NET\\Framework\\";
            var path64 = Environment.GetEnvironmentVariable("SystemRoot") + "\\Microsoft.NET\\Framework64\\";
            var dotNetInfo = "";

            if (Directory.Exists(path32))
            {
                var folders = Directory.GetDirectories(path32);

                dotNetInfo += "32 bit .NET Framework\r\n";

                foreach (var folder in folders)
                {
                    dotNetInfo += "   " + folder + "\r\n";
                }

                dotNetInfo += "\r\n";
            }

            if (Directory.Exists(path64))
            {
                var folders = Directory.GetDirectories(path64);

                dotNetInfo += "64 bit .NET Framework\r\n";

                foreach (var folder in folders)
                {
                    dotNetInfo += "   " + folder + "\r\n";
                }

                dotNetInfo += "\r\n";
            }

            return dotNetInfo;
        }
    }
}
