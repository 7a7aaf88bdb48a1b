// Stand-in for PowerShell (System.Management.Automation) in its use by ExSignLib.PSOperations: a
// remote runspace on an Exchange server that runs the management cmdlets. PowerShell is not
// served for .NET Framework 4.8 and Exchange can't be had here, so this runs just the cmdlets
// PSOperations calls against the Exchange stand-in of stubs/Microsoft.Exchange.WebServices (the
// folder named by EXCHANGE_STANDIN_STORE, default /var/lib/exchange-standin):
//   Get-ManagementRoleAssignment -Role R [-RoleAssignee U]  the lines of the file <store>/R
//   New-ManagementRoleAssignment -Role R -User U             adds U to <store>/R
//   Get-WebServicesVirtualDirectory                           Server and InternalUrl of <store>/server
// Any other command fails. The Exchange server answers on this machine (localhost or its name) and
// under its own name, and only when <store>/server exists.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Management.Automation.Runspaces;

namespace System.Management.Automation
{
    public enum AuthenticationMechanism { Default, Basic, Negotiate, Kerberos }

    public class RuntimeException : Exception
    {
        public RuntimeException(string message) : base(message)
        {
        }
    }

    public class PSPropertyInfo
    {
        internal PSPropertyInfo(object value)
        {
            Value = value;
        }

        public object Value { get; private set; }
    }

    public class PSPropertyCollection
    {
        private readonly Dictionary<string, object> values;

        internal PSPropertyCollection(Dictionary<string, object> values)
        {
            this.values = values;
        }

        public PSPropertyInfo this[string name]
        {
            get { return values.ContainsKey(name) ? new PSPropertyInfo(values[name]) : null; }
        }
    }

    public class PSObject
    {
        internal PSObject(Dictionary<string, object> values)
        {
            Properties = new PSPropertyCollection(values);
        }

        public PSPropertyCollection Properties { get; private set; }
    }

    public class PowerShell : IDisposable
    {
        private string command;
        private readonly Dictionary<string, object> parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        private PowerShell()
        {
        }

        public static PowerShell Create()
        {
            return new PowerShell();
        }

        public Runspace Runspace { get; set; }

        public PowerShell AddCommand(string cmdlet)
        {
            command = cmdlet;
            parameters.Clear();
            return this;
        }

        public PowerShell AddParameter(string parameterName, object value)
        {
            parameters[parameterName] = value;
            return this;
        }

        public Collection<PSObject> Invoke()
        {
            if (Runspace == null || Runspace.State != RunspaceState.Opened)
            {
                throw new InvalidOperationException("The runspace is not open.");
            }
            string store = Runspace.Store;
            string role = Path.Combine(store, parameters.ContainsKey("Role") ? parameters["Role"].ToString() : "");
            List<string> assignees = File.Exists(role) ? File.ReadAllLines(role).Select(l => l.Trim()).Where(l => l != "").ToList() : new List<string>();
            switch (command)
            {
                case "Get-ManagementRoleAssignment":
                    string assignee = parameters.ContainsKey("RoleAssignee") ? parameters["RoleAssignee"].ToString() : null;
                    return new Collection<PSObject>(assignees
                        .Where(a => assignee == null || string.Equals(a, assignee, StringComparison.OrdinalIgnoreCase))
                        .Select(a => Assignment(parameters["Role"].ToString(), a)).ToList());
                case "New-ManagementRoleAssignment":
                    string user = parameters["User"].ToString();
                    File.AppendAllText(role, user + Environment.NewLine);
                    return new Collection<PSObject> { Assignment(parameters["Role"].ToString(), user) };
                case "Get-WebServicesVirtualDirectory":
                    string server = File.ReadAllText(Path.Combine(store, "server")).Trim();
                    return new Collection<PSObject>
                    {
                        new PSObject(new Dictionary<string, object> { { "Server", server }, { "InternalUrl", new Uri("https://" + server + "/EWS/Exchange.asmx") } })
                    };
            }
            throw new RuntimeException("The term '" + command + "' is not recognized as the name of a cmdlet.");
        }

        private static PSObject Assignment(string role, string assignee)
        {
            return new PSObject(new Dictionary<string, object> { { "Name", role + "-" + assignee }, { "Role", role }, { "RoleAssignee", assignee } });
        }

        public void Dispose()
        {
        }
    }

    public class PSCredential
    {
        public PSCredential(string userName, Security.SecureString password)
        {
            UserName = userName;
        }

        public string UserName { get; private set; }
    }
}

namespace System.Management.Automation.Runspaces
{
    public enum RunspaceState { BeforeOpen, Opened, Closed }

    public class WSManConnectionInfo
    {
        public WSManConnectionInfo(Uri uri, string shellUri, PSCredential credential)
        {
            ConnectionUri = uri;
        }

        public Uri ConnectionUri { get; private set; }
        public AuthenticationMechanism AuthenticationMechanism { get; set; }
    }

    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace(WSManConnectionInfo connectionInfo)
        {
            return new Runspace(connectionInfo);
        }
    }

    public class Runspace : IDisposable
    {
        private readonly WSManConnectionInfo connectionInfo;

        internal Runspace(WSManConnectionInfo connectionInfo)
        {
            this.connectionInfo = connectionInfo;
            State = RunspaceState.BeforeOpen;
        }

        internal RunspaceState State { get; private set; }

        internal string Store
        {
            get { return Environment.GetEnvironmentVariable("EXCHANGE_STANDIN_STORE") ?? "/var/lib/exchange-standin"; }
        }

        public void Open()
        {
            string serverFile = Path.Combine(Store, "server");
            string host = connectionInfo.ConnectionUri.Host;
            if (!File.Exists(serverFile) || !new[] { "localhost", Environment.MachineName, File.ReadAllText(serverFile).Trim() }.Contains(host, StringComparer.OrdinalIgnoreCase))
            {
                throw new RuntimeException("Connecting to remote server " + host + " failed.");
            }
            State = RunspaceState.Opened;
        }

        public void Dispose()
        {
            State = RunspaceState.Closed;
        }
    }
}
