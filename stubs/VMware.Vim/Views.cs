// Stand-in for the vSphere SDK (VMware.Vim): the views and data objects that src/Vmware.cs reads,
// with only the members that it uses. VimClient.cs beside this file serves them from a stand-in server.
using System;

namespace VMware.Vim
{
    public class ManagedObjectReference
    {
        public String Value { get; internal set; }
    }

    public class ViewBase
    {
        internal VimClient Client;
        public ManagedObjectReference MoRef { get; internal set; }
    }

    public class EntityViewBase : ViewBase
    {
        public String Name { get; internal set; }
    }

    public class Datacenter : EntityViewBase
    {
    }

    public class HostSystem : EntityViewBase
    {
    }

    public class DatastoreInfo
    {
        public String Name { get; internal set; }
    }

    public class Datastore : ViewBase
    {
        public DatastoreInfo Info { get; internal set; }
    }

    public class VirtualMachine : EntityViewBase
    {
        public VirtualMachineConfigInfo Config { get; internal set; }
        public VirtualMachineRuntimeInfo Runtime { get; internal set; }
        public VirtualMachineSnapshotInfo Snapshot { get; internal set; }

        public ManagedObjectReference CreateSnapshot(String name, String description, bool memory, bool quiesce)
        {
            // The description, memory and quiesce arguments are ignored, unlike the SDK, where
            // memory saves the VM's memory and quiesce quiesces the guest file systems.
            return Client.CreateSnapshot(MoRef, name);
        }

        public DiskChangeInfo QueryChangedDiskAreas(ManagedObjectReference snapshot, int deviceKey, long startOffset, String changeId)
        {
            // startOffset is ignored and every changed area comes back in one answer; the SDK's
            // call returns areas from startOffset on and may stop before the disk's end.
            return Client.QueryChangedDiskAreas(snapshot, deviceKey, changeId);
        }
    }

    public class VirtualMachineSnapshot : ViewBase
    {
        public VirtualMachineConfigInfo Config { get; internal set; }

        /// <summary>
        /// consolidate is ignored, so no disks are consolidated.
        /// </summary>
        public void RemoveSnapshot(bool removeChildren, bool? consolidate)
        {
            Client.RemoveSnapshot(MoRef, removeChildren);
        }
    }

    public class VirtualMachineRuntimeInfo
    {
        public ManagedObjectReference Host { get; internal set; }
    }

    public class VirtualMachineSnapshotInfo
    {
        public VirtualMachineSnapshotTree[] RootSnapshotList { get; internal set; }
    }

    public class VirtualMachineSnapshotTree
    {
        public String Name { get; internal set; }
        public ManagedObjectReference Snapshot { get; internal set; }
        public VirtualMachineSnapshotTree[] ChildSnapshotList { get; internal set; }
    }

    public class VirtualMachineConfigInfo
    {
        public String GuestId { get; internal set; }
        public bool? ChangeTrackingEnabled { get; internal set; }
        public VirtualMachineFileInfo Files { get; internal set; }
        public VirtualHardware Hardware { get; internal set; }
    }

    public class VirtualMachineFileInfo
    {
        public String VmPathName { get; internal set; }
    }

    public class VirtualHardware
    {
        public VirtualDevice[] Device { get; internal set; }
    }

    public class VirtualDevice
    {
        public int Key { get; internal set; }
        public Description DeviceInfo { get; internal set; }
        public VirtualDeviceBackingInfo Backing { get; internal set; }
    }

    public class Description
    {
        public String Summary { get; internal set; }
    }

    public class VirtualDeviceBackingInfo
    {
    }

    public class VirtualDeviceFileBackingInfo : VirtualDeviceBackingInfo
    {
        public String FileName { get; internal set; }
        public ManagedObjectReference Datastore { get; internal set; }
    }

    public class VirtualDiskFlatVer2BackingInfo : VirtualDeviceFileBackingInfo
    {
        public String ChangeId { get; internal set; }
        public VirtualDiskFlatVer2BackingInfo Parent { get; internal set; }
    }

    public class DiskChangeInfo
    {
        public DiskChangeExtent[] ChangedArea { get; internal set; }
    }

    public class DiskChangeExtent
    {
        public long Start { get; internal set; }
        public long Length { get; internal set; }
    }

    public class ServiceContent
    {
        public AboutInfo About { get; internal set; }
    }

    public class AboutInfo
    {
        public String Name { get; internal set; }
        public String Version { get; internal set; }
    }
}
