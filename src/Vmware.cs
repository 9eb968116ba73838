using System;
using System.Text;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using VMware.Vim;
using Microsoft.Win32;
using System.Diagnostics;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Collections.ObjectModel;
using System.Collections;

namespace VmwareBackup
{
    /// <summary>
    /// Groups vSphere queries, backup orchestration and file-based bookkeeping. The public methods
    /// that take host, credentials and port open their own VimClient sessions, the protected
    /// listing helpers work on a session the caller has already logged in, and the helpers that
    /// only touch files, flags or the trace log are static.
    /// </summary>
    public class Vmware
    {     
        /// <summary>
        /// Holds the first three characters of the server's About.Version, assigned by Vm_backup.
        /// The value "6.5" sends writetrace and writeconfig to the "bin 6.5" folder, and any other
        /// value, including the initial empty string, sends them to "bin". Because it is static,
        /// the value persists across instances and calls until the next Vm_backup changes it.
        /// </summary>
        public static string sTraceinfo = "";

        #region vmw_init
        /// <summary>
        /// Win32 INI writer used for backup.ini and viminfo.ini; each call writes one key under one
        /// section and creates the file or section when it is missing. No caller in this class
        /// checks the return value.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern long WritePrivateProfileString(string section, string key,string val, string filePath);
        /// <summary>
        /// Win32 INI reader. Callers pass a 255-character StringBuilder, so longer values come back
        /// cut to that size, and the empty default means a missing key or file reads as an empty
        /// string.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);
        #endregion

        #region Query-VirtualMachines
        /// <summary>
        /// Appends one entry per virtual machine under selectedDC, or the whole inventory when it
        /// is null, optionally limited to machines named vmName. An entry is name#vmx path#disk
        /// chain, then a 0x08 character, then a '#'-prefixed summary for each VMDK. For a machine
        /// "web" with one base disk the entry is "web#[ds1] web/web.vmx#[ds1] web/web.vmdk",
        /// followed by 0x08 and "#" plus that disk's summary text.
        /// </summary>
        protected void GetVirtualMachines(VimClient vimClient, ref List<string> virtualmachine, Datacenter selectedDC = null, string vmName = null)
        {
            // When vmName or selectedDC is not supplied, the filter and the root reference are
            // passed as null below, so the search is not narrowed by them.
            NameValueCollection filter = new NameValueCollection();
            ManagedObjectReference moref = new ManagedObjectReference();

            if (vmName != null)
                filter.Add("name", vmName);
            else
                filter = null;

            if (selectedDC != null)
                moref = selectedDC.MoRef;
            else
                moref = null;

            // Fetches full VirtualMachine views; a null result is treated as no machines and
            // leaves the list unchanged.
            List<EntityViewBase> allVms = vimClient.FindEntityViews(typeof(VirtualMachine), moref, filter, null);

            if (allVms != null)
            {
                foreach (EntityViewBase baseEntity in allVms)
                {
                    VirtualMachine virtualMachine = (VirtualMachine)baseEntity;

                    String vmName1 = virtualMachine.Name;

                    VirtualMachineConfigInfo vmConfig = virtualMachine.Config;

                    // Everything from here on reads Config; any failure, such as a machine whose
                    // Config is unavailable, jumps to the catch below and that machine is left out
                    // of the list.
                    String path = "";
                    try
                    {
                         VirtualMachineFileInfo vmPath = vmConfig.Files;
                         path = vmPath.VmPathName;

                         VirtualHardware hardware = vmConfig.Hardware;
                         VirtualDevice[] devices = hardware.Device;

                         // Ends up holding only the chain of the last VMDK device in device order,
                         // because each disk overwrites it, while vmdkdevicesize accumulates a
                         // summary for every disk.
                         String deviceinfo = "";

                         String vmdkdevicesize = "";


                         if (devices != null)
                         {

                             for (int i = 0; i < devices.Length; i++)
                             {
                                 // a single device
                                 try
                                 {
                                     // Devices whose backing is not file-based make this cast
                                     // throw, and the empty catch below skips them; this is how
                                     // controllers, network cards and similar devices drop out of
                                     // the disk scan.
                                     VirtualDeviceBackingInfo backing1 = devices[i].Backing;
                                     String filename = ((VirtualDeviceFileBackingInfo)backing1).FileName;
                                     // Only backings whose file name ends in .vmdk, compared
                                     // case-insensitively, count as disks, so other file-backed
                                     // devices such as ISO images are ignored.
                                     if (filename.ToLower().EndsWith(".vmdk"))
                                     {
                                         String summary = devices[i].DeviceInfo.Summary;

                                         vmdkdevicesize = vmdkdevicesize + "#" + summary;

                                         // A .vmdk backing of another backing type fails this
                                         // cast, and the device is skipped after its summary has
                                         // already been added to vmdkdevicesize.
                                         VirtualDiskFlatVer2BackingInfo disk = (VirtualDiskFlatVer2BackingInfo)backing1;
                                         
                                         if (disk != null)
                                         {
                                         // Walks the Parent chain of a snapshot delta disk and
                                         // appends each ancestor's file name; a top disk
                                         // web-000002.vmdk with parents web-000001.vmdk and
                                         // web.vmdk yields
                                         // "web-000002.vmdk#web-000001.vmdk#web.vmdk".
                                         while (disk != null)
                                         {
                                             disk = disk.Parent;

                                             if (disk != null)
                                             {
                                                 filename = filename + "#" + disk.FileName;
                                             }
                                         }

                                         }

                                         deviceinfo = filename;
                                     }

                                 }
                                 catch
                                 {
                                 }
                             }
                         }
                         // '#' separates the fields and the members of a chain, and 0x08 marks
                         // where the disk chain ends and the summaries begin, a boundary a plain
                         // '#' split could not find because each summary also starts with '#'.
                         virtualmachine.Add(vmName1+"#"+path+"#"+deviceinfo+'\x08'+vmdkdevicesize);
                    }
                    catch (Exception e)
                    {
                        // A failure for one machine is written to the trace log and the loop moves
                        // on to the next machine.
                        writetrace("Error  in get virtual machines ::"+e.Message);
                        continue;
                    }
                    }
            }
        }
        #endregion

        #region get_iblocalpath
        /// <summary>
        /// Returns the first line of IBLocalService.txt in the executing assembly's folder. A
        /// missing or unreadable file gives an empty string, while an existing empty file gives
        /// null, since ReadLine returns null at end of stream. checkforcancel uses the result as
        /// the folder that holds the cancel flag files.
        /// </summary>
        public static string get_iblocalpath()
        {
            String path = "";
            try
            {
                string codeBase = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                // The existence check avoids the exception in the common case of no file; errors
                // that still occur are swallowed and leave path as it was.
                if (File.Exists( codeBase+ "\\IBLocalService.txt"))
                {
                    StreamReader objSSR = new StreamReader(codeBase+ "\\IBLocalService.txt", Encoding.ASCII);
                    if (objSSR != null)
                    {
                        // Only the first line is used; anything after it in the file is ignored.
                        path = objSSR.ReadLine();
                        objSSR.Close();
                    }
                }
            }
            catch
            {
            }
            return path;
        }

        #endregion

        #region Query-VirtualMachines
        /// <summary>
        /// Vcenter variant of GetVirtualMachines: each entry is prefixed with the datacenter name
        /// passed in dcname and the name of the host running the machine, giving
        /// dcname#host#name#vmx path#, then 0x08 and the '#'-prefixed disk summaries. The try wraps
        /// the whole loop, so any exception, including one raised for a single machine, is traced
        /// and ends the listing, keeping the entries already added.
        /// </summary>
        protected void GetVirtualMachines_fromdatacenter(VimClient vimClient, ref List<string> virtualmachine,string dcname, Datacenter selectedDC = null, string vmName = null)
        {
            writetrace("Entered the Get virtuamachines from datacenter");
           
            try
            {
                NameValueCollection filter = new NameValueCollection();
                ManagedObjectReference moref = new ManagedObjectReference();

                if (vmName != null)
                    filter.Add("name", vmName);
                else
                    filter = null;

                if (selectedDC != null)
                    moref = selectedDC.MoRef;
                else
                    moref = null;

                List<EntityViewBase> allVms = vimClient.FindEntityViews(typeof(VirtualMachine), moref, filter, null);

                    foreach (EntityViewBase baseEntity in allVms)
                    {
                        VirtualMachine virtualMachine = (VirtualMachine)baseEntity;
                        // Loads the host view so its name can go into the entry; this costs one
                        // extra server round trip per machine.
                        HostSystem hostSystem = (HostSystem)vimClient.GetView(virtualMachine.Runtime.Host, null);

                        String vmName1 = virtualMachine.Name;

                        VirtualMachineConfigInfo vmConfig = virtualMachine.Config;

                        VirtualMachineFileInfo vmPath = vmConfig.Files;
                        String path = vmPath.VmPathName;

                        String hostname = hostSystem.Name;

                        VirtualHardware hardware = vmConfig.Hardware;
                        VirtualDevice[] devices = hardware.Device;

                        // Accumulates "#" plus the summary of each VMDK device in device order.
                        String deviceinfo = "";

                        if (devices != null)
                        {

                            for (int i = 0; i < devices.Length; i++)
                            {
                                // a single device
                                try
                                {
                                    VirtualDeviceBackingInfo backing1 = devices[i].Backing;
                                    String filename = ((VirtualDeviceFileBackingInfo)backing1).FileName;
                                    if (filename.ToLower().EndsWith(".vmdk"))
                                    {
                                        String summary = devices[i].DeviceInfo.Summary;

                                        deviceinfo = deviceinfo + "#" + summary;

                                        VirtualDiskFlatVer2BackingInfo disk = (VirtualDiskFlatVer2BackingInfo)backing1;

                                        if (disk != null)
                                        {

                                        while (disk != null)
                                        {
                                            disk = disk.Parent;

                                            if (disk != null)
                                            {
                                                filename = filename + "#" + disk.FileName;
                                            }
                                        }


                                    }
                                    }
                                }
                                catch(Exception)
                                {
                                }
                            }
                        }
                        // For datacenter DC1, host esx01 and machine web this gives
                        // "DC1#esx01#web#[ds1] web/web.vmx#", then 0x08 and "#<summary>" for each
                        // disk; the entry carries summaries but no disk file names.
                        virtualmachine.Add(dcname + "#"+hostname + "#" + vmName1 + "#" + path + "#" + '\x08' + deviceinfo);

                        // Logs the same entry without the datacenter prefix.
                        writetrace("List of vms in Datastore :: " + hostname + "#" + vmName1 + "#" + path + "#"  + '\x08' + deviceinfo);
                }
            }
            catch (Exception e)
            {
                writetrace("Unable to get the virtual machine  ::" + e.Message);
            }
        }
        #endregion

