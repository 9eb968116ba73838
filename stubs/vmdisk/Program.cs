// Stand-in for the disk-transfer program that the library starts (vmdisk.exe; vmdisk6.5.exe for a 6.5 host),
// which is built on VMware's disk library and can't be had here. It logs in to the stand-in server
// (stubs/VMware.Vim) and copies a disk between its datastore and a local file:
//   -info -host H -user U -password P [-vm X] [-initex F] [-thumb T] -backup LOCAL [-incremental CHANGEFILE] VMDK
//   -clone LOCAL -host H -user U -password P VMDK
// -vm names the VM whose disk it is, as "moref=<id>" or "<vmx>?dcPath=<datacenter>&dsname=<datastore>".
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using VMware.Vim;

namespace VmdiskStandIn
{
    static class Program
    {
        static int Main(String[] args)
        {
            Dictionary<String, String> options = new Dictionary<String, String>();
            String vmdk = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "-info")
                    continue;
                if (args[i].StartsWith("-") && i + 1 < args.Length)
                    options[args[i]] = args[++i];
                else
                    vmdk = args[i];
            }

            try
            {
                VimClient client = new VimClient();
                client.Connect("https://" + options["-host"] + "/sdk");
                client.Login(options["-user"], options["-password"]);
                if (options.ContainsKey("-vm"))
                    FindVm(client, options["-vm"]);
                String disk = client.DatastorePath(vmdk);
                if (!File.Exists(disk))
                    throw new FileNotFoundException("No disk " + vmdk + " on " + options["-host"]);

                if (options.ContainsKey("-clone"))
                {
                    File.Copy(options["-clone"], disk, true);
                }
                else if (!options.ContainsKey("-incremental"))
                {
                    File.Copy(disk, options["-backup"], true);
                }
                else
                {
                    byte[] data = File.ReadAllBytes(disk);
                    String[] areas = File.ReadAllLines(options["-incremental"]);
                    using (FileStream backup = new FileStream(options["-backup"], FileMode.Open, FileAccess.Write))
                    {
                        foreach (String line in areas)
                        {
                            String[] area = line.Split(new char[] { '\t' }, StringSplitOptions.RemoveEmptyEntries);
                            backup.Position = long.Parse(area[0]);
                            backup.Write(data, int.Parse(area[0]), int.Parse(area[1]));
                        }
                    }
                    File.WriteAllText(Path.Combine(Path.GetDirectoryName(typeof(Program).Assembly.Location.Replace('\\', '/')), "Inc_stat.txt"), "Incremental backup done: " + areas.Length + " areas\n");
                }
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("vmdisk: " + e.Message);
                return 1;
            }
        }

        static void FindVm(VimClient client, String vm)
        {
            if (vm.StartsWith("moref="))
            {
                client.GetView(new ManagedObjectReference { Value = vm.Substring("moref=".Length) }, null);
                return;
            }

            String[] spec = vm.Split(new char[] { '?' }, 2);
            Dictionary<String, String> query = new Dictionary<String, String>(StringComparer.OrdinalIgnoreCase);
            foreach (String pair in spec[spec.Length - 1].Split('&'))
            {
                String[] field = pair.Split('=');
                if (field.Length == 2)
                    query[field[0]] = field[1];
            }
            if (spec.Length < 2 || !query.ContainsKey("dcPath") || !query.ContainsKey("dsname"))
                throw new ArgumentException("Malformed VM locator " + vm);

            client.GetView(new ManagedObjectReference { Value = "datastore-" + query["dsname"] }, null);
            NameValueCollection name = new NameValueCollection { { "name", query["dcPath"] } };
            foreach (EntityViewBase dc in client.FindEntityViews(typeof(Datacenter), null, name, null))
                if (client.FindEntityViews(typeof(VirtualMachine), dc.MoRef, null, null).Any(v => ((VirtualMachine)v).Config.Files.VmPathName == spec[0]))
                    return;
            throw new ArgumentException("No VM " + vm);
        }
    }
}
