/*
 * Gives each test a private copy of the hosts folder that sits beside the library assembly, under
 * a new temporary folder, and deletes it again in Dispose. Parallel runs are turned off because
 * VIM_HOSTS is a single variable for the whole process, so concurrent tests would point each
 * other's clients at the wrong copy.
 */
using System;
using System.IO;
using System.Xml.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VmwareBackup.Tests
{
    // A fresh copy of the stand-in servers of example/hosts for each test, named by VIM_HOSTS.
    public class Servers : IDisposable
    {
        public readonly String Folder = Path.Combine(Path.GetTempPath(), "vmwarebackup-" + Guid.NewGuid().ToString("N"));
        public readonly String Library = Path.GetDirectoryName(typeof(Vmware).Assembly.Location);

        public Servers()
        {
            Copy(Path.Combine(Library, "hosts"), Folder);
            Environment.SetEnvironmentVariable("VIM_HOSTS", Folder);
        }

        public XDocument Inventory(String server)
        {
            return XDocument.Load(Path.Combine(Folder, server, "inventory.xml"));
        }

        public String Temp(String name)
        {
            // The trailing "/" lets callers append file and folder names by concatenation.
            return Directory.CreateDirectory(Path.Combine(Folder, name)).FullName + "/";
        }

        public void Dispose()
        {
            // Removes the copy together with everything the test wrote into it, backups included.
            Directory.Delete(Folder, true);
        }

        static void Copy(String from, String to)
        {
            Directory.CreateDirectory(to);
            foreach (String file in Directory.GetFiles(from))
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (String dir in Directory.GetDirectories(from))
                Copy(dir, Path.Combine(to, Path.GetFileName(dir)));
        }
    }
}