        #region get_datastores
        /// <summary>
        /// Enumerates Datacenter objects, limited to the one named by vmName when it is given or to
        /// the subtree of selectedDC, and calls GetVirtualMachines_fromdatacenter for each, so
        /// entries from every datacenter accumulate in the same list in enumeration order. Failures
        /// reach only the trace log; error is passed in by reference but not assigned here.
        /// </summary>
        protected void GetDatastores(VimClient vimClient, ref List<string> virtualmachine,ref string error ,Datacenter selectedDC = null, string vmName = null)
        {
            try
            {
                writetrace("Entered the GetDatastores");

                NameValueCollection filter = new NameValueCollection();
                ManagedObjectReference moref = new ManagedObjectReference();

                if (vmName != null)
                    filter.Add("name", vmName);
                else
                    filter = null;

                if (selectedDC != null)
                    moref = selectedDC.MoRef;
                else
                    moref = null;

                // The name filter applies to Datacenter names here, and the per-datacenter call
                // below passes no vmName, so every machine in each datacenter is listed.
                List<EntityViewBase> allVms = vimClient.FindEntityViews(typeof(Datacenter), moref, filter, null);

                foreach (EntityViewBase baseEntity in allVms)
                {

                    Datacenter datacenter = (Datacenter)baseEntity;

                    // Passing the datacenter as the root reference limits the machine search to
                    // that datacenter, and its name becomes the first field of each entry.
                    this.GetVirtualMachines_fromdatacenter(vimClient, ref virtualmachine, datacenter.Name, datacenter);

                }
            }
            catch (Exception e)
            {
                writetrace("Unable to get the virtual machine  ::" + e.Message);
            }


        }
        #endregion

        #region get_cancelstatus
        /// <summary>
        /// Sets chk_cancel to true only when key "cancel_bkp"+vmname in section vmbackup of the
        /// given INI reads exactly "true", compared case-sensitively; a missing key or file gives
        /// false. Vm_backup writes that key into the machine's backup.ini when a user cancels a
        /// running disk copy.
        /// </summary>
        public static void get_cancelstatus(string vmname, string inipath, ref bool chk_cancel)
        {
            try
            {
                StringBuilder sb1 = new StringBuilder(255);
                // The key name embeds the machine name, so one INI can hold separate cancel flags
                // for several machines.
                GetPrivateProfileString("vmbackup", "cancel_bkp" + vmname, "", sb1, 255, inipath);
                string cancelflag = sb1.ToString();
                if (cancelflag == "true")
                {
                    chk_cancel = true;
                }
                else
                {
                    chk_cancel = false;
                }
            }
            catch (Exception)
            {

                
            }
               
            
        }
        #endregion

        #region getstatus
        /// <summary>
        /// Decides FULLBACKUP or INCBACKUP for vmname from the INI at inipath (section key) and the
        /// disks in diskcollection, returning the choice in full_inc, the stored backup count in
        /// m_inc and the stored changeid. Full is chosen when the INI is missing, Backupcount is
        /// empty, 0 or at least 15, any disk's backup file is absent from backuppath, any disk
        /// lacks a change ID from the snapshot, any disk has no stored entry in backuppath's
        /// backup.ini, Querydisk_Error is "1", or anything throws; each full case sets m_inc to
        /// "1". The checks run in sequence and can only force full, never switch back to
        /// incremental.
        /// </summary>
        public static void getFull_IncStatus(string vmname, string inipath, string key, ref string full_inc, ref string m_inc,Hashtable diskcollection,string backuppath,ref string changeid,string vcenterip=null)
        {

            m_inc = "";
            try
            {

                if (File.Exists(inipath))
                {
                    StringBuilder sb = new StringBuilder(255);
                    GetPrivateProfileString(key, "Date", "", sb, 255, inipath);
                    String date = sb.ToString();
                    StringBuilder sb1 = new StringBuilder(255);
                    GetPrivateProfileString(key, "Backupcount", "", sb1, 255, inipath);

                    // Backupcount 4 keeps the run incremental with m_inc "4"; an empty value or 15
                    // forces full with m_inc "1"; a non-numeric value makes Convert throw and also
                    // ends in full through the catch at the bottom.
                    m_inc = sb1.ToString();
                    int num = 0;
                    if (!string.IsNullOrEmpty(m_inc))
                        num = Convert.ToInt32(m_inc);

                    StringBuilder sb4 = new StringBuilder(255);
                    GetPrivateProfileString(key, "changeid", "", sb4, 255, inipath);

                    changeid = sb4.ToString();

                    // Vm_backup writes Backupcount 1 after a full run and adds one after each
                    // incremental, so runs read counts 1 through 14 as incremental and the run
                    // that reads 15 starts a fresh full chain: one full followed by fourteen
                    // incrementals.
                    if ((num >= 15)||(num == 0))
                    {
                        writetrace("Full Backup option selected");
                        full_inc = "FULLBACKUP";
                        m_inc = "1";

                    }
                    else
                    {
                        writetrace("Incremental Backup option selected");
                        full_inc = "INCBACKUP";

                    }

                    // Keys are base disk paths such as "[ds1] web/web.vmdk", and values are
                    // "changeid#deviceKey" or an empty string, as built by Vm_backup from the
                    // snapshot's disks.
                    foreach (DictionaryEntry de in diskcollection)
                    {

                        string key1 = de.Key.ToString();

                        string value = "";

                        try
                        {
                            // A null value makes ToString throw; value then stays empty and the
                            // length test below forces full.
                            value = de.Value.ToString();
                        }
                        catch (Exception)
                        {
                        }

                        // Keeps only the text after the last '/', so "[ds1] web/web.vmdk" becomes
                        // "web.vmdk" and the expected backup file is backuppath plus "web.vmdk";
                        // without a '/', LastIndexOf returns -1 and the whole key is used.
                        // backuppath therefore has to end with a path separator, as the folder
                        // from Vm_backup does.
                        string fname = key1;
                        int lst = fname.LastIndexOf('/');
                        fname = fname.Substring(lst + 1);

                        string file_name = backuppath + fname;
                        //Full-Backup
                        if (!File.Exists(file_name))
                        {
                          writetrace("Full Backup option selected File doestnot exists"+ file_name);
                          full_inc = "FULLBACKUP";
                          m_inc = "1";
                        }
                        
                        // Fewer than three characters means the snapshot gave no usable change ID,
                        // which is the empty value Vm_backup stores when ChangeId is null.
                        if (value.Length < 3)
                        {

                           writetrace("Full Backup option selected changedid doestnot exists");
                            full_inc = "FULLBACKUP";
                            m_inc = "1";
                        
                        }

                        // INI keys for disks replace both brackets with '#', so "[ds1]
                        // web/web.vmdk" becomes "#ds1# web/web.vmdk"; Vm_backup applies the same
                        // transform when it stores a disk's change ID, and the two must stay in
                        // step for the lookup to find anything.
                        string disk_file1 = key1;
                        disk_file1 = disk_file1.Replace('[', '#');
                        disk_file1 = disk_file1.Replace(']', '#');

                        // Looks up the change ID stored by the last run for this disk under
                        // section vmname; fewer than three characters means no earlier run
                        // recorded this disk, so a full backup is needed. The sb buffer from the
                        // Date read is reused here.
                        if (File.Exists(backuppath + "\\backup.ini"))
                        {
                            GetPrivateProfileString(vmname, disk_file1, "", sb, 255, backuppath + "\\backup.ini");
                            String sb_json = sb.ToString();

                            if (sb_json.Length < 3)
                            {
                                full_inc = "FULLBACKUP";
                                m_inc = "1";
                            }

                        }


                    }

                    // Vm_backup sets Querydisk_Error to "1" when querying changed areas fails; it
                    // forces full here. A full run deletes and recreates the backup folder, which
                    // removes the flag together with the old backup.ini.
                    StringBuilder sb2 = new StringBuilder(255);
                    GetPrivateProfileString(key, "Querydisk_Error", "", sb2, 255, inipath);

                    String sbstat = sb2.ToString();
                    if (sbstat == "1")
                    {
                        full_inc = "FULLBACKUP";
                        m_inc = "1";
                        writetrace("Full Backup option selected Querydisk_Error");
                    }

                }
                else
                {
                    // No backup.ini means the machine has never been backed up into this folder.
                    full_inc = "FULLBACKUP";
                    m_inc = "1";
                     writetrace("Full Backup option selected");
 
                }

            }
            catch (Exception e)
            {
                // Any unexpected error falls back to a full backup, the choice that does not
                // depend on earlier state.
                writetrace("error in getFull_IncStatus +::" + e.ToString());
                full_inc = "FULLBACKUP";
                m_inc = "1";
            }
        }

        #endregion

        /// <summary>
        /// Sets the VDDK registry value VerifySSLCertificates to 0, then runs vmdisk.exe from the
        /// assembly folder itself (not the bin subfolder) with -clone, the backup file, host and
        /// credentials, and the disk path, and blocks until the process exits. Every exception is
        /// swallowed and the exit code is not read, so the caller gets no result.
        /// </summary>
        public void Restorevm(string ipaddress, string username, string password, string port, string vmdkpath, string Backuppath, string vmxpath)
        {
            try
            {

                // CreateSubKey opens the key or creates it. Writing under HKEY_LOCAL_MACHINE needs
                // administrative rights; without them this throws and the catch below skips the
                // whole restore.
                RegistryKey vmwareKey = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Wow6432Node\\VMware, Inc.\\VMware Virtual Disk Development Kit");
                vmwareKey.SetValue("VerifySSLCertificates", 0);
                vmwareKey.Close();

                string codeBase = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

               
                // Each value is wrapped in double quotes so paths and names with spaces survive as
                // single arguments.
                string rargs = "-clone \"" + Backuppath + "\" -host \"" + ipaddress + "\" -user \"" + username + "\" -password \"" + password + "\" \"" + vmdkpath + "\"";

                ProcessStartInfo startInfo = new ProcessStartInfo(codeBase + "\\vmdisk.exe", rargs);

                startInfo.UseShellExecute = false;
                startInfo.ErrorDialog = false;
                startInfo.CreateNoWindow = true;
                // Verb is only honoured when UseShellExecute is true, so here the child simply
                // runs with this process's rights.
                startInfo.Verb = "runas";
                startInfo.RedirectStandardOutput = false;

                Process process = Process.Start(startInfo);

                // Polls every 100 ms instead of waiting on the process, so the calling thread is
                // blocked for the whole restore.
                do
                {
                    System.Threading.Thread.Sleep(100);

                } while (!process.HasExited);
            }
            catch
            {
            }
        }

        #region backup_existingfolder
        /// <summary>
        /// Tries up to seven times, one second apart, to remove Folderpath with
        /// ForceDeleteDirectory, stopping as soon as the folder no longer exists. Each attempt
        /// sleeps first, so even a successful delete or an absent folder costs at least one second;
        /// a folder that survives all seven attempts stays in place and no error is reported.
        /// </summary>
        public static void DeleteBackupsetfolder(string Folderpath)
        {
            try
            {

                int k = 0;
                while (true)
                {
                    try
                    {
                        // k counts attempts that left the folder in place or threw; the seventh
                        // such attempt ends the loop.
                        if (k >= 7)
                            break;

                        System.Threading.Thread.Sleep(1000);
                        ForceDeleteDirectory(Folderpath);

                        if (Directory.Exists(Folderpath))
                            k++;
                        else
                            break;
                    }
                    catch
                    {
                        k++;
                    }
                }
            }
            catch
            {
            }
        }
        #endregion

