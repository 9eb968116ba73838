// Example: a backup service's calls on the stand-in ESXi host esxi1 (a copy of example/hosts beside the program):
// connect, list the VMs, back vm1 up twice (full, then incremental after the guest writes) and restore its disk.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VmwareBackup;

namespace VmwareBackupExample
{
    static class Program
    {
        static void Main()
        {
            String folder = AppDomain.CurrentDomain.BaseDirectory;
            // Ends in "/" because the lines below append file names to it directly.
            String backups = Path.Combine(folder, "backups") + "/";
            String disk = Path.Combine(folder, "hosts/esxi1/datastore1/vm1/vm1.vmdk");
            // Must be set before connect: VimClient finds the server "esxi1" as a folder under
            // this path, so the backups work on the copy beside the program.
            Environment.SetEnvironmentVariable("VIM_HOSTS", Path.Combine(folder, "hosts"));

            Vmware vmware = new Vmware();
            String success = "", error = "", version = "";
            vmware.connect("esxi1", "root", "esxi-pass", "443", ref success, ref error, ref version);
            Console.WriteLine("connect: " + success + " " + version + " " + error);

            List<String> vms = new List<String>();
            vmware.GetVMwaremachines("esxi1", "root", "esxi-pass", "443", ref vms, ref error, ref version);
            Console.WriteLine("GetVMwaremachines:");
            foreach (String vm in vms)
                Console.WriteLine("  " + vm.Replace("\x08", "\\x08"));

            for (int i = 1; i <= 2; i++)
            {
                vmware.Vm_backup("esxi1", "root", "esxi-pass", "443", "vm1", "[datastore1] vm1/vm1.vmx", null, backups, "", ref error);
                Console.WriteLine("Vm_backup " + i + ": " + error);
                Console.WriteLine(File.ReadAllText(backups + "esxi1 vm1/backup.ini"));
                // The writes land at 5000 after the first backup and at 10000 after the second, so
                // the second backup is incremental over block 4096 to 8191, and the disk differs
                // from its backup by the second write when Restorevm runs.
                GuestWrites(disk, 5000 * i);
            }
            Console.WriteLine("viminfo.ini:\n" + File.ReadAllText(backups + "viminfo.ini"));

            vmware.Restorevm("esxi1", "root", "esxi-pass", "443", "[datastore1] vm1/vm1.vmdk", backups + "esxi1 vm1/vm1.vmdk", "[datastore1] vm1/vm1.vmx");
            Console.WriteLine("Restorevm: the disk " + (File.ReadAllBytes(disk).SequenceEqual(File.ReadAllBytes(backups + "esxi1 vm1/vm1.vmdk")) ? "equals" : "differs from") + " its backup");
        }

        /// <summary>
        /// Overwrites three bytes in place; FileMode.Open requires the disk file to exist already.
        /// </summary>
        static void GuestWrites(String disk, long at)
        {
            using (FileStream stream = new FileStream(disk, FileMode.Open))
            {
                stream.Position = at;
                stream.Write(new byte[] { 1, 2, 3 }, 0, 3);
            }
        }
    }
}
