/*
 * Tests one Vmware object against the ESXi host and vCenter that the Servers base class stands up,
 * reading results from the ref parameters the methods fill. Inventory, Temp and Library also come
 * from Servers. The connection and listing tests check that each method accepts only its own kind
 * of server and rejects the other with a fixed message. The later tests work through files,
 * because backup status, cancel flags and the thumbprint script are exchanged as ini and text
 * files.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace VmwareBackup.Tests
{
    public class VmwareTests : Servers
    {
        /// <summary>
        /// Credentials the fake servers accept. Esxi names a standalone host and Vcenter a vCenter,
        /// and the methods tell the two apart.
        /// </summary>
        const String Esxi = "esxi1", EsxiUser = "root", EsxiPassword = "esxi-pass";
        const String Vcenter = "vcenter1", VcenterUser = "administrator@vsphere.local", VcenterPassword = "vc-pass";

        /// <summary>
        /// xUnit builds a new test class instance for each test, so only static fields such as
        /// Vmware.sTraceinfo and files on disk carry over between tests.
        /// </summary>
        readonly Vmware vmware = new Vmware();

        [Fact]
        public void Connect_logs_in_to_an_esxi_host()
        {
            String success = "", error = "", version = "";
            vmware.connect(Esxi, EsxiUser, EsxiPassword, "443", ref success, ref error, ref version);

            Assert.Equal("Success", success);
            Assert.Equal("6.0.0", version);
            Assert.Equal("", error);
        }

        [Fact]
        public void Connect_refuses_a_wrong_password_a_vcenter_and_an_unknown_server()
        {
            String success = "", error = "", version = "";
            vmware.connect(Esxi, EsxiUser, "wrong", "443", ref success, ref error, ref version);
            Assert.Equal("Failure", success);
            Assert.Contains("incorrect user name or password", error);

            // Only success and error are reset. Refusing a vCenter leaves success empty, unlike
            // the "Failure" returned for a bad password.
            success = error = "";
            vmware.connect(Vcenter, VcenterUser, VcenterPassword, "443", ref success, ref error, ref version);
            Assert.Equal("", success);
            Assert.Equal("Please enter ESXi Username/Password", error);

            // For an unknown host only the status is checked, not the error text.
            vmware.connect("nowhere", EsxiUser, EsxiPassword, "443", ref success, ref error, ref version);
            Assert.Equal("Failure", success);
        }

        [Fact]
        public void GetVMwaremachines_lists_the_vms_of_an_esxi_host_with_their_disks()
        {
            List<String> vms = new List<String>();
            String error = "", version = "";
            vmware.GetVMwaremachines(Esxi, EsxiUser, EsxiPassword, "443", ref vms, ref error, ref version);

            Assert.Equal("", error);
            // Each entry joins fields with '#': VM name, vmx path, the disk paths, then a size
            // field. For vm2 the vm2-000001.vmdk path comes before vm2.vmdk.
            Assert.Equal(new[] {
                "vm1#[datastore1] vm1/vm1.vmx#[datastore1] vm1/vm1.vmdk\x08#16 KB",
                "vm2#[datastore1] vm2/vm2.vmx#[datastore1] vm2/vm2-000001.vmdk#[datastore1] vm2/vm2.vmdk\x08#16 KB" }, vms);

            // The list is cleared so that Assert.Empty proves the refused vCenter call added
            // nothing.
            vms.Clear();
            vmware.GetVMwaremachines(Vcenter, VcenterUser, VcenterPassword, "443", ref vms, ref error, ref version);
            Assert.Equal("Please enter ESXi Username/Password", error);
            Assert.Empty(vms);
        }

        [Fact]
        public void GetVMdatastore_lists_every_vm_of_every_datacenter_of_a_vcenter()
        {
            List<String> vms = new List<String>();
            String error = "", version = "";
            vmware.GetVMdatastore(Vcenter, VcenterUser, VcenterPassword, "443", ref vms, ref error, ref version);

            Assert.Equal("6.5.0", version);
            // Here the fields are datacenter, host, VM name and vmx path, then the size field.
            // Entries are grouped by datacenter, so both DC1 VMs come before DC2's.
            Assert.Equal(new[] {
                "DC1#esx-a#web1#[ds-a] web1/web1.vmx#\x08#16 KB",
                "DC1#esx-a#db1#[ds-a] db1/db1.vmx#\x08#16 KB",
                "DC2#esx-b#app1#[ds-b] app1/app1.vmx#\x08#16 KB" }, vms);

            vms.Clear();
            // This is the mirror of the ESXi-only check: an ESXi host given to the vCenter method
            // is refused.
            vmware.GetVMdatastore(Esxi, EsxiUser, EsxiPassword, "443", ref vms, ref error, ref version);
            Assert.Equal("Please enter vCenter Username/Password", error);
            Assert.Empty(vms);
        }

        [Fact]
        public void Delete_snapshot_removes_a_snapshot_deep_in_the_tree()
        {
            String error = "";
            vmware.delete_snapshot(Esxi, EsxiUser, EsxiPassword, "443", "vm2", "[datastore1] vm2/vm2.vmx", "after-update", ref error);

            // Descendants searches nested snapshot elements at every depth, so this shows
            // "after-update" is gone from the whole tree and "before-update" survives.
            Assert.Equal(new[] { "before-update" }, Inventory(Esxi).Descendants("snapshot").Select(s => (String)s.Attribute("name")));
        }

        [Fact]
        public void Clone_moref_gives_the_id_that_clone_moref_all_lists()
        {
            // The table maps VM name to moref id. Count 2 matches the two VMs that
            // GetVMwaremachines lists for esxi1.
            Hashtable all = vmware.CLONE_MOREF_all(Esxi, EsxiUser, EsxiPassword, "443", null, null);

            Assert.Equal(2, all.Count);
            Assert.Equal("vm-12", all["vm2"]);
            // The single-VM lookup by name and vmx path must agree with the bulk table.
            Assert.Equal("vm-12", vmware.CLONE_MOREF(Esxi, EsxiUser, EsxiPassword, "443", "vm2", "[datastore1] vm2/vm2.vmx"));
        }

        [Fact]
        public void GetThumbprint_writes_its_script_beside_the_program_and_traces_that_powershell_is_missing()
        {
            // sTraceinfo is static, so it is cleared in case another test has already left trace
            // text in it.
            Vmware.sTraceinfo = "";
            Assert.Equal("", vmware.getThumbprint(Esxi));

            String script = File.ReadAllText(Path.Combine(Library, "Thumbprint.ps1"));
            Assert.Contains("$vcurl ='https://esxi1'\nGet-SSLThumbprint $vcurl", script);
            Assert.Contains("errorline1 in get_thumbprint ::System.PlatformNotSupportedException", File.ReadAllText(Path.Combine(Library, "bin", "vmwarebkptrace.txt")));
        }

        [Fact]
        public void GetFull_IncStatus_chooses_incremental_only_with_a_complete_earlier_backup()
        {
            Assert.Equal("INCBACKUP", Status("Backupcount=3\n#datastore1# vm1/vm1.vmdk=52ab#2000\n", true));
            Assert.Equal("FULLBACKUP", Status("Backupcount=15\n#datastore1# vm1/vm1.vmdk=52ab#2000\n", true));
            Assert.Equal("FULLBACKUP", Status("Backupcount=3\n#datastore1# vm1/vm1.vmdk=52ab#2000\n", false));
            Assert.Equal("FULLBACKUP", Status("Backupcount=3\n", true));
            Assert.Equal("FULLBACKUP", Status("Backupcount=3\n#datastore1# vm1/vm1.vmdk=52ab#2000\nQuerydisk_Error=1\n", true));
            Assert.Equal("FULLBACKUP", Status(null, true));
        }

        /// <summary>
        /// Builds a fresh folder for each call and writes a [vm1] section into backup.ini, plus
        /// vm1.vmdk when asked. Its disks table holds change id 52cd, which differs from the stored
        /// 52ab. It also checks count: "1" after a full backup, and the stored "3" for an
        /// incremental one.
        /// </summary>
        String Status(String backupIni, bool backupFileExists)
        {
            // Temp's path is concatenated directly with file names, so it must end with a
            // separator.
            String folder = Temp(Guid.NewGuid().ToString("N"));
            if (backupIni != null)
                File.WriteAllText(folder + "backup.ini", "[vm1]\n" + backupIni);
            if (backupFileExists)
                File.WriteAllText(folder + "vm1.vmdk", "disk");

            Hashtable disks = new Hashtable { { "[datastore1] vm1/vm1.vmdk", "52cd#2000" } };
            String full_inc = "", count = "", changeid = "";
            Vmware.getFull_IncStatus("vm1", folder + "backup.ini", "vm1", ref full_inc, ref count, disks, folder, ref changeid);
            // Example: Backupcount=3 with a disk entry and the file present gives INCBACKUP and
            // count "3". Count 15, a missing file, no disk entry, a Querydisk_Error line or no ini
            // at all each give FULLBACKUP and count "1".
            Assert.Equal(full_inc == "FULLBACKUP" ? "1" : "3", count);
            return full_inc;
        }

        [Fact]
        public void Get_cancelstatus_reads_the_flag_that_the_backup_writes_for_that_vm()
        {
            String ini = Temp("backup") + "backup.ini";
            // The flag key is "cancel_bkp" followed by the VM name, under [VMBackup].
            File.WriteAllText(ini, "[VMBackup]\ncancel_bkpvm1 = true\n");
            bool cancelled = false;

            Vmware.get_cancelstatus("vm1", ini, ref cancelled);
            Assert.True(cancelled);
            // vm2 has no key. The same variable, true from the call before, becomes false, so the
            // method overwrites it rather than leaving it alone.
            Vmware.get_cancelstatus("vm2", ini, ref cancelled);
            Assert.False(cancelled);
        }

        [Fact]
        public void Checkforcancel_reads_the_stop_flag_and_writes_the_completion_flag_in_the_service_folder()
        {
            String service = Temp("service");
            // IBLocalService.txt in Library names the service folder. It is deleted in finally so
            // that later tests do not find it.
            String pointer = Path.Combine(Library, "IBLocalService.txt");
            File.WriteAllText(pointer, service + "\n");
            try
            {
                Assert.False(vmware.checkforcancel("", false));
                // A stop value in sch_term_vmware.txt makes the check return true. Passing true
                // then copies that value into sch_term_vmware_cmp.txt.
                File.WriteAllText(service + "sch_term_vmware.txt", "3\n");
                Assert.True(vmware.checkforcancel("", false));

                vmware.checkforcancel("", true);
                Assert.Equal("3", File.ReadAllText(service + "sch_term_vmware_cmp.txt").Trim());
            }
            finally
            {
                File.Delete(pointer);
            }
        }

        [Fact]
        public void DeleteBackupsetfolder_removes_read_only_and_hidden_files()
        {
            String set = Temp("set");
            Directory.CreateDirectory(set + "inner");
            File.WriteAllText(set + "inner/vm1.vmdk", "disk");
            // A nested read-only file and a dot-named file show that the deletion does not stop at
            // those attributes.
            File.SetAttributes(set + "inner/vm1.vmdk", FileAttributes.ReadOnly);
            File.WriteAllText(set + ".hidden", "x");

            Vmware.DeleteBackupsetfolder(set);
            Assert.False(Directory.Exists(set));
        }
    }
}