        #region forceDelete
        /// <summary>
        /// Clears ReadOnly, Hidden and Archive on every directory and file in the tree and deletes
        /// the files as it goes, using an explicit stack instead of recursion, then removes what is
        /// left with Delete(true). Clearing ReadOnly matters because deleting a read-only entry
        /// fails. All failures are swallowed, so callers such as DeleteBackupsetfolder check
        /// Directory.Exists afterwards.
        /// </summary>
        public static void ForceDeleteDirectory(string path)
        {
            try
            {
                var directory = new DirectoryInfo(path);
                var stack = new Stack<DirectoryInfo>();
                stack.Push(directory);
                while (stack.Count > 0)
                {
                    var dir = stack.Pop();
                    // A missing path throws here on the first pop, and the outer catch then turns
                    // the call into a no-op.
                    dir.Attributes = dir.Attributes & ~(FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.Archive);

                    foreach (var d in dir.GetDirectories())
                    {
                        stack.Push(d);
                    }
                    foreach (var f in dir.GetFiles())
                    {
                        f.Attributes = f.Attributes & ~(FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.Archive);
                        try
                        {
                            f.Delete();
                        }
                        catch
                        {
                        }

                    }
                }
                try
                {
                    // By now the files are gone and the attributes are cleared, so this recursive
                    // delete only has to remove the emptied directory tree.
                    directory.Delete(true);
                }
                catch
                {
                }
            }
            catch
            {
            }
        }
        #endregion

        #region traverse_snapshot
        /// <summary>
        /// Depth-first search of the snapshot tree for the first node whose Name equals
        /// snapshotName exactly; returns that node's snapshot reference, or null when nothing
        /// matches or either argument is null. Each non-matching node's children are searched
        /// before its next sibling, and the loop condition stops as soon as a child search has
        /// returned a match.
        /// </summary>
        private ManagedObjectReference traverseSnapshotInTree(VirtualMachineSnapshotTree[] snapTree, string snapshotName)
        {
            ManagedObjectReference snapshotMor = null;
            if (snapTree != null && snapshotName != null)
            {
                // The snapshotMor == null test is what ends the loop after a match found in a
                // child subtree, since the break only covers a match at this level.
                for (int i = 0; i < snapTree.Length && snapshotMor == null; i++)
                {
                    VirtualMachineSnapshotTree node = snapTree[i];
                   
                    if (node.Name.Equals(snapshotName))
                    {
                        snapshotMor = node.Snapshot;
                        break;
                    }
                    else
                    {
                        VirtualMachineSnapshotTree[] childTree = snapTree[i].ChildSnapshotList;
                        snapshotMor = traverseSnapshotInTree(childTree, snapshotName);
                    }
                }
            }

            return snapshotMor;
        }

        #endregion

