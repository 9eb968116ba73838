// Stand-in for the vSphere SDK client (VMware.Vim.VimClient) and the ESXi or vCenter server it talks to.
// A server is a folder, named by its address, under the folder that the VIM_HOSTS setting (an environment
// variable) names. Its inventory.xml holds the product, the one login, and the datacenters, hosts, VMs, disks
// and snapshots; each datastore is a folder beside it, so "[datastore1] vm1/vm1.vmdk" is datastore1/vm1/vm1.vmdk.
// Changed-block tracking keeps, for each change id, a hash per block of the disk in "<disk>.<changeid>.ctk".
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Xml.Linq;

namespace VMware.Vim
{
    public class VimClient
    {
        const int BlockSize = 4096;

        String folder;
        bool loggedIn;

        /// <summary>
        /// ServiceTimeout is stored but never read, so no call in this stub times out.
        /// </summary>
        public int ServiceTimeout { get; set; }
        public ServiceContent ServiceContent { get; private set; }

        public void Connect(String serviceUrl)
        {
            // Only the host part of the URL is used; scheme, port and path are ignored and nothing
            // goes over the network, unlike the SDK's VimClient, which talks to the service at
            // that URL.
            String host = new Uri(serviceUrl).Host;
            String dir = Path.Combine(Environment.GetEnvironmentVariable("VIM_HOSTS") ?? "", host);
            if (!File.Exists(Path.Combine(dir, "inventory.xml")))
                throw new WebException("Unable to connect to the remote server " + host);

            folder = dir;
            XElement server = Load().Root;
            ServiceContent = new ServiceContent { About = new AboutInfo { Name = (String)server.Attribute("product"), Version = (String)server.Attribute("version") } };
        }

        public void Login(String username, String password)
        {
            XElement server = Load().Root;
            if (username != (String)server.Attribute("user") || password != (String)server.Attribute("password"))
                throw new UnauthorizedAccessException("Cannot log in: incorrect user name or password.");
            loggedIn = true;
        }

        public void Disconnect()
        {
            loggedIn = false;
        }

        /// <summary>
        /// The properties list is ignored and every view is filled in; any viewType but Datacenter
        /// is looked up as a VM, and the name must match exactly, whereas the SDK treats filter
        /// values as regular expressions.
        /// </summary>
        public List<EntityViewBase> FindEntityViews(Type viewType, ManagedObjectReference beginEntity, NameValueCollection filter, String[] properties)
        {
            XDocument doc = Inventory();
            XElement begin = beginEntity == null ? doc.Root : Find(doc, beginEntity);
            String tag = viewType == typeof(Datacenter) ? "datacenter" : "vm";
            String name = filter == null ? null : filter["name"];

            return begin.Descendants(tag).Where(e => name == null || (String)e.Attribute("name") == name).Select(e => (EntityViewBase)View(e)).ToList();
        }

        public ViewBase GetView(ManagedObjectReference moRef, String[] properties)
        {
            XDocument doc = Inventory();
            if (moRef.Value.StartsWith("datastore-"))
            {
                String name = moRef.Value.Substring("datastore-".Length);
                if (!Directory.Exists(Path.Combine(folder, name)))
                    throw new ArgumentException("No datastore " + name);
                return new Datastore { Client = this, MoRef = moRef, Info = new DatastoreInfo { Name = name } };
            }
            return View(Find(doc, moRef));
        }

        // Where a datastore path such as "[datastore1] vm1/vm1.vmdk" lies on this server.
        public String DatastorePath(String datastorePath)
        {
            int close = datastorePath.IndexOf(']');
            return Path.Combine(folder, datastorePath.Substring(1, close - 1), datastorePath.Substring(close + 1).Trim());
        }

        /// <summary>
        /// No delta disk is made and the disk file stays writable, so reads give its current
        /// contents, whereas a real snapshot freezes the base disk and sends later writes to a new
        /// delta file.
        /// </summary>
        internal ManagedObjectReference CreateSnapshot(ManagedObjectReference vmRef, String name)
        {
            XDocument doc = Inventory();
            XElement vm = Find(doc, vmRef);
            XElement current = vm.Descendants("snapshot").FirstOrDefault(s => (String)s.Attribute("id") == (String)vm.Attribute("current"));
            XElement snapshot = new XElement("snapshot", new XAttribute("id", "snapshot-" + Guid.NewGuid().ToString("N").Substring(0, 12)), new XAttribute("name", name));

            foreach (XElement disk in vm.Elements("disk"))
            {
                if ((bool)vm.Attribute("cbt"))
                {
                    String changeId = Guid.NewGuid().ToString("N");
                    String file = DatastorePath((String)disk.Attribute("file"));
                    File.WriteAllLines(file + "." + changeId + ".ctk", BlockHashes(file));
                    disk.SetAttributeValue("changeid", changeId);
                }
                snapshot.Add(new XElement(disk));
            }

            (current ?? vm).Add(snapshot);
            vm.SetAttributeValue("current", snapshot.Attribute("id").Value);
            doc.Save(Path.Combine(folder, "inventory.xml"));
            return Ref(snapshot);
        }

