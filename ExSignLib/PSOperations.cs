using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;

namespace ExSignLib
{
    /// <summary>
    /// Runs Exchange management cmdlets in a remote PowerShell session on this machine's Exchange
    /// server: the ApplicationImpersonation role that the Sent Items update needs, and the EWS
    /// server. Failures are logged in the log folder and give false or "".
    /// </summary>
    public class PSOperations : IDisposable
    {
        private const string ImpersonationRole = "ApplicationImpersonation";
        private readonly AuthenticationMechanism authentication;
        private readonly string logFolder;
        private Runspace runspace;

        public PSOperations(int authentication, string logFolder)
        {
            this.authentication = (AuthenticationMechanism)authentication;
            this.logFolder = logFolder;
        }

        /// <summary>
        /// Whether roleAssignee ("" for anyone) holds the ApplicationImpersonation role.
        /// </summary>
        public bool GetManagementRoleAssignment(string roleAssignee)
        {
            Collection<PSObject> result = Run("Get-ManagementRoleAssignment", "Role", ImpersonationRole, "RoleAssignee", roleAssignee == "" ? null : roleAssignee);
            return result != null && result.Count > 0;
        }

        /// <summary>
        /// Grants the ApplicationImpersonation role to user, under name when it is not "".
        /// </summary>
        public bool SetManagementRoleAssignment(string user, string name)
        {
            return Run("New-ManagementRoleAssignment", "Role", ImpersonationRole, "User", user, "Name", name == "" ? null : name) != null;
        }

        /// <summary>
        /// The host of the EWS virtual directory's internal URL, on server ("" for any).
        /// </summary>
        public string GetEWS(string server)
        {
            Collection<PSObject> result = Run("Get-WebServicesVirtualDirectory", "Server", server == "" ? null : server);
            object url = result?.FirstOrDefault()?.Properties["InternalUrl"]?.Value;
            return url == null ? "" : new Uri(url.ToString()).Host;
        }

        /// <summary>
        /// Runs one cmdlet with the parameters (name, value, ...) whose value is not null; null on
        /// failure.
        /// </summary>
        private Collection<PSObject> Run(string cmdlet, params object[] parameters)
        {
            try
            {
                if (runspace == null)
                {
                    WSManConnectionInfo connection = new WSManConnectionInfo(new Uri("http://" + Environment.MachineName + "/PowerShell/"),
                        "http://schemas.microsoft.com/powershell/Microsoft.Exchange", (PSCredential)null);
                    connection.AuthenticationMechanism = authentication;
                    runspace = RunspaceFactory.CreateRunspace(connection);
                    runspace.Open();
                }
                using (PowerShell shell = PowerShell.Create())
                {
                    shell.Runspace = runspace;
                    shell.AddCommand(cmdlet);
                    for (int i = 0; i + 1 < parameters.Length; i += 2)
                    {
                        if (parameters[i + 1] != null)
                        {
                            shell.AddParameter(parameters[i].ToString(), parameters[i + 1]);
                        }
                    }
                    return shell.Invoke();
                }
            }
            catch (Exception ex)
            {
                Log(cmdlet, ex.Message);
                Dispose();
                return null;
            }
        }

        private void Log(string source, string message)
        {
            try
            {
                Logging l = new Logging(string.Format("{0}\\PSOperations-{1}.csv", logFolder, DateTime.Now.ToString("dd-MMM-yyyy")), Logging.logType.strm_FILE);
                l.Log(Logging.actType.log_VERBOSE, source, message, Logging.resType.log_MAJOR);
                l.Close();
            }
            catch (Exception)
            {
            }
        }

        public void Dispose()
        {
            if (runspace != null)
            {
                runspace.Dispose();
                runspace = null;
            }
        }
    }
}