        #region delete_snapshot
        /// <summary>
        /// Opens its own session, finds the first machine whose vmx path equals vmxpath (and, when
        /// vcenterip is given, whose host name equals it), finds the snapshot named snapshotname in
        /// its tree and removes it. Only the first matching machine is handled. Failures are
        /// written to the trace log; error is not assigned.
        /// </summary>
        public void delete_snapshot(string ipaddress, string username, string password, string port, string vmname, string vmxpath,string snapshotname,ref string error,string vcenterip=null)
        {
            try
            {
                string filtervmname = null;
                VimClient vimClient1 = new VimClient();
                Datacenter selectedDC = null;
                // A very large service timeout so that long snapshot operations are not cut off by
                // the client.
                vimClient1.ServiceTimeout = 10000000;
                vimClient1.Connect("https://" + ipaddress.Trim() + ":" + port.Trim() + "/sdk");
                try
                {
                    vimClient1.Login(username, password);

                    NameValueCollection filter = new NameValueCollection();
                    ManagedObjectReference moref = new ManagedObjectReference();

                    if (filtervmname != null)
                        filter.Add("name", filtervmname);
                    else
                        filter = null;

                    if (selectedDC != null)
                        moref = selectedDC.MoRef;
                    else
                        moref = null;

                    List<EntityViewBase> allVms = vimClient1.FindEntityViews(typeof(VirtualMachine), moref, filter, null);

                    if (allVms != null)
                    {
                        foreach (EntityViewBase baseEntity in allVms)
                        {

                            VirtualMachine virtualMachine = (VirtualMachine)baseEntity;
                            VirtualMachineConfigInfo vmConfig = virtualMachine.Config;
                            VirtualMachineFileInfo vmPath = vmConfig.Files;
                            String path = vmPath.VmPathName;
                            // Matching uses the exact, case-sensitive datastore path of the .vmx
                            // file, such as "[ds1] web/web.vmx".
                            if (path == vmxpath)
                            {
                                if (vcenterip != null)
                                {
                                    
                                    HostSystem hostSystem = (HostSystem)vimClient1.GetView(virtualMachine.Runtime.Host, null);

                                    // With vcenterip set, the running host's name must equal it
                                    // after trimming; this tells apart machines that have the same
                                    // vmx path on different hosts of one vCenter.
                                    if (hostSystem.Name.Trim()!=vcenterip.Trim())
                                        continue;

                                }
                                     // A machine with no snapshots has a null Snapshot here, and
                                     // the resulting exception is logged by the catch below.
                                     VirtualMachineSnapshotTree[] displaytree = virtualMachine.Snapshot.RootSnapshotList;

                                    ManagedObjectReference mr = traverseSnapshotInTree(displaytree, snapshotname);

                                    VirtualMachineSnapshot vms = (VirtualMachineSnapshot)vimClient1.GetView(mr, null);
                                    try 
                                    { 
                                        // removeChildren false keeps snapshots taken after this
                                        // one, and consolidate true merges its delta disks. One
                                        // retry follows a logged failure; if the retry also
                                        // throws, the outer catch logs it.
                                        vms.RemoveSnapshot(false, true);
                                    }
                                    catch(Exception e)  
                                    {
                                        writetrace("error in delete snapshot removal " + e.Message);
                                        vms.RemoveSnapshot(false, true);
                                    
                                    }
                                // Disconnects and stops searching after the first match; the
                                // Disconnect after the try runs as well, so a matched machine
                                // leads to two Disconnect calls.
                                if (vimClient1 != null)
                                    vimClient1.Disconnect();
                                    break;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    writetrace("error in delete snapshot " + e.Message);
                
                }
                if (vimClient1 != null)
                    vimClient1.Disconnect();
            }
            catch (Exception)
            {
                
            }
        }
        #endregion

        #region checkcancel
        /// <summary>
        /// With termcomp false, reports whether the first line of sch_term_vmware.txt in the folder
        /// from get_iblocalpath is exactly "3"; a missing or unreadable file means no cancel. With
        /// termcomp true, writes "3" to sch_term_vmware_cmp.txt in that folder and returns false in
        /// every case. Vm_backup polls the first form while vmdisk runs and calls the second once
        /// it has killed the process after a cancel.
        /// </summary>
        public bool checkforcancel(string filename,bool termcomp)
        {
            bool status = false;
            // With an empty or null folder, the concatenation gives a rooted path such as
            // "\sch_term_vmware.txt", which resolves to the root of the current drive.
            String flagpath = get_iblocalpath();

            if (termcomp == false)
            {
                flagpath = flagpath + "\\sch_term_vmware.txt";

                try
                {
                    StreamReader objSSR = new StreamReader(flagpath, Encoding.ASCII);
                    if (objSSR != null)
                    {
                        String lv_Flag = objSSR.ReadLine();

                        // Only the exact text "3" counts; any other content, including an empty
                        // first line, is read as no cancel.
                        if (lv_Flag == "3")
                        {

                            status = true;


                        }
                        else
                        {
                            status = false;
                        }

                        objSSR.Close();
                    }
                }
                catch
                {

                    status = false;
                }

                return status;
            }
            else
            {

                // Overwrites the file each time (append false), so it always holds a single "3"
                // line after a successful write.
                flagpath = flagpath + "\\sch_term_vmware_cmp.txt";
                try
                {
                    StreamWriter objwriter = new StreamWriter(flagpath, false, Encoding.ASCII);


                    if (objwriter != null)
                    {
                        objwriter.WriteLine("3");
                        objwriter.Close();
                    }

                }
                catch
                {
                    status = false;
                }


                return status;

            }
        }
        #endregion

        #region config
        /// <summary>
        /// Writes the disk-library config file next to the assembly: bin\config, or bin 6.5\config
        /// when sTraceinfo is "6.5", creating the folder first. Both variants set transport
        /// LogLevel 6, and the non-6.5 variant also sets VerifySSLCertificates=0. The file is
        /// replaced on every call. Vm_backup passes the bin 6.5 file to vmdisk6.5.exe with -initex,
        /// so sTraceinfo has to be set before this runs.
        /// </summary>
        public void writeconfig()
        {
            try
            {
                String lv_path = "";
                string codeBase = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                // The folder choice follows the same sTraceinfo rule as writetrace, so the config
                // and the trace log land side by side.
                if (sTraceinfo == "6.5")
                {
                    Directory.CreateDirectory(codeBase + "\\bin 6.5");
                    lv_path = codeBase + "\\bin 6.5\\config";
                }
                else
                {
                    Directory.CreateDirectory(codeBase + "\\bin");

                    lv_path = codeBase + "\\bin\\config";
                }
                StreamWriter objWriter = new StreamWriter(lv_path);
                if (objWriter != null)
                {
                    // Each line is one key=value setting; the StreamWriter overwrites any earlier
                    // config.
                    objWriter.WriteLine("vixDiskLib.transport.LogLevel=6");
                    if (sTraceinfo != "6.5")
                        objWriter.WriteLine("vixDiskLib.VerifySSLCertificates=0");
                    objWriter.Close();

                }
            }
            catch (Exception e)
            {
                writetrace("Error in writing the config" + e.ToString());
            }
        }

        #endregion

        #region writetrace
        /// <summary>
        /// Appends one line "MM/dd/yyyy H:mm :: text" to bin\vmwarebkptrace.txt, or to bin
        /// 6.5\vmwarebkptrace6.5.txt when sTraceinfo is "6.5", creating the folder when needed. The
        /// file is opened and closed on every call and all errors are swallowed, so writing a trace
        /// line never throws into a caller.
        /// </summary>
        public static void writetrace(String tracecontent)
        {
            try
            {
                StreamWriter writer = null;
                string codeBase = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                if (sTraceinfo == "6.5")
                {
                    if (Directory.Exists(codeBase + "\\bin 6.5")==false)
                        Directory.CreateDirectory(codeBase + "\\bin 6.5");

                    writer = new StreamWriter(codeBase + "\\bin 6.5\\vmwarebkptrace6.5.txt", true);
                }
                else 
                {

                    if (Directory.Exists(codeBase + "\\bin") == false)
                        Directory.CreateDirectory(codeBase + "\\bin");

                    writer = new StreamWriter(codeBase + "\\bin\\vmwarebkptrace.txt", true);
                
                }

                if (writer != null)
                {
                    DateTime time = System.DateTime.Now;
                    // Timestamps are only to the minute with a 24-hour hour and no leading zero,
                    // so several lines in the same minute share one stamp.
                    String dd = time.ToString("MM/dd/yyyy H:mm");

                    writer.WriteLine(dd + " :: " + tracecontent);

                    writer.Close();

                }
            }
            catch (Exception)
            {
            }
        }
        #endregion

        #region get_moref_all
        /// <summary>
        /// Returns a Hashtable mapping each machine's display name to the Value of its MoRef, for
        /// every machine the login can see. Writes the disk-library config first using the current
        /// sTraceinfo. Any failure returns the entries gathered so far.
        /// </summary>
        public Hashtable CLONE_MOREF_all(string ipaddress, string username, string password, string port, string vmname, string vmxpath)
        {
            Hashtable clonemoref = new Hashtable();
            try
            {
                
                writeconfig();
                Datacenter selectedDC = null;
                string filtervmname = null;

                VimClient vimClient1 = new VimClient();
                vimClient1.ServiceTimeout = 10000000;
                vimClient1.Connect("https://" + ipaddress.Trim() + ":" + port.Trim() + "/sdk");

                try
                {
                    vimClient1.Login(username, password);

                    NameValueCollection filter = new NameValueCollection();
                    ManagedObjectReference moref = new ManagedObjectReference();

                    if (filtervmname != null)
                        filter.Add("name", filtervmname);
                    else
                        filter = null;

                    if (selectedDC != null)
                        moref = selectedDC.MoRef;
                    else
                        moref = null;

                    List<EntityViewBase> allVms = vimClient1.FindEntityViews(typeof(VirtualMachine), moref, filter, null);

                    if (allVms != null)
                    {
                        foreach (EntityViewBase baseEntity in allVms)
                        {
                            try
                            {
                                VirtualMachine virtualMachine = (VirtualMachine)baseEntity;
                                String vmName1 = virtualMachine.Name;
                                ManagedObjectReference etityobj = baseEntity.MoRef;
                                string mref = etityobj.Value;

                                try
                                {
                                    // Hashtable.Add throws on a duplicate key, so when several
                                    // machines share a name only the first one enumerated is kept;
                                    // the exception is swallowed.
                                    clonemoref.Add(vmName1, mref);
                                }
                                catch (Exception)
                                {
                                }

                            }
                            catch (Exception e)
                            {
                                writetrace("Exception in virtual machine clonemoref_all " + e.ToString());
                            }

                        }
                    }
                }
                catch (Exception e)
                {
                    writetrace("Exception in virtual machine outside clonemoref_all" + e.ToString());
                }
            }
            catch (Exception)
            {
            }
            return clonemoref;
        }

        /// <summary>
        /// Returns the MoRef Value of the machine whose display name equals vmname exactly, or ""
        /// when none matches or the connection or login fails. Like Vm_backup it first sets the
        /// VDDK registry value and writes the config file.
        /// </summary>
        public String CLONE_MOREF(string ipaddress, string username, string password, string port, string vmname, string vmxpath)
        {
            string vmo = "";
            try
            {
                try
                {
                    RegistryKey vmwareKey = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Wow6432Node\\VMware, Inc.\\VMware Virtual Disk Development Kit");
                    vmwareKey.SetValue("VerifySSLCertificates", 0);
                    vmwareKey.Close();
                }
                catch (Exception)
                {
                }

                writeconfig();
                Datacenter selectedDC = null;
                string filtervmname = null;

                VimClient vimClient1 = new VimClient();
                vimClient1.ServiceTimeout = 10000000;
                vimClient1.Connect("https://" + ipaddress.Trim() + ":" + port.Trim() + "/sdk");

                try
                {
                    vimClient1.Login(username, password);

                    NameValueCollection filter = new NameValueCollection();
                    ManagedObjectReference moref = new ManagedObjectReference();

                    if (filtervmname != null)
                        filter.Add("name", filtervmname);
                    else
                        filter = null;

                    if (selectedDC != null)
                        moref = selectedDC.MoRef;
                    else
                        moref = null;

                    List<EntityViewBase> allVms = vimClient1.FindEntityViews(typeof(VirtualMachine), moref, filter, null);

                    if (allVms != null)
                    {
                        foreach (EntityViewBase baseEntity in allVms)
                        {
                            try
                            {
                                VirtualMachine virtualMachine = (VirtualMachine)baseEntity;
                                String vmName1 = virtualMachine.Name;
                                // The loop does not stop at a match, so with several same-named
                                // machines the last one enumerated wins.
                                if (vmname == vmName1)
                                {
                                    ManagedObjectReference etityobj = baseEntity.MoRef;
                                    string mref = etityobj.Value;

                                    vmo = mref;
                                }
                            }
                            catch (Exception e)
                            {
                                writetrace("Exception in virtual machine clone_MOREF " + e.ToString());
                            }

                        }
                    }
                }
                catch (Exception e)
                {
                    writetrace("Exception in virtual machine outside  clone_MOREF " + e.ToString());
                }
            }
            catch (Exception)
            {
            }
            return vmo;
        }
        #endregion

        #region thumbprint
        public string getThumbprint(string Serverip)
        {
            String thumbprint = "";

            try
            {
                // The script is assembled from these pieces in the order they are written below;
                // the here-string opened by addtype is closed by a separate "\"@" line, because
                // PowerShell requires that terminator at the start of its own line.
                String erroraction = "$ErrorActionPreference =\"SilentlyContinue\"";
                String warningaction = "$WarningActionPreference =\"SilentlyContinue\"";
                String functionhead = "Function Get-SSLThumbprint {\r\n" +
                "                param(\r\n" +
                "                [Parameter(\r\n" +
                "                Position=0,\r\n" +
                "                Mandatory=$true,\r\n" +
                "                ValueFromPipeline=$true,\r\n" +
                "                ValueFromPipelineByPropertyName=$true)\r\n" +
                "                ]\r\n" +
                "                [Alias('FullName')]\r\n" +
                "                [String]$URL\r\n" +
                "                )";
                String addtype = "add-type -ignorewarnings @\"";
                String policysource = "\r\n" +
                "                using System.Net;\r\n" +
                "                using System.Security.Cryptography.X509Certificates;\r\n" +
                "\r\n" +
                "                    public class IDontCarePolicy : ICertificatePolicy {\r\n" +
                "                    public IDontCarePolicy() {}\r\n" +
                "                    public bool CheckValidationResult(\r\n" +
                "                        ServicePoint sPoint, X509Certificate cert,\r\n" +
                "                        WebRequest wRequest, int certProb) {\r\n" +
                "                        return true;\r\n" +
                "                    }\r\n" +
                "                }";
                String request = "\r\n" +
                "\r\n" +
                "                [System.Net.ServicePointManager]::CertificatePolicy = new-object IDontCarePolicy\r\n" +
                "\r\n" +
                "                # Need to connect using simple GET operation for this to work\r\n" +
                "                #Invoke-RestMethod -Uri $URL -Method Get | Out-Null\r\n" +
                "                 $ENDPOINT_REQUEST = [System.Net.WebRequest]::Create(";
                String requesturl = "\"$URL\")";
                String response = "$ENDPOINT_REQUEST.GetResponse()";
                // GetCertHashString gives the certificate hash as hex, and the -replace pattern
                // adds a colon after every two characters except the final pair, so "A1B2C3"
                // becomes "A1:B2:C3".
                String thumbcode = "\r\n" +
                "                $SSL_THUMBPRINT = $ENDPOINT_REQUEST.ServicePoint.Certificate.GetCertHashString()\r\n" +
                "\r\n" +
                "                return $SSL_THUMBPRINT -replace '(..(?!$))','$1:'\r\n" +
                "                }";

                // Uses Application.StartupPath, the folder of the launching executable, while the
                // other methods in this class use the executing assembly's folder.
                string codeBase = System.Windows.Forms.Application.StartupPath;
                String filepath = codeBase + "\\Thumbprint.ps1";
                // An older script is deleted first; if the delete fails, the StreamWriter below
                // overwrites the file anyway.
                if (File.Exists(filepath))
                {
                    try
                    {
                        File.Delete(filepath);
                    }
                    catch { }
                }

                StreamWriter objWriter = new StreamWriter(filepath);
                if (objWriter != null)
                {
                    objWriter.WriteLine(erroraction);
                    objWriter.WriteLine(warningaction);
                    objWriter.WriteLine(functionhead);
                    objWriter.WriteLine(addtype + policysource);
                    objWriter.WriteLine("\"@");
                    objWriter.WriteLine(request + requesturl);
                    objWriter.WriteLine(response);
                    objWriter.WriteLine(thumbcode);

                    // Single quotes in the server address are doubled so it stays inside the
                    // PowerShell single-quoted string, and a null address becomes an empty host in
                    // the URL.
                    objWriter.WriteLine("$vcurl ='https://" + (Serverip ?? "").Replace("'", "''") + "'");
                    objWriter.WriteLine("Get-SSLThumbprint $vcurl");
                    objWriter.Close();


                }

                // The runspace exists only for this call and is closed after the pipeline has run.
                RunspaceConfiguration rsConfig = RunspaceConfiguration.Create();
                Runspace runspace = RunspaceFactory.CreateRunspace(rsConfig);
                runspace.Open();

                try
                {
                    RunspaceInvoke scriptInvoker = new RunspaceInvoke(runspace);

                    // Tries to allow running the local script file; a failure, for example without
                    // rights to change the policy, is ignored and the script runs if the existing
                    // policy already allows it.
                    scriptInvoker.Invoke("Set-ExecutionPolicy RemoteSigned");

                }
                catch (Exception)
                {
                }


                Pipeline pipeline = runspace.CreatePipeline();

                // The script is invoked by its file path as a command, with -Force and ErrorAction
                // passed as parameters to it.
                Command myCommand = new Command(filepath);
                myCommand.Parameters.Add("-Force", "");
                myCommand.Parameters.Add("ErrorAction", "SilentlyContinue");
                pipeline.Commands.Add(myCommand);

                pipeline.Commands.Add(myCommand);

                try
                {

                    Collection<PSObject> results = pipeline.Invoke();

                    // Keeps the string form of the last output object, which for this script is
                    // the formatted thumbprint.
                    foreach (PSObject line in results)
                    {
                        thumbprint = line.ToString();

                    }
                }
                catch (Exception e)
                {
                    writetrace("errorline1 in get_thumbprint ::" + e.ToString());
                }
                runspace.Close();
            }
            catch (Exception ed)
            {
                writetrace("errorline2 in get_thumbprint ::" + ed.ToString());
            }

            return thumbprint;
        }
        #endregion

        #region VM-Backup
        /// <summary>
        /// Backs up the machine whose vmx path equals vmxpath, and for vCenter whose host name
        /// equals vcenterip, into backupfolder\ipaddress vmname\ or
        /// backupfolder\vmcentername\vcenterip vmname\. For each match it snapshots the machine,
        /// records base disks and change IDs, decides full or incremental, runs the matching vmdisk
        /// executable once per disk while polling for cancel, updates backup.ini, updates
        /// viminfo.ini unless cancelled, and then removes the snapshot. Setup failures before the
        /// machine loop land in error; failures for a machine are only traced.
        /// </summary>
        public void Vm_backup(string ipaddress, string username, string password, string port, string vmname, string vmxpath, string vmdkpath, string backupfolder, string cmdline, ref string error,string vmcentername=null,string vcenterip=null)
        {
            try
            {
                try
                {
                    // Same registry setting as in Restorevm; a failure here, for example without
                    // administrative rights, is ignored and the backup continues.
                    RegistryKey vmwareKey = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Wow6432Node\\VMware, Inc.\\VMware Virtual Disk Development Kit");
                    vmwareKey.SetValue("VerifySSLCertificates", 0);
                    vmwareKey.Close();
                }
                catch (Exception)
                {
                }

                // Set when a user cancel kills vmdisk; it skips the viminfo.ini bookkeeping, while
                // snapshot removal still runs.
                bool bcancel = false;

                string foldername1 = "";

                Datacenter selectedDC = null;
                string filtervmname = null;

                VimClient vimClient1 = new VimClient();
                vimClient1.ServiceTimeout = 10000000;
                vimClient1.Connect("https://" + ipaddress.Trim() + ":" + port.Trim() + "/sdk");


                  // The version is readable before login. "6.5.0" gives "6.5" and "6.0.0" gives
                  // "6.0"; a version of exactly three characters leaves sTraceinfo unchanged, and
                  // one shorter than three makes the Substring(0, 3) checks below throw into the
                  // outer catch.
                  String version1=vimClient1.ServiceContent.About.Version;

                  string vixDiskLibPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                  vixDiskLibPath += "\\bin\\vixDiskLib.dll";
                  if (version1.Length > 3)
                  {
                      sTraceinfo = version1.Substring(0, 3);
                  }

                  writetrace("Stared vmware Backup operation");
                  writeconfig();
                  String flagpath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                  // Inc_stat.txt in bin 6.5 is deleted at the start of the run, so any copy the
                  // incremental 6.5 path reads later was created after this point; that path uses
                  // it to decide whether to store the new change ID.
                  flagpath = flagpath + "\\bin 6.5\\Inc_stat.txt";
                  if (File.Exists(flagpath))
                  {
                      try
                      {
                          File.Delete(flagpath);
                      }
                      catch
                      {
                      }

                  }

                  // 6.5 servers are checked against the library in bin 6.5, all others against the
                  // one in bin.
                  if (version1.Substring(0, 3) == "6.5")
                  {
                      vixDiskLibPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\bin 6.5\\vixDiskLib.dll";
                  }


                  // The bundled disk library has to match the server: a 6.5 server needs a
                  // FileVersion starting "6.5.0" and any other needs "5.5.1". A mismatch sets
                  // error, traces it and returns before login. A missing DLL or a FileVersion
                  // shorter than five characters skips the check.
                  if (File.Exists(vixDiskLibPath))
                  {
                      FileVersionInfo myFileVersionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(vixDiskLibPath);
                      String productversion = myFileVersionInfo.FileVersion;
                      if (productversion.Length >= 5)
                      {
                          if (version1.Substring(0, 3) == "6.5")
                          {
                              if (productversion.Substring(0, 5) != "6.5.0")
                              {
                                  error = "VDDK Mismatch : VDDK version=" + productversion + " VM Version " + version1;
                                  writetrace(error);
                                  return;
                              }
                          }
                          else
                          {
                              if (productversion.Substring(0, 5) != "5.5.1")
                              {
                                  error = "VDDK Mismatch : VDDK version=" + productversion + " VM Version " + version1;
                                  writetrace(error);
                                  return;
                              }
                          }

                      }
                      
                  }

                writetrace("Version of vmware/Vcenter + "+version1);

                // Login happens only after the version checks, so a mismatch never opens a
                // logged-in session.
                vimClient1.Login(username, password);

                NameValueCollection filter = new NameValueCollection();
                ManagedObjectReference moref = new ManagedObjectReference();

                if (filtervmname != null)
                    filter.Add("name", filtervmname);
                else
                    filter = null;

                if (selectedDC != null)
                    moref = selectedDC.MoRef;
                else
                    moref = null;

                // Maps each base disk path to "changeid#deviceKey", or to "" when the snapshot
                // disk has no change ID; getFull_IncStatus and both backup paths read it.
                Hashtable vmdktable = new Hashtable();
                // Maps each base disk path to the name of its datastore, used for the dsname part
                // of the -vm option on non-6.5 vCenter runs.
                Hashtable vmdkdatastore = new Hashtable();

                List<EntityViewBase> allVms = vimClient1.FindEntityViews(typeof(VirtualMachine), moref, filter, null);
                // '#'-prefixed list of the disk paths handled in this run, stored under the vmdk
                // key in viminfo.ini at the end.
                String vmlist = "";
                if (allVms != null)
                {
                    foreach (EntityViewBase baseEntity in allVms)
                    {
                        try
                        {
                        VirtualMachine virtualMachine = (VirtualMachine)baseEntity;

                        string changeid = "";
                        Boolean vm_found = true;

                        bool vcenter_find = false;
                        // The host view is fetched for every machine in the inventory before the
                        // vmx comparison, one round trip each.
                        HostSystem hostSystem = (HostSystem)vimClient1.GetView(virtualMachine.Runtime.Host, null);
                        VirtualMachineConfigInfo vmConfig = virtualMachine.Config;

                        VirtualMachineFileInfo vmPath = vmConfig.Files;
                        String path = vmPath.VmPathName;
                        if (vcenterip != null)
                            vcenter_find = true;

                        // Exact, case-sensitive comparison with the datastore path of the .vmx
                        // file, as in delete_snapshot.
                        if (path == vmxpath)
                        {


                            if (vcenter_find==true)
                            {
                                
                                // Skipping here happens before any snapshot exists, so machines on
                                // other hosts are left untouched.
                                if (hostSystem.Name.Trim() != vcenterip.Trim())
                                {
                                    continue;
                                }

                                
                            }
                            writetrace("vmpathname compared vmpathname:: " + path + " vmxpath ::" + vmxpath);

                            //Getting folder name
                            string fname = "";

                            // Both forms end with a backslash, which the later concatenations with
                            // "backup.ini" and with disk file names depend on.
                            if (vcenterip != null)
                            {
                                fname = backupfolder + "\\" + vmcentername + "\\" + vcenterip + " " + vmname + "\\";
                            }
                            else
                            {
                                fname = backupfolder + "\\" + ipaddress + " " + vmname + "\\";
                            }

                                // CreateDirectory does nothing when the folder already exists.
                                Directory.CreateDirectory(fname);

                            //Backupfile path
                            String backuppath = fname + foldername1;
                            ManagedObjectReference etityobj = baseEntity.MoRef;
                            string mref = etityobj.Value;

                            // The tick count makes the snapshot name unique per run;
                            // delete_snapshot finds the snapshot again by this exact name.
                            string snapshotname = "ID_" + DateTime.Now.Ticks;
                            ManagedObjectReference task = null;


                            try
                            {

                                // No memory state and no guest quiescing, so the disks are
                                // captured crash-consistent; the returned reference is used below
                                // as the snapshot itself.
                                task = virtualMachine.CreateSnapshot(snapshotname, snapshotname, false, false);
                            }
                            catch (Exception e1)
                            {
                                writetrace("Snapshot creation failed:: " + e1.ToString());
                                writetrace("Unable to continue the Backup operation:: ");
                                vm_found = false;
                            }

                            // A failed or empty snapshot call skips this machine entirely, with no
                            // backup and no INI changes.
                            if (!vm_found || task == null)
                            {
                                continue;
                            }
                            // Disks are read from the snapshot's config, so backing file names and
                            // change IDs describe the state frozen at snapshot time.
                            VirtualMachineSnapshot vms = (VirtualMachineSnapshot)vimClient1.GetView(task, null);

                            VirtualMachineConfigInfo snapshotConfig = vms.Config;

                            VirtualHardware snapshotHardware = snapshotConfig.Hardware;
                            VirtualDevice[] snapshotDevices = snapshotHardware.Device;

                            for (int i = 0; (snapshotDevices != null) && i < snapshotDevices.Length; i++)
                            {
                                // a single device
                                try
                                {
                                    VirtualDeviceBackingInfo backing1 = snapshotDevices[i].Backing;
                                    String filename = ((VirtualDeviceFileBackingInfo)backing1).FileName;
                                    // Same disk filter as in GetVirtualMachines: non-file backings
                                    // and backings of other types throw and are skipped by the
                                    // empty catch.
                                    if (filename.ToLower().EndsWith(".vmdk"))
                                    {
                                        VirtualDiskFlatVer2BackingInfo disk = (VirtualDiskFlatVer2BackingInfo)backing1;

                                        ManagedObjectReference dsref = disk.Datastore;
                                        Datastore ds = (Datastore)vimClient1.GetView(dsref, null);

                                        String dsname = ds.Info.Name;

                                        // Change ID of the top disk at snapshot time. With change
                                        // tracking off it is null and the disk is stored with an
                                        // empty value, which makes getFull_IncStatus choose full.
                                        // After the loop the variable holds the last disk's value.
                                        changeid = disk.ChangeId;

                                        // Walks to the root of the delta chain so the base disk
                                        // name, rather than the delta written for this snapshot,
                                        // becomes the table key and the backup file name; for
                                        // example web-000001.vmdk with parent web.vmdk gives
                                        // web.vmdk.
                                        while (disk != null)
                                        {

                                            disk = disk.Parent;

                                            if (disk != null)
                                            {
                                                filename = disk.FileName;

                                                Thread.Sleep(1);
                                            }
                                        }

                                        // Device key of the disk in the machine's hardware; it is
                                        // stored with the change ID because the changed-area query
                                        // for the next incremental needs it.
                                        int key = snapshotDevices[i].Key;



                                        if (changeid != null)
                                        {
                                            // Hashtable.Add throws for a base path already
                                            // present, and the catch then skips that device.
                                            vmdktable.Add(filename, changeid + "#" + key);
                                            vmdkdatastore.Add(filename, dsname);
                                        }

                                        else
                                        {
                                            vmdktable.Add(filename, "");
                                            vmdkdatastore.Add(filename, dsname);
                                        }

                                    }

                                }
                                catch
                                {
                                }
                            }
                            String full_inc = "";
                            String full_inc_count = "";

                            String changeid_getfull = "";
                            // The folder with its trailing backslash is passed as backuppath, the
                            // backup.ini inside it as inipath, and vmname as the section;
                            // full_inc_count receives the stored Backupcount, or "1" when a full
                            // is chosen.
                            getFull_IncStatus(vmname, fname + "backup.ini", vmname, ref full_inc, ref full_inc_count, vmdktable, fname, ref changeid_getfull);

                            // incremental or full process

                            string codeBase = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                         
                            // Changed block tracking state of the machine; with it off, every run
                            // takes the full path.
                            bool ctCheck = (bool)virtualMachine.Config.ChangeTrackingEnabled;
                            if (!ctCheck)
                            {
                                writetrace("CBT Technology:: FALSE ");
                            }
                            else 
                            {
                                writetrace("CBT Technology:: TRUE ");
                            }

                            // Full when getFull_IncStatus asks for it, when the last disk examined
                            // had an empty change ID, or when tracking is off; a null change ID is
                            // not equal to "" and relies on the getFull_IncStatus check instead.
                            if ((full_inc == "FULLBACKUP")||changeid=="" || !ctCheck)
                            {
                                //Full backup

                                writetrace("FULLBackup operation Selected");

                                //Deleting the prior backup folder
                                DeleteBackupsetfolder(fname);
                                
                                // The previous chain, including backup.ini with its Backupcount
                                // and Querydisk_Error keys, was removed just before this; the
                                // folder is recreated empty for the new full set.
                                Directory.CreateDirectory(fname); 
                                
                                // A full run always records Backupcount 1, which getFull_IncStatus
                                // reads back on the next run to start the incremental cycle.
                                int count1 = 1;

                                foreach (DictionaryEntry de in vmdktable)
                                {
                                    String diskPath = de.Key.ToString();

                                    String diskChangeId = "";


                                    string datastoreName = "";
                                    try
                                    {

                                        // Hashtable's indexer returns null for a missing key
                                        // rather than throwing, so an unknown disk yields a null
                                        // datastore name.
                                        datastoreName = (string)vmdkdatastore[diskPath];


                        writetrace("datastore name " + datastoreName);

                                    }
                                    catch (Exception)
                                    {
                                    }

                                    try
                                    {
                                        // The "changeid#deviceKey" value stored for this disk
                                        // below is what lets the next incremental ask for the
                                        // blocks changed since this snapshot.
                                        diskChangeId = de.Value.ToString();
                                    }
                                    catch (Exception)
                                    {
                                    }



                                    // The vmdkpath parameter is reused as the current disk's path
                                    // for the tool's command line.
                                    vmdkpath = diskPath;

                                    String filename = diskPath;
                                    //Get the file name

                                    int lst = filename.LastIndexOf('/');
                                    filename = filename.Substring(lst + 1);

                                    // For base disk "[ds1] web/web.vmdk" the backup file becomes
                                    // the machine folder plus "web.vmdk", the same name
                                    // getFull_IncStatus checks for.
                                    backuppath = fname + filename;
         
                                
                                    try
                                    {
                                        // Ends the vSphere session before the external tool
                                        // connects with the same credentials; snapshot removal
                                        // later opens a fresh session in delete_snapshot.
                                        if (vimClient1 != null)
                                            vimClient1.Disconnect();
                                    }
                                    catch (Exception)
                                    {
                                    }
                                

                                    String rargs = "";

                                     string thumbprint="";
                                    //get thumbprint for thumb option
                                     String extraoption = "";
                                    // 6.5 servers are addressed by certificate thumbprint and
                                    // machine MoRef, so the thumbprint is fetched again for each
                                    // disk.
                                    if ((version1.Substring(0,3) == "6.5"))
                                    {
                                        writetrace(thumbprint +":"+ ipaddress);

                                        thumbprint = getThumbprint(ipaddress);
                                        writetrace(thumbprint +":"+ ipaddress+thumbprint);

                                        extraoption = " -thumb \"" + thumbprint+ "\" -vm moref=" + mref;
                                    }
                                    String cmdstring = "";
                                    // On non-6.5 vCenter runs the machine is identified by its vmx
                                    // path with dcPath and dsname query parts, for example "[ds1]
                                    // web/web.vmx?dcPath=DC1&dsname=ds1".
                                    if (version1.Substring(0, 3) != "6.5")
                                    {
                                        if (vmcentername != null)
                                        {
                                            string vmoption = " -vm \"" + vmxpath + "?dcPath=" + vmcentername + "&dsname=" + datastoreName + "\"";
                                            rargs = "-info -host \"" + ipaddress + "\" -user \"" + username + "\" -password \"" + password + "\""+ vmoption + " -backup \"" + backuppath + "\" \"" + vmdkpath + "\"";
                                            writetrace("command line arguments " + vmoption);
                                        }
                                        else
                                        {
                                            rargs = "-info -host \"" + ipaddress + "\" -user \"" + username + "\" -password \"" + password + "\" -backup \"" + backuppath + "\" \"" + vmdkpath + "\"";

                                        }
                                       
                                        // Copy of the arguments with the password masked, used
                                        // only for the trace line.
                                        cmdstring = "-info -host \"" + ipaddress + "\" -user \"" + username + "\" -password \"*****\" -backup \"" + backuppath + "\" \"" + vmdkpath + "\"";
                                    }
                                    else
                                    {
                                        // The 6.5 tool also receives the config written by
                                        // writeconfig through -initex, plus the thumbprint and
                                        // MoRef options.
                                        rargs = "-info -host \"" + ipaddress + "\" -user \"" + username + "\" -password \"" + password + "\" -initex \"" + codeBase + "\\bin 6.5\\config\"" + extraoption + " -backup \"" + backuppath + "\" \"" + vmdkpath + "\"";

                                        cmdstring = "-info -host \"" + ipaddress + "\" -user \"" + username + "\" -password \"*******\" -initex \"" + codeBase + "\\bin 6.5\\config\"" + extraoption + " -backup \"" + backuppath + "\" \"" + vmdkpath + "\"";

                                    }



                                    writetrace("commandline operation for backup:: " + cmdstring);



                                    // Records the disk in this run's list, whatever the tool's
                                    // outcome.
                                    vmlist = vmlist + "#" + vmdkpath;

                                    ProcessStartInfo startInfo = null;
                                    // The executable follows the same version rule as the library
                                    // check: vmdisk6.5.exe in bin 6.5 for 6.5 servers, vmdisk.exe
                                    // in bin for the rest.
                                    if (version1.Substring(0, 3) != "6.5")
                                    {
                                        writetrace("Executing version vmdisk.exe");
                                        startInfo = new ProcessStartInfo(codeBase + "\\bin\\vmdisk.exe", rargs);
                                    }
                                    else
                                    {
                                        writetrace("Executing version 6.5vmdisk6.5.exe");
                                        startInfo = new ProcessStartInfo(codeBase + "\\bin 6.5\\vmdisk6.5.exe", rargs);
                                    
                                    }
                                    
                                    startInfo.UseShellExecute = false;
                                    startInfo.ErrorDialog = false;
                                    startInfo.CreateNoWindow = true;
                                    startInfo.Verb = "runas";
                                    startInfo.RedirectStandardOutput = false;

                                    Process process = Process.Start(startInfo);
                                    Boolean lv_Process_Cancle = false;


                                    // j counts 10 ms sleeps, so the cancel flag file is read about
                                    // every 10 seconds (1000 × 10 ms). On cancel the machine's
                                    // cancel key is written, the tool is killed and the run is
                                    // marked cancelled.
                                    int j = 0;
                                    do
                                    {
                                        j++;
                                        try
                                        {
                                            if (j == 1000)
                                            {
                                                j = 0;

                                                bool ChkCancel = checkforcancel("", false);

                                                if (ChkCancel == true)
                                                {
                                                    try
                                                    {

                                                        // Both branches write the same thing: key
                                                        // cancel_bkp+vmname in section vmbackup of the
                                                        // machine's backup.ini, the value get_cancelstatus
                                                        // reads.
                                                        if (vcenterip!=null)
                                                            WritePrivateProfileString("vmbackup", "cancel_bkp" + vmname, "true", fname + "backup.ini");
                                                        else
                                                            WritePrivateProfileString("vmbackup", "cancel_bkp" + vmname, "true", fname + "backup.ini");

                                                        writetrace("Operation canceled by the user");
                                                        process.Kill();

                                                        lv_Process_Cancle = true;

                                                    }
                                                    catch
                                                    {
                                                    }

                                                }
                                            }

                                        }
                                        catch
                                        {
                                        }
                                        Thread.Sleep(10);
                                    } while (!process.HasExited);


                                  String guest_id=  virtualMachine.Config.GuestId;

                                    // On cancel the flag is acknowledged through the _cmp file and
                                    // the disk loop ends, so later disks are not copied and this
                                    // disk's metadata is not written.
                                    if (lv_Process_Cancle)
                                    {
                                        writetrace("operation cancelled ");
                                        checkforcancel("", true);
                                        bcancel = true;
                                        break;
                                    }

                                    // Same bracket-to-'#' key transform as in getFull_IncStatus,
                                    // so both look up the same INI key.
                                    String disk_file = diskPath;
                                    disk_file = disk_file.Replace('[', '#');
                                    disk_file = disk_file.Replace(']', '#');

                                    // After each disk, the machine's section gets the guest ID,
                                    // vmx path, source address (vcenterip when given, else
                                    // ipaddress), Backupcount 1, this disk's change ID and the
                                    // finish time.
                                    WritePrivateProfileString(vmname, "guestid", guest_id, fname + "backup.ini");
                                    WritePrivateProfileString(vmname, "vmxpath", vmxpath, fname + "backup.ini");
                                    if (vcenterip != null)
                                    {
                                       
                                        WritePrivateProfileString(vmname, "ipaddress", vcenterip, fname + "backup.ini");
                                    }
                                    else
                                    {
                                        WritePrivateProfileString(vmname, "ipaddress", ipaddress, fname + "backup.ini");
                                    }
                                    WritePrivateProfileString(vmname, "Backupcount", count1.ToString(), fname + "backup.ini");

                                    // The stored value is "changeid#deviceKey", split on '#' by
                                    // the incremental path on the next run.
                                    WritePrivateProfileString(vmname, disk_file, diskChangeId, fname + "backup.ini");

                                    WritePrivateProfileString(vmname, "Date", DateTime.Now.ToString("yyyy-MM-dd HH':'mm':'ss"), fname + "backup.ini");

                                } 
                            }
                            else
                            {
                                //Incremental backup

                                foreach (DictionaryEntry de in vmdktable)
                                {

                                    writetrace("Incremental operation operation started ");

                                    String diskPath = de.Key.ToString();

                                    string datastoreName = "";
                                    try
                                    {
                                        datastoreName = (string)vmdkdatastore[diskPath];

                                        writetrace("datastore name for incremental "+datastoreName);

                                    }
                                    catch (Exception)
                                    {
                                    }


                                    String changeid1 = de.Value.ToString();


                                    StringBuilder sb = new StringBuilder(255);

                                    vmdkpath = diskPath;

                                    String key_modname = diskPath;

                                    key_modname = key_modname.Replace('[', '#');
                                    key_modname = key_modname.Replace(']', '#');
                                    // Reads the value stored by the previous run,
                                    // "changeid#deviceKey"; splitting on '#' gives the old change
                                    // ID at index 0 and the device key at index 1.
                                    GetPrivateProfileString(vmname, key_modname, "", sb, 255, fname + "\\backup.ini");
                                    String sb1 = sb.ToString();

                                    String[] changearray = sb1.Split('#');

                                    DiskChangeInfo qdc = null;


                                    bool error_qdc = false;
                                    if (changearray.Length > 0)
                                    {
                                        // Asks for the blocks changed between the stored change ID
                                        // and the new snapshot, starting at offset 0. A failing
                                        // query sets error_qdc, which writes Querydisk_Error so
                                        // the next run is full.
                                        int deviceKey = System.Convert.ToInt32(changearray[1]);
                                        try
                                        {
                                          
                                            qdc = virtualMachine.QueryChangedDiskAreas(task, deviceKey, 0, changearray[0]);
                                        }
                                        catch (Exception)
                                        {
                                            writetrace("Incremental operation error_query reached");
                                            error_qdc = true;
                                      }


                                    }

                                    else
                                    {
                                        qdc = virtualMachine.QueryChangedDiskAreas(task, 2000, 0, sb1);
                                    }

                                    // The change list always lives at the same path in the
                                    // assembly folder and is deleted before each disk, so a list
                                    // from an earlier disk is never reused.
                                    String changefile = codeBase + "\\changefile.txt";



                                    if (File.Exists(codeBase + "\\changefile.txt"))
                                    {
                                        File.Delete(codeBase + "\\changefile.txt");
                                    }

                                    bool integrity = true;

                                    // The count is read only to detect a null result or a null
                                    // ChangedArea; either case is treated as nothing to copy for
                                    // this disk.
                                    try
                                    {
                                        long changecount = qdc.ChangedArea.LongLength;



                                    }
                                    catch (Exception )
                                    {
                                        writetrace("No changes to incremental backup");
                                        integrity = false;
                                       
                                    }

                                    // A failed query records the flag and copies nothing for this
                                    // disk; the old change ID stays in backup.ini.
                                    if (error_qdc)
                                    {
                                        WritePrivateProfileString(vmname, "Querydisk_Error", "1", fname + "backup.ini");

                                    }
                                    else if (integrity)
                                    {
                                        try
                                        {
                                        // One line per changed area: a tab, the start offset, a
                                        // tab and the length, both in bytes as the query reports
                                        // them; an area at 65536 of length 131072 becomes
                                        // "\t65536\t131072".
                                        StreamWriter objSW = new StreamWriter(codeBase + "\\changefile.txt", false);
                                        for (long i = 0; i < qdc.ChangedArea.LongLength; i++)
                                        {
                                            long start = qdc.ChangedArea[i].Start;
                                            long difference = qdc.ChangedArea[i].Length;

                                            if (objSW != null)
                                            {

                                                objSW.WriteLine("\t" + start + "\t" + difference);
                                            }
                                        }

                                        if (objSW != null)
                                        {
                                            objSW.Close();
                                        }

                                        vmdkpath = diskPath;

                                        String filename = diskPath;
                                        //Get the file name

                                        int lst = filename.LastIndexOf('/');
                                        filename = filename.Substring(lst + 1);

                                        // The next step collapses any doubled backslash in the
                                        // joined path, such as one produced when backupfolder
                                        // itself ends with a backslash.
                                        backuppath = fname + filename;

                                        //Remove all double '\\' with a single '\\'

                                        backuppath = backuppath.Replace("\\\\", "\\");


                                        //start backup

                                        String rargs = "";

                                        String cmdstring = "";

                                        String extraoption = "";
                                      
                                        // Non-6.5 incremental runs pass the change list with
                                        // -incremental, with the same host and -vm handling as the
                                        // full path.
                                        if (version1.Substring(0, 3) != "6.5")
                                        {
                                            writetrace("Incremental changes for VMware 5.5/6.0");
                                            if (vmcentername != null)
                                            {
                                                extraoption = " -vm \"" + vmxpath + "?dcPath=" + vmcentername + "&dsname=" + datastoreName + "\"";



                                                rargs = "-info -host \"" + ipaddress + "\" -user \"" + username + "\" -password \"" + password + "\"" + extraoption + " -backup \"" + backuppath + "\" -incremental \"" + changefile + "\" \"" + vmdkpath + "\"";
                                                writetrace("command line arguments " + extraoption);
                                                cmdstring = "-info -host \"" + ipaddress + "\" -user \"" + username + "\" -password \"******\"" + extraoption+ " -backup \"" + backuppath + "\" -incremental \"" + changefile + "\" \"" + vmdkpath + "\"";
                                                
                                            }
                                            else
                                            {
                                                rargs = "-info -host \"" + ipaddress + "\" -user \"" + username + "\" -password \"" + password + "\" -backup \"" + backuppath + "\" -incremental \"" + changefile + "\" \"" + vmdkpath + "\"";

                                                cmdstring = "-info -host \"" + ipaddress + "\" -user \"" + username + "\" -password \"******\" -backup \"" + backuppath + "\" -incremental \"" + changefile + "\" \"" + vmdkpath + "\"";

                                            }
                                        }
                                        else //use thumbprint for 6.5
                                        {
                                            writetrace("Incremental changes for VMware 6.5");
                                            string thumbprint1 = "";

                                            writetrace(thumbprint1 + ":" + ipaddress);
                                            thumbprint1 = getThumbprint(ipaddress);
                                            writetrace(thumbprint1 + ":" + ipaddress + thumbprint1);

                                            // The 6.5 incremental run identifies the machine by
                                            // thumbprint and MoRef like the full path, but without
                                            // the -initex config option.
                                            string extraoption1 = " -thumb \"" + thumbprint1+ "\" -vm moref=" + mref;

                                            rargs = "-info -host \"" + ipaddress + "\" -user \"" + username + "\" -password \"" + password + "\"" + extraoption1 + " -backup \"" + backuppath + "\" -incremental \"" + changefile + "\" \"" + vmdkpath + "\"";

                                        }


                                        writetrace("Incremental changes cmdline::" + cmdstring);

                                        vmlist = vmlist + "#" + vmdkpath;

                                       ProcessStartInfo  startInfo=null;
                                        
                                        if (version1.Substring(0, 3) != "6.5")
                                        {
                                            writetrace("Executing vmdisk.exe");
                                            startInfo = new ProcessStartInfo(codeBase + "\\bin\\vmdisk.exe", rargs);
                                        }
                                        else
                                        {
                                            writetrace("Executing vmdisk6.5.exe");
                                            startInfo = new ProcessStartInfo(codeBase + "\\bin 6.5\\vmdisk6.5.exe", rargs);
                                        }

                                        startInfo.UseShellExecute = false;
                                        startInfo.ErrorDialog = false;
                                        startInfo.CreateNoWindow = true;
                                        startInfo.Verb = "runas";
                                        Process process = Process.Start(startInfo);

                                        int j = 0;
                                        Boolean lv_Process_Cancle = false;
                                        // Same cancel polling as the full path, but with 1 ms
                                        // sleeps, so the flag is read every 1000 iterations, which
                                        // is at most about once per second.
                                        do
                                        {
                                            j++;
                                            try
                                            {
                                                if (j == 1000)
                                                {
                                                    j = 0;


                                                    bool ChkCancel = checkforcancel("", false);

                                                    if (ChkCancel == true)
                                                    {
                                                        try
                                                        {
                                                            if (vcenterip != null)
                                                                WritePrivateProfileString("vmbackup", "cancel_bkp" + vmname, "true", fname + "backup.ini");
                                                            else
                                                                WritePrivateProfileString("vmbackup", "cancel_bkp" + vmname, "true", fname + "backup.ini");

                                                            lv_Process_Cancle = true;
                                                            writetrace("vimdisk output in incremental:: operation canceled");
                                                            process.Kill();

                                                        }
                                                        catch
                                                        {
                                                        }
                                                    }
                                                }
                                                Thread.Sleep(1);
                                            }
                                            catch
                                            {
                                            }

                                        } while (!process.HasExited);

                                        // A cancel ends the disk loop; the Backupcount increment
                                        // after the loop still runs.
                                        if (lv_Process_Cancle)
                                        {
                                            checkforcancel("", true);
                                            bcancel = true;
                                            break;
                                        }
                                        }
                                        catch (Exception ex1)
                                        {
                                            // Failures while writing the change list or running
                                            // the tool are traced, and the INI updates below still
                                            // run for this disk.
                                            writetrace("Incremental changes error" + ex1.ToString());
                                        }

                                        // The source address and vmx path are refreshed in the
                                        // machine's section after every disk that had changes.
                                        if (vcenterip != null)
                                            WritePrivateProfileString(vmname, "ipaddress", vcenterip, fname + "backup.ini");
                                        else
                                            WritePrivateProfileString(vmname, "ipaddress", ipaddress, fname + "backup.ini");

                                        WritePrivateProfileString(vmname, "vmxpath", vmxpath, fname + "backup.ini");
                                       

                                        // For 6.5, the new change ID is stored only when
                                        // Inc_stat.txt exists and its first line is longer than
                                        // three characters; a shorter line sets Querydisk_Error so
                                        // the next run is full. When the file is absent neither
                                        // happens and the old change ID stays.
                                        if (version1.Substring(0, 3) == "6.5")
                                        {
                                            //Path of inc_stat.txt

                                            String incstatpath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                                            incstatpath = incstatpath + "\\bin 6.5\\Inc_stat.txt";

                                            if(File.Exists(incstatpath))
                                            {
                                                StreamReader sr = new StreamReader(incstatpath);
                                                String ll = "";

                                                if(sr!=null)
                                                {
                                                    ll = sr.ReadLine();
                                                    sr.Close();
                                                }

                                                if (ll.Length > 3)
                                                {
                                                    writetrace("Incremental changes for 6.5 succeed");

                                                    // Advancing the stored change ID makes the next
                                                    // incremental start from this snapshot.
                                                    WritePrivateProfileString(vmname, key_modname, changeid1, fname + "backup.ini");
                                                }
                                                else
                                                {
                                                    writetrace("Incremental changes for 6.5 failed setting Querydisk_Error");

                                                    WritePrivateProfileString(vmname, "Querydisk_Error", "1", fname + "backup.ini");
                                                }
                                            }
                                           
                                        }
                                        else
                                        {
                                            
                                            // Non-6.5 runs advance the stored change ID without a
                                            // status check.
                                            WritePrivateProfileString(vmname, key_modname, changeid1, fname + "backup.ini");
                                        }
                                        WritePrivateProfileString(vmname, "Date", DateTime.Now.ToString("yyyy-MM-dd HH':'mm':'ss"), fname + "backup.ini");



                                    }
                                    else
                                    {
                                       
                                        // No changed areas: the disk is only added to the run's
                                        // list, and its stored change ID is not advanced, so the
                                        // next query still starts from the older point.
                                        vmdkpath = diskPath;

                                        String filename = diskPath;
                                        //Get the file name

                                        int lst = filename.LastIndexOf('/');
                                        filename = filename.Substring(lst + 1);

                                        backuppath = fname + filename;

                                        //Remove all double '\\' with a single '\\'

                                        backuppath = backuppath.Replace("\\\\", "\\");

                                        vmlist = vmlist + "#" + vmdkpath;
                                        
                                    }
                                }

                                // for incrementing the backup counts
                                int back_count = System.Convert.ToInt32(full_inc_count);
                                // Backupcount goes up by one per incremental run, for example 3 to
                                // 4, even when a disk failed or was cancelled; getFull_IncStatus
                                // forces a full once it reads 15.
                                back_count = back_count + 1;
                                 WritePrivateProfileString(vmname, "Backupcount", back_count.ToString(), fname + "backup.ini");

                            }

                                // Only runs that were not cancelled update viminfo.ini. The file
                                // name is appended to backupfolder without a separator, so
                                // backupfolder needs a trailing backslash for the file to sit
                                // inside it.
                                if (bcancel == false)
                                {
                                    StringBuilder sb = new StringBuilder(255);
                                    // Key ipaddr holds a '#'-joined list of sources:
                                    // "vmcentername--vcenterip" for vCenter runs and the plain
                                    // ipaddress for ESXi runs. Entries are compared
                                    // case-insensitively and appended only when absent; starting
                                    // from empty, host esx01 gives "#esx01", and a second host
                                    // esx02 gives "#esx01#esx02".
                                    GetPrivateProfileString("vmbackup", "ipaddr", "", sb, 255, backupfolder + "viminfo.ini");
                                    String gIPAddress = sb.ToString();

                                    if (vcenterip != null)
                                    {
                                        Boolean compdc = false;

                                        if (gIPAddress.Length > 1)
                                        {
                                            try
                                            {
                                                String[] gipsplit = System.Text.RegularExpressions.Regex.Split(gIPAddress, "#");
                                                foreach (String ch2 in gipsplit)
                                                {
                                                    if ((ch2.Length > 0) && ch2.ToLower() == vmcentername.ToLower() + "--" + vcenterip.ToLower())
                                                    {
                                                        compdc = true;
                                                    }
                                                }
                                            }
                                            catch (Exception )
                                            { }

                                        }

                                        // A source not yet listed is appended with a leading '#',
                                        // so the stored list always starts with '#'.
                                        if (compdc == false)
                                        {
                                            gIPAddress = gIPAddress+"#" + vmcentername + "--" + vcenterip;
                                        }
                                    }
                                    else
                                    {
                                        Boolean IPexist = false;
                                        if (gIPAddress.Length > 1)
                                        {
                                            try
                                            {
                                                String[] gipsplit = System.Text.RegularExpressions.Regex.Split(gIPAddress, "#");
                                                foreach (String ch2 in gipsplit)
                                                {
                                                    if ((ch2.Length > 0) && ch2.ToLower() == ipaddress.ToLower())
                                                    {
                                                        IPexist = true;
                                                    }
                                                }
                                            }
                                            catch (Exception )
                                            { }

                                        }

                                        if (IPexist == false)
                                        {
                                            gIPAddress = gIPAddress + "#" + ipaddress ;
                                        }

                                    }

                                // Holds after any append with a non-empty name, because '#' plus
                                // at least one character was added.
                                if (gIPAddress.Length > 1)
                                {
                                WritePrivateProfileString("vmbackup", "ipaddr", gIPAddress, backupfolder + "viminfo.ini");
                                
                                }

                                // The machine list is read from a section named after the source,
                                // "vmcentername--vcenterip" or ipaddress, matching the entries in
                                // ipaddr.
                                String backupvmlist = "";
                                if (vcenterip != null)
                                {

                                    sb = new StringBuilder(255);
                                     GetPrivateProfileString(vmcentername+"--"+vcenterip, "backupvm", "", sb, 255, backupfolder + "viminfo.ini");
                                     backupvmlist = sb.ToString();

                                }
                                else
                                {
                                    sb = new StringBuilder(255);
                                    GetPrivateProfileString(ipaddress, "backupvm", "", sb, 255, backupfolder + "viminfo.ini");
                                    backupvmlist = sb.ToString();

                                }

                                // Adds vmname when absent, compared case-insensitively, or starts
                                // the list with it; unlike ipaddr, a new machine list has no
                                // leading '#', so it reads "web" and then "web#db".
                                if (gIPAddress.Length > 1)
                                {
                                Boolean vmExist = false;
                                if (backupvmlist.Length > 0)
                                {

                                    try
                                    {
                                        String[] gipsplit = System.Text.RegularExpressions.Regex.Split(backupvmlist, "#");
                                        foreach (String ch2 in gipsplit)
                                        {
                                            if ((ch2.Length > 0) && ch2.ToLower() == vmname.ToLower())
                                            {
                                                vmExist = true;
                                            }
                                        }
                                    }
                                    catch (Exception)
                                    { }

                                    if (vmExist == false)
                                    {
                                        backupvmlist = backupvmlist + "#" + vmname;
                                    }
                                }
                                else
                                {
                                    // An empty list is started with just the machine name.
                                    backupvmlist = vmname;
                                }
                                }
                                else
                                {
                                    backupvmlist = vmname;
                                }

                                // Writes the machine list under the source section, and the disk
                                // list under section "source#vmname", for example "esx01#web" with
                                // vmdk "#[ds1] web/web.vmdk".
                                if (vcenterip != null)
                                {
                                WritePrivateProfileString(vmcentername+"--"+vcenterip, "backupvm", backupvmlist, backupfolder + "viminfo.ini");
                                WritePrivateProfileString(vmcentername+"--"+vcenterip+"#"+ vmname, "vmdk", vmlist, backupfolder + "viminfo.ini");
                                }
                                else
                                {
                                 WritePrivateProfileString(ipaddress, "backupvm", backupvmlist, backupfolder + "viminfo.ini");
                                 WritePrivateProfileString(ipaddress+"#"+ vmname, "vmdk", vmlist, backupfolder + "viminfo.ini");

                                }
                            }

                            try
                            {
                                // delete_snapshot opens a fresh session, since the one used here
                                // was disconnected before the tool ran, and removes the snapshot
                                // by its ID_ name.
                                delete_snapshot(ipaddress,username,password,port,vmname,vmxpath,snapshotname,ref error,vcenterip);
                            }
                            catch (Exception)
                            {
                            }


                            try
                            {
                                // A second removal through the view loaded earlier; any failure
                                // here, such as the snapshot already removed by delete_snapshot,
                                // is ignored.
                                vms.RemoveSnapshot(false, true);
                            }
                            catch (Exception)
                            {
                            }
                        }
                        }
                        catch (Exception ex)
                        {
                            // Failures for one machine are traced and the loop continues with the
                            // next machine.
                            writetrace("Error in inside virtaul machine:: " + ex.ToString());
                        }
                        } 
                }

            }
            catch (Exception e)
            {

                // Setup failures, such as connect, version read or login, return the full
                // exception text in error.
                error = e.ToString();
                writetrace("Error in backup:: " + e.ToString());
            }
            // Reached after success or a caught failure, but not after the early return on a VDDK
            // version mismatch.
            writetrace("Completed vmware Backup operation");
        }
        #endregion


        #region get_vmwaremachines
        /// <summary>
        /// Connects to a standalone ESXi host, rejecting servers whose About.Name does not contain
        /// "esxi" with a message in error, returns the server version, logs in and fills
        /// virtualmachine through GetVirtualMachines with every machine. Connection and login
        /// failures put the exception message in error.
        /// </summary>
        public void GetVMwaremachines(string ipaddress, string username, string password, string port, ref List<string> virtualmachine,
            ref string error, ref string version)
        {
            try
            {

                VimClient vimClient1 = new VimClient();
                vimClient1.Connect("https://" + ipaddress.Trim() + ":" + port.Trim() + "/sdk");

                // The product-name test is case-insensitive because the name is lowered first; a
                // vCenter server fails it and is refused here.
                if (!vimClient1.ServiceContent.About.Name.ToLower().Contains("esxi"))
                {

                    vimClient1 = null;
                    if (vimClient1 != null)
                        vimClient1.Disconnect();

                    error = "Please enter ESXi Username/Password";

                    return;
                }
                // The version is read before login, so it is returned even when the credentials
                // are then rejected.
                version = vimClient1.ServiceContent.About.Version;
                try
                {
                    vimClient1.Login(username, password);

                    this.GetVirtualMachines(vimClient1, ref virtualmachine);
                    if (vimClient1 != null)
                        vimClient1.Disconnect();
                    // Clearing the reference after the Disconnect keeps the finally block from
                    // disconnecting a second time.
                    vimClient1 = null;

                }
                finally
                {

                    if (vimClient1 != null)
                        vimClient1.Disconnect();
                }
            }
            catch (Exception e)
            {
                error = e.Message;
            }

        }

        #endregion

        #region connect
        /// <summary>
        /// Checks that the server is ESXi and that the credentials log in, then disconnects.
        /// success becomes "Success", or "Failure" with error set to the exception message; for a
        /// server that is not ESXi only error is set and success is left as passed in.
        /// </summary>
        public void connect(string ipaddress, string username, string password, string port, ref string success, ref string error, ref string version)
        {
            try
            {

                VimClient vimClient1 = new VimClient();
                vimClient1.Connect("https://" + ipaddress.Trim() + ":" + port.Trim() + "/sdk");

                // Same ESXi product-name test as GetVMwaremachines, done before any login attempt.
                if (!vimClient1.ServiceContent.About.Name.ToLower().Contains("esxi"))
                {

                    vimClient1 = null;
                    if (vimClient1 != null)
                        vimClient1.Disconnect();

                    error = "Please enter ESXi Username/Password";

                    return;
                }
                version = vimClient1.ServiceContent.About.Version;

                try
                {
                    vimClient1.Login(username, password);
                    if (vimClient1 != null)
                        vimClient1.Disconnect();
                    vimClient1 = null;

                    // Assigned only after the login and the disconnect both return without an
                    // exception.
                    success = "Success";
                }
                finally
                {

                    if (vimClient1 != null)
                        vimClient1.Disconnect();
                }
            }
            catch (Exception e)
            {
                error = e.Message;
                success = "Failure";
            }



        }

        #endregion

        #region get_vmdatastore
        /// <summary>
        /// Vcenter counterpart of GetVMwaremachines: requires "vcenter" in About.Name, returns the
        /// version, then lists the machines of every datacenter, with host names, through
        /// GetDatastores. Login or listing errors set error to the exception message and are
        /// traced; the finally disconnects only when the try did not already.
        /// </summary>
        public void GetVMdatastore(string ipaddress, string username, string password, string port, ref List<string> virtualmachine, ref string error, ref string version)
        {
            try
            {
                 writetrace("Entered GetVMdatastore");
                VimClient vimClient1 = new VimClient();
                vimClient1.Connect("https://" + ipaddress.Trim() + ":" + port.Trim() + "/sdk");
                // Compared case-insensitively; an ESXi host fails this test and is refused with a
                // message in error.
                if (!vimClient1.ServiceContent.About.Name.ToLower().Contains("vcenter"))
                {
                    vimClient1 = null;
                    if (vimClient1 != null)
                        vimClient1.Disconnect();

                    error = "Please enter vCenter Username/Password";

                    return;
                }

                version = vimClient1.ServiceContent.About.Version;

                try
                {
                    vimClient1.Login(username, password);

                    // GetDatastores catches its own exceptions, so failures inside the listing
                    // only reach the trace log and do not set error here.
                    this.GetDatastores(vimClient1,ref virtualmachine,ref error);
                    if (vimClient1 != null)
                        vimClient1.Disconnect();
                    vimClient1 = null;

                }
                catch (Exception e)
                {
                    error = e.Message;
                    writetrace("error in Datastore:: "+e.ToString());
                }
                finally
                {

                    if (vimClient1 != null)
                        vimClient1.Disconnect();
                }
            }

            catch (Exception e)
            {
                error = e.Message;
                writetrace("error in Datastore:: "+e.ToString());
            }

            // Written on normal exit and after caught failures, but not after the early return for
            // a server that is not a vCenter.
            writetrace("Exit from GetVMdatastore");
        }
        #endregion
    }
}