        /// <summary>
        /// Changes come from comparing per-block MD5 hashes saved at two snapshots, so a write that
        /// leaves a block's bytes unchanged is not reported, unlike real changed-block tracking,
        /// which records the writes themselves; with changeId "*" every block counts as changed.
        /// </summary>
        internal DiskChangeInfo QueryChangedDiskAreas(ManagedObjectReference snapshotRef, int deviceKey, String changeId)
        {
            XElement disk = Find(Inventory(), snapshotRef).Elements("disk").First(d => (int)d.Attribute("key") == deviceKey);
            String file = DatastorePath((String)disk.Attribute("file"));
            long size = new FileInfo(file).Length;
            String[] now = File.ReadAllLines(file + "." + (String)disk.Attribute("changeid") + ".ctk");
            String[] before = changeId == "*" ? new String[0] : File.ReadAllLines(file + "." + changeId + ".ctk");

            List<DiskChangeExtent> areas = new List<DiskChangeExtent>();
            for (int i = 0; i < now.Length; i++)
            {
                if (i < before.Length && before[i] == now[i])
                    continue;

                long start = (long)i * BlockSize;
                long length = Math.Min(BlockSize, size - start);
                DiskChangeExtent last = areas.LastOrDefault();
                if (last != null && last.Start + last.Length == start)
                    last.Length += length;
                else
                    areas.Add(new DiskChangeExtent { Start = start, Length = length });
            }
            return new DiskChangeInfo { ChangedArea = areas.Count > 0 ? areas.ToArray() : null };
        }

        internal void RemoveSnapshot(ManagedObjectReference snapshotRef, bool removeChildren)
        {
            XDocument doc = Inventory();
            XElement snapshot = Find(doc, snapshotRef);
            XElement parent = snapshot.Parent;
            XElement vm = snapshot.Ancestors("vm").First();

            if (!removeChildren)
                snapshot.AddAfterSelf(snapshot.Elements("snapshot"));
            snapshot.Remove();

            if (!vm.Descendants("snapshot").Any(s => (String)s.Attribute("id") == (String)vm.Attribute("current")))
                vm.SetAttributeValue("current", parent == vm ? null : (String)parent.Attribute("id"));
            doc.Save(Path.Combine(folder, "inventory.xml"));
        }

        XDocument Load()
        {
            return XDocument.Load(Path.Combine(folder, "inventory.xml"));
        }

        XDocument Inventory()
        {
            if (!loggedIn)
                throw new InvalidOperationException("The session is not authenticated.");
            return Load();
        }

        static XElement Find(XDocument doc, ManagedObjectReference moRef)
        {
            XElement found = doc.Root.Descendants().FirstOrDefault(e => (String)e.Attribute("id") == moRef.Value);
            if (found == null)
                throw new ArgumentException("The object " + moRef.Value + " has already been deleted or has not been completely created");
            return found;
        }

        static ManagedObjectReference Ref(XElement e)
        {
            return new ManagedObjectReference { Value = (String)e.Attribute("id") };
        }

        ViewBase View(XElement e)
        {
            switch (e.Name.LocalName)
            {
                case "datacenter":
                    return new Datacenter { Client = this, MoRef = Ref(e), Name = (String)e.Attribute("name") };
                case "host":
                    return new HostSystem { Client = this, MoRef = Ref(e), Name = (String)e.Attribute("name") };
                case "vm":
                    return new VirtualMachine
                    {
                        Client = this,
                        MoRef = Ref(e),
                        Name = (String)e.Attribute("name"),
                        Config = Config(e, e.Elements("disk")),
                        Runtime = new VirtualMachineRuntimeInfo { Host = Ref(e.Parent) },
                        Snapshot = new VirtualMachineSnapshotInfo { RootSnapshotList = Tree(e) }
                    };
                default:
                    return new VirtualMachineSnapshot { Client = this, MoRef = Ref(e), Config = Config(e.Ancestors("vm").First(), e.Elements("disk")) };
            }
        }

        static VirtualMachineSnapshotTree[] Tree(XElement parent)
        {
            return parent.Elements("snapshot").Select(s => new VirtualMachineSnapshotTree { Name = (String)s.Attribute("name"), Snapshot = Ref(s), ChildSnapshotList = Tree(s) }).ToArray();
        }

        VirtualMachineConfigInfo Config(XElement vm, IEnumerable<XElement> disks)
        {
            return new VirtualMachineConfigInfo
            {
                GuestId = (String)vm.Attribute("guest"),
                ChangeTrackingEnabled = (bool)vm.Attribute("cbt"),
                Files = new VirtualMachineFileInfo { VmPathName = (String)vm.Attribute("vmx") },
                Hardware = new VirtualHardware { Device = disks.Select(Disk).ToArray() }
            };
        }

        VirtualDevice Disk(XElement disk)
        {
            String file = (String)disk.Attribute("file");
            String parent = (String)disk.Attribute("parent");
            return new VirtualDevice
            {
                Key = (int)disk.Attribute("key"),
                DeviceInfo = new Description { Summary = (new FileInfo(DatastorePath(file)).Length / 1024) + " KB" },
                Backing = new VirtualDiskFlatVer2BackingInfo
                {
                    FileName = file,
                    Datastore = DatastoreRef(file),
                    ChangeId = (String)disk.Attribute("changeid"),
                    Parent = parent == null ? null : new VirtualDiskFlatVer2BackingInfo { FileName = parent, Datastore = DatastoreRef(parent) }
                }
            };
        }

        static ManagedObjectReference DatastoreRef(String file)
        {
            return new ManagedObjectReference { Value = "datastore-" + file.Substring(1, file.IndexOf(']') - 1) };
        }

        static IEnumerable<String> BlockHashes(String file)
        {
            byte[] data = File.ReadAllBytes(file);
            using (MD5 md5 = MD5.Create())
            {
                for (int start = 0; start < data.Length; start += BlockSize)
                    yield return BitConverter.ToString(md5.ComputeHash(data, start, Math.Min(BlockSize, data.Length - start)));
            }
        }
    }
}
