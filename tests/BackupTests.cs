/*
 * Runs the library's Vm_backup and Restorevm against the server folders that Servers copies afresh
 * for each test, then checks the backed-up disk files, backup.ini, viminfo.ini, changefile.txt and
 * the server inventory. Each test makes its own backup folder through Temp and calls through the
 * shared vmware instance, and every call reports into the one error field. GuestWrites changes
 * three bytes of a disk between backups so that the next run has changed areas to find. ChangeId
 * reads back the change id that VimClient.CreateSnapshot stored for a VM's disk.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace VmwareBackup.Tests
{
    public class BackupTests : Servers
    {
        readonly Vmware vmware = new Vmware();
        /// <summary>
        /// Passed by ref to every Vm_backup call; xUnit builds a new instance for each test, so it
        /// starts empty in each.
        /// </summary>
        String error = "";

        void Backup(String vm, String backups)
        {
            vmware.Vm_backup("esxi1", "root", "esxi-pass", "443", vm, "[datastore1] " + vm + "/" + vm + ".vmx", null, backups, "", ref error);
        }

        static void GuestWrites(String disk, long at)
        {
            using (FileStream stream = new FileStream(disk, FileMode.Open))
            {
                stream.Position = at;
                stream.Write(new byte[] { 1, 2, 3 }, 0, 3);
            }
        }

        [Fact]
        public void Vm_backup_of_an_esxi_vm_is_full_then_incremental_over_the_changed_areas()
        {
            // Temp ends in "/", so the set path is plain concatenation: host name, a space, then
            // the VM name.
            String backups = Temp("backups"), set = backups + "esxi1 vm1/";
            String disk = Path.Combine(Folder, "esxi1/datastore1/vm1/vm1.vmdk");
            Backup("vm1", backups);
            Assert.Equal(File.ReadAllBytes(disk), File.ReadAllBytes(set + "vm1.vmdk"));
            Assert.Contains("Backupcount=1\n", File.ReadAllText(set + "backup.ini"));

            // Offset 5000 lies in the second 4096-byte block (4096 to 8191), so the next backup
            // should carry only that block: the single extent "\t4096\t4096" in changefile.txt,
            // start 4096 and length 4096.
            GuestWrites(disk, 5000);
            Backup("vm1", backups);

            Assert.Equal("", error);
            Assert.Equal(File.ReadAllBytes(disk), File.ReadAllBytes(set + "vm1.vmdk"));
            Assert.Equal("\t4096\t4096\n", File.ReadAllText(Path.Combine(Library, "changefile.txt")));
            String ini = File.ReadAllText(set + "backup.ini");
            Assert.Contains("Backupcount=2\n", ini);
            // The key holds the datastore path with "#" in place of its brackets, and the value
            // begins with the change id that the inventory now holds for vm1's disk.
            Assert.Contains("#datastore1# vm1/vm1.vmdk=" + ChangeId("esxi1", "vm1") + "#2000\n", ini);
            Assert.Equal("[vmbackup]\nipaddr=#esxi1\n[esxi1]\nbackupvm=vm1\n[esxi1#vm1]\nvmdk=#[datastore1] vm1/vm1.vmdk\n", File.ReadAllText(backups + "viminfo.ini"));
            Assert.DoesNotContain(Inventory("esxi1").Descendants("snapshot"), s => ((String)s.Attribute("name")).StartsWith("ID_"));
        }

        [Fact]
        public void Vm_backup_after_an_unknown_change_id_records_the_error_and_then_backs_up_in_full()
        {
            String backups = Temp("backups"), set = backups + "esxi1 vm1/";
            Backup("vm1", backups);
            // No ctk file exists for "52unknown", so QueryChangedDiskAreas fails reading it when
            // the next backup asks for changes since that id.
            File.WriteAllText(set + "backup.ini", File.ReadAllText(set + "backup.ini").Replace(ChangeId("esxi1", "vm1"), "52unknown"));

            Backup("vm1", backups);
            Assert.Contains("Querydisk_Error=1\n", File.ReadAllText(set + "backup.ini"));

            // After the recorded error the next backup is full again: the count restarts at 1 and
            // the error key is gone.
            Backup("vm1", backups);
            Assert.Contains("Backupcount=1\n", File.ReadAllText(set + "backup.ini"));
            Assert.DoesNotContain("Querydisk_Error", File.ReadAllText(set + "backup.ini"));
        }

        [Fact]
        public void Vm_backup_without_change_tracking_is_always_full_and_copies_the_base_disk()
        {
            String backups = Temp("backups"), set = backups + "esxi1 vm2/";
            Backup("vm2", backups);
            // Two runs still leave Backupcount=1, so each backup of vm2 is full.
            Backup("vm2", backups);

            Assert.Contains("Backupcount=1\n", File.ReadAllText(set + "backup.ini"));
            Assert.Equal(File.ReadAllBytes(Path.Combine(Folder, "esxi1/datastore1/vm2/vm2.vmdk")), File.ReadAllBytes(set + "vm2.vmdk"));
        }

        [Fact]
        public void Vm_backup_through_a_65_vcenter_runs_vmdisk65_and_records_the_new_change_id()
        {
            String backups = Temp("backups"), set = backups + "DC1/esx-a web1/";
            String disk = Path.Combine(Folder, "vcenter1/ds-a/web1/web1.vmdk");
            for (int i = 0; i < 2; i++)
            {
                // The two trailing arguments, datacenter and host, give the set folder "DC1/esx-a
                // web1/" and the "DC1--esx-a" section of viminfo.ini.
                vmware.Vm_backup("vcenter1", "administrator@vsphere.local", "vc-pass", "443", "web1", "[ds-a] web1/web1.vmx", null, backups, "", ref error, "DC1", "esx-a");
                GuestWrites(disk, 100);
            }

            // The vmdisk program writes Inc_stat.txt beside its own assembly after an incremental
            // copy, so this file shows the incremental ran from the "bin 6.5" copy.
            Assert.True(File.Exists(Path.Combine(Library, "bin 6.5", "Inc_stat.txt")));
            String ini = File.ReadAllText(set + "backup.ini");
            Assert.Contains("Backupcount=2\n", ini);
            Assert.Contains("#ds-a# web1/web1.vmdk=" + ChangeId("vcenter1", "web1") + "#2000\n", ini);
            Assert.Equal("[vmbackup]\nipaddr=#DC1--esx-a\n[DC1--esx-a]\nbackupvm=web1\n[DC1--esx-a#web1]\nvmdk=#[ds-a] web1/web1.vmdk\n", File.ReadAllText(backups + "viminfo.ini"));
        }

        [Fact]
        public void Vm_backup_through_a_60_vcenter_names_the_vm_by_its_datacenter_and_datastore()
        {
            String backups = Temp("backups"), set = backups + "DC1/esx-a web1/";
            String disk = Path.Combine(Folder, "vcenter1/ds-a/web1/web1.vmdk");
            XDocument inventory = Inventory("vcenter1");
            // VimClient.Connect reports this attribute as AboutInfo.Version, so the backup sees a
            // 6.0 server.
            inventory.Root.SetAttributeValue("version", "6.0.0");
            inventory.Save(Path.Combine(Folder, "vcenter1/inventory.xml"));

            vmware.Vm_backup("vcenter1", "administrator@vsphere.local", "vc-pass", "443", "web1", "[ds-a] web1/web1.vmx", null, backups, "", ref error, "DC1", "esx-a");
            Assert.Equal(File.ReadAllBytes(disk), File.ReadAllBytes(set + "web1.vmdk"));

            GuestWrites(disk, 100);
            vmware.Vm_backup("vcenter1", "administrator@vsphere.local", "vc-pass", "443", "web1", "[ds-a] web1/web1.vmx", null, backups, "", ref error, "DC1", "esx-a");
            Assert.Equal(File.ReadAllBytes(disk), File.ReadAllBytes(set + "web1.vmdk"));
            Assert.Contains("Backupcount=2\n", File.ReadAllText(set + "backup.ini"));
        }

        [Fact]
        public void Restorevm_brings_the_backed_up_disk_back()
        {
            String backups = Temp("backups");
            String disk = Path.Combine(Folder, "esxi1/datastore1/vm1/vm1.vmdk");
            Backup("vm1", backups);
            // Read after the backup and before the write at offset 10, so it holds the bytes that
            // Restorevm must bring back.
            byte[] backedUp = File.ReadAllBytes(disk);
            GuestWrites(disk, 10);

            vmware.Restorevm("esxi1", "root", "esxi-pass", "443", "[datastore1] vm1/vm1.vmdk", backups + "esxi1 vm1/vm1.vmdk", "[datastore1] vm1/vm1.vmx");
            Assert.Equal(backedUp, File.ReadAllBytes(disk));
        }

        String ChangeId(String server, String vm)
        {
            // Takes the first disk element directly under the VM, whose changeid CreateSnapshot
            // replaces at each snapshot of a change-tracked VM.
            return (String)Inventory(server).Descendants("vm").First(e => (String)e.Attribute("name") == vm).Element("disk").Attribute("changeid");
        }
    }
}
