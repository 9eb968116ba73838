// Stand-in for Windows PowerShell's engine (System.Management.Automation), which runs only on Windows.
// It holds the members that Vmware.getThumbprint calls; running a command or a script is not possible
// here, so each Invoke runs nothing and throws PlatformNotSupportedException.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Management.Automation.Runspaces;

namespace System.Management.Automation
{
    public class PSObject
    {
    }

    public class RunspaceInvoke
    {
        public RunspaceInvoke(Runspace runspace)
        {
        }

        public Collection<PSObject> Invoke(String script)
        {
            throw Runspace.NotSupported();
        }
    }
}

namespace System.Management.Automation.Runspaces
{
    public class RunspaceConfiguration
    {
        public static RunspaceConfiguration Create()
        {
            return new RunspaceConfiguration();
        }
    }

    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace(RunspaceConfiguration runspaceConfiguration)
        {
            return new Runspace();
        }
    }

    public class Runspace
    {
        /// <summary>
        /// Open and Close do nothing in this stub; PowerShell's Runspace.Open opens it for
        /// pipelines and Close releases it.
        /// </summary>
        public void Open()
        {
        }

        public void Close()
        {
        }

        public Pipeline CreatePipeline()
        {
            return new Pipeline();
        }

        internal static Exception NotSupported()
        {
            return new PlatformNotSupportedException("Windows PowerShell runs only on Windows: this stand-in runs no command or script.");
        }
    }

    public class Pipeline
    {
        public Pipeline()
        {
            Commands = new CommandCollection();
        }

        public CommandCollection Commands { get; private set; }

        public Collection<PSObject> Invoke()
        {
            throw Runspace.NotSupported();
        }
    }

    public class CommandCollection : Collection<Command>
    {
    }

    public class Command
    {
        /// <summary>
        /// The command name is dropped here, unlike PowerShell's Command, which keeps it as
        /// CommandText.
        /// </summary>
        public Command(String command)
        {
            Parameters = new CommandParameterCollection();
        }

        public CommandParameterCollection Parameters { get; private set; }
    }

    public class CommandParameterCollection : Collection<KeyValuePair<String, Object>>
    {
        public void Add(String name, Object value)
        {
            Add(new KeyValuePair<String, Object>(name, value));
        }
    }
}
