/*
 * Runs one pass of copying message details from ExSign into Exchange Sent Items over EWS, and also
 * holds the settings class and the Windows service installer. DoSync first loads every setting
 * from HKLM\SOFTWARE\ExSign into the shared oRegVal instance, then reads and resets the
 * TriggerSync value, and runs PerformRoutineSync only when SentItemsEnabled is set.
 * PerformRoutineSync stamps the UTC sync time in the registry, then walks each sender's message
 * ids and pushes each one to Exchange. Most helpers swallow their own exceptions and report
 * failure through a false or empty return. Only DoSync and PerformRoutineSync write to the
 * Application event log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Diagnostics;
using Microsoft.Win32;
using System.ComponentModel;
using System.Configuration.Install;
using Newtonsoft.Json;
using ExSignLib;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Exchange.WebServices.Data;

namespace ExSignService
{
    /// <summary>
    /// One SyncJob instance keeps its settings and its run guard across calls, so repeated DoSync
    /// calls on the same object share oRegVal and bSyncRun.
    /// </summary>
    public class SyncJob
    {
        /// <summary>
        /// Refilled by LoadRegistry at the start of every DoSync call, so registry edits take
        /// effect on the next pass.
        /// </summary>
        RegistryValues oRegVal = new RegistryValues();
        public const string APPREG = @"SOFTWARE\ExSign";
        /// <summary>
        /// Returns an empty string when decryption throws, so a bad or missing ciphertext becomes
        /// an empty password rather than a failed load. The salt passed in is the matching user
        /// name.
        /// </summary>
        private static string DecStr(string encString, string encSalt)
        {
            string Result = string.Empty;
            try
            {
                Result = CryptoHelper.Decrypt(encString, encSalt);
            }
            catch
            {
            }
            return Result;
        }

        /// <summary>
        /// Cleared while PerformRoutineSync's sender loop runs and set again afterwards, so a call
        /// that finds it false skips the sync work for that pass.
        /// </summary>
        private bool bSyncRun = true;
        /// <summary>
        /// Takes an object parameter that it never uses, which matches a timer-callback signature.
        /// The order matters: settings must be loaded before the schedule check and the
        /// SentItemsEnabled test read oRegVal.
        /// </summary>
        public void DoSync(object stateObject)
        {
            bool isTimeForRoutineSync = false;

            if (!LoadRegistry())
            {
                LogEvent("Unable to load configurations.", EventLogEntryType.Information);
                return;
            }
            // GetSyncSchedules returns false only if the registry key can't be opened or read. In
            // that case nothing syncs and an information entry is logged.
            if (GetSyncSchedules(ref isTimeForRoutineSync))
            {
                if (oRegVal.SentItemsEnabled && isTimeForRoutineSync)
                {
                    PerformRoutineSync();
                }
            }
            else
            {
                LogEvent("Unable to get schedule times.", EventLogEntryType.Information);
            }
        }

        //Updates the Sent Items of every pending sender.
        private bool PerformRoutineSync()
        {
            bool returnVal = false;

            // The returned timestamp string is not used here.
            GetLastAttributeSyncTime();

            if (IsValidLicense())
            {
                //Set sync time in registry
                SetAttributeSyncTime();

                // The flag is tested and cleared in two separate steps, so it is not an atomic
                // lock.
                if (bSyncRun)
                {
                    bSyncRun = false;
                    // A failure is logged and ends this pass only; the guard is reset either way,
                    // so the next tick syncs again.
                    try
                    {
                        // Both senders and message ids come from ExSign, and the message details
                        // come back as JSON text that is deserialized into SentMsgData.
                        ExSign oExSign = new ExSign();
                        //Get Senders
                        List<string> oSender = oExSign.GetMsgSenders();
                        // One EWS wrapper per pass, built with the decrypted Exchange admin
                        // credentials that LoadRegistry read.
                        EWSWrapper oEWS = new EWSWrapper(oRegVal.ExchangeAdmin, oRegVal.ExchangeAdminPwd);
                        for (int i = 0; i < oSender.Count; i++)
                        {
                            List<string> oAllMsgIds = oExSign.GetMsgIds(oSender[i]);
                            for (int y = 0; y < oAllMsgIds.Count; y++)
                            {
                                SentMsgData oSentMsgData = JsonConvert.DeserializeObject<SentMsgData>(oExSign.GetMsgIdDetails(oAllMsgIds[y]));
                                // Passes the configured EWS URL and the SentItemsCopy flag. Only
                                // when Exchange reports success is the message id reported back to
                                // ExSign through UpdateSentMsg.
                                bool isUpdateSuccess = oEWS.UpdateSentMsg(oSender[i], oSentMsgData, oRegVal.EWS, oRegVal.SentItemsCopy, true, Microsoft.Exchange.WebServices.Data.ExchangeVersion.Exchange2013_SP1);
                                if (isUpdateSuccess)
                                {                                            //Calls for updation
                                    oExSign.UpdateSentMsg(oSentMsgData.MsgId);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // An exception from any sender or message ends the whole remaining loop
                        // for this pass. Only the message text is logged.
                        LogEvent(ex.Message, EventLogEntryType.Error);
                    }
                    bSyncRun = true;
                }

            }
            else
            {
                LogEvent("Your license does not allow to perform syncing, check log files for further details.", EventLogEntryType.Information);
            }
            return returnVal;
        }

        //Set last sync time in registry.
        private bool SetAttributeSyncTime()
        {
            bool returnVal = false;
            try
            {
                // Opens the key writable. If the key is missing, OpenSubKey returns null, SetValue
                // throws, and the method returns false.
                RegistryKey HKLM = Registry.LocalMachine;

                RegistryKey RegKeyHKLM_Software = HKLM.OpenSubKey(APPREG, true);

                DateTime CurrentTime = DateTime.UtcNow;
                // A 14-digit UTC stamp, year first down to seconds, so the stored strings sort in
                // time order.
                string SyncDate = CurrentTime.ToString("yyyyMMddHHmmss");
                RegKeyHKLM_Software.SetValue("SyncDate", SyncDate, RegistryValueKind.String);
                RegKeyHKLM_Software.Close();
                HKLM.Close();
                returnVal = true;
            }
            catch { }
            return returnVal;
        }

        private bool IsValidLicense()
        {
            return (true);
        }

        //Get last sync time from registry.
        private string GetLastAttributeSyncTime()
        {
            string returnVal = "";

            try
            {
                RegistryKey HKLM = Registry.LocalMachine;
                RegistryKey regKeyAppRoot = HKLM.OpenSubKey(APPREG);
                // Convert.ToString of a missing value gives an empty string. A missing key throws
                // inside the try and also yields an empty string.
                returnVal = Convert.ToString(regKeyAppRoot.GetValue("SyncDate"));
                regKeyAppRoot.Close();
                HKLM.Close();
            }
            catch { }
            return returnVal;
        }

        //Read sync trigger from registry
        private bool GetSyncSchedules(ref bool isTimeForRoutineSync)
        {
            bool returnVal = false;
            isTimeForRoutineSync = false;

            try
            {
                RegistryKey HKLM = Registry.LocalMachine;
                RegistryKey regKeyAppRoot = HKLM.OpenSubKey(APPREG, true);

                try
                {
                    // The default of 0 covers an absent value. A DWORD 1 or a string "1" both give
                    // "1" after ToString.
                    string IsTriggerSync = regKeyAppRoot.GetValue("TriggerSync", 0).ToString(); //Return Zero if no value
                    isTimeForRoutineSync = IsTriggerSync.Equals("1");
                    // Written back as 0 on every successful read, so a set trigger is consumed by
                    // one call.
                    regKeyAppRoot.SetValue("TriggerSync", 0);
                    if (!isTimeForRoutineSync)
                    {
                        isTimeForRoutineSync = true;
                    }

                    // Reached only if reading and resetting TriggerSync both succeeded. Close is
                    // still reached when the inner try fails, because its catch is empty.
                    returnVal = true;
                }
                catch { }
                regKeyAppRoot.Close();
                HKLM.Close();
            }
            catch { }
            return returnVal;
        }

        //Load Registry
        private bool LoadRegistry()
        {
            // Any required value that is missing makes GetValue return null, and the following
            // ToString throws. The outer catch then turns that into a false return, leaving
            // oRegVal partly updated.
            try
            {
                RegistryKey rkLocalMachine = Registry.LocalMachine;

                RegistryKey RegKeyHKLM_Software = rkLocalMachine.OpenSubKey(APPREG);

                oRegVal.ReleaseDate = RegKeyHKLM_Software.GetValue("ReleaseDate").ToString();
                oRegVal.GUID = RegKeyHKLM_Software.GetValue("InstallGUID").ToString();
                oRegVal.LogPath = RegKeyHKLM_Software.GetValue("LogFolder").ToString();
                oRegVal.LogType = RegKeyHKLM_Software.GetValue("LogType").ToString();

                oRegVal.InstallationPath = RegKeyHKLM_Software.GetValue("InstallPath").ToString();

                // An empty InstallGUID means the install has not been identified yet. A fresh GUID
                // is generated and written back, so this branch runs once per machine unless the
                // value is cleared.
                if (oRegVal.GUID == "")
                {
                    RegistryKey lHKLM = Registry.LocalMachine;
                    RegistryKey lRegKeyHKLM_Software = lHKLM.OpenSubKey(APPREG, true);
                    Guid guid = Guid.NewGuid();
                    oRegVal.GUID = Convert.ToString(guid);
                    lRegKeyHKLM_Software.SetValue("InstallGUID", oRegVal.GUID);
                    String myHostName = System.Environment.MachineName;
                    String myLocalIP = "";
                    // Keeps only IPv4 addresses. The loop overwrites myLocalIP each time, so the
                    // last IPv4 address listed wins, and the string stays empty if there is none.
                    foreach (IPAddress ip in Dns.GetHostAddresses(Dns.GetHostName()).Where(ip => ip.AddressFamily == AddressFamily.InterNetwork))
                    {
                        myLocalIP = Convert.ToString(ip);
                    }
                    try
                    {
                        // Creates a COM object by its class id and registers the new GUID with a
                        // "hostname:ip" string. Any COM or registration failure is ignored, so the
                        // load continues.
                        ElvoTra.Licensing licensing = (ElvoTra.Licensing)Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid("A5EF13B3-FE8D-4D37-A495-DFF3915C4416")));
                        Convert.ToBoolean(licensing.SetLicenseKey(oRegVal.GUID, String.Format("{0}:{1}", myHostName, myLocalIP), "Demo", ""));
                    }
                    catch (Exception)
                    {
                    }
                    lRegKeyHKLM_Software.Close();
                    lHKLM.Close();
                }

                oRegVal.SourceDC = RegKeyHKLM_Software.GetValue("Domain").ToString();
                oRegVal.SourceDCadmin = RegKeyHKLM_Software.GetValue("Username").ToString();
                // The stored password is decrypted with the user name as salt. A decryption
                // failure leaves it empty instead of failing the load.
                oRegVal.SourceDCadminPwd = DecStr(RegKeyHKLM_Software.GetValue("Password").ToString(), oRegVal.SourceDCadmin);
                // Convert.ToBoolean accepts a DWORD, where 1 gives true and 0 gives false, and
                // null gives false. A string such as "1" throws, and the catch then sets false. A
                // string must read "True" or "False" to be honoured.
                try { oRegVal.SentItemsEnabled = Convert.ToBoolean(RegKeyHKLM_Software.GetValue("SentItemsEnabled")); }
                catch (Exception) { oRegVal.SentItemsEnabled = false; }
                try { oRegVal.SentItemsCopy = Convert.ToBoolean(RegKeyHKLM_Software.GetValue("SentItemsCopy")); }
                catch (Exception) { oRegVal.SentItemsCopy = false; }
                oRegVal.EWS = RegKeyHKLM_Software.GetValue("EWS").ToString();
                oRegVal.ExchangeAdmin = RegKeyHKLM_Software.GetValue("AdminUsername").ToString();
                oRegVal.ExchangeAdminPwd = DecStr(RegKeyHKLM_Software.GetValue("AdminPassword").ToString(), oRegVal.ExchangeAdmin);
                RegKeyHKLM_Software.Close();
                rkLocalMachine.Close();
                // Any log type outside "0", "1" and "2", including an empty string, falls back to
                // "0".
                if (oRegVal.LogType != "0" && oRegVal.LogType != "1" && oRegVal.LogType != "2")
                {
                    oRegVal.LogType = "0";
                }
                return true;
            }
            catch (Exception) { return false; }
        }

        //Logs event in event viewer (Windows).
        private void LogEvent(string logMessage, EventLogEntryType entryType)
        {
            try
            {
                // Errors while writing the entry, such as an unregistered source, are swallowed,
                // so logging never stops a sync pass.
                EventLog oEventLog = new EventLog();
                oEventLog.Source = "ExSignService";
                oEventLog.Log = "Application";
                oEventLog.WriteEntry(logMessage, entryType);
                oEventLog.Dispose();
            }
            catch { }
        }
    }

    /// <summary>
    /// A plain settings holder whose strings start empty and whose flags start false. LoadRegistry
    /// fills it, and the sync methods read from it.
    /// </summary>
    public class RegistryValues
    {
        private string szReleaseDate = "";
        private string szInstallationPath = "";
        private string szGUID = "";
        private string szSourceDC = "";
        private string szSourceDCadmin = "";
        private string szSourceDCadminPwd = "";
        private string szEWS = "";
        private string szExchangeAdmin = "";
        private string szExchangeAdminPwd = "";
        private string szLogType = "";
        private string szLogPath = "";
        private bool bSentItemsEnabled = false;
        private bool bSentItemsCopy = false;
        public string GUID
        {
            get { return szGUID; }
            set { szGUID = value; }
        }
        public string EWS
        {
            get { return szEWS; }
            set { szEWS = value; }
        }

        public string ReleaseDate
        {
            get { return szReleaseDate; }
            set { szReleaseDate = value; }
        }
        public string InstallationPath
        {
            get { return szInstallationPath; }
            set { szInstallationPath = value; }
        }
        public string SourceDC
        {
            get { return szSourceDC; }
            set { szSourceDC = value; }
        }
        public string SourceDCadmin
        {
            get { return szSourceDCadmin; }
            set { szSourceDCadmin = value; }
        }
        public string SourceDCadminPwd
        {
            get { return szSourceDCadminPwd; }
            set { szSourceDCadminPwd = value; }
        }
        public bool SentItemsEnabled
        {
            get { return bSentItemsEnabled; }
            set { bSentItemsEnabled = value; }
        }
        public bool SentItemsCopy
        {
            get { return bSentItemsCopy; }
            set { bSentItemsCopy = value; }
        }
        public string ExchangeAdmin
        {
            get { return szExchangeAdmin; }
            set { szExchangeAdmin = value; }
        }
        public string ExchangeAdminPwd
        {
            get { return szExchangeAdminPwd; }
            set { szExchangeAdminPwd = value; }
        }
        public string LogType
        {
            get { return szLogType; }
            set { szLogType = value; }
        }
        public string LogPath
        {
            get { return szLogPath; }
            set { szLogPath = value; }
        }
    }

    /// <summary>
    /// Marked with RunInstaller so the install tooling picks up this class. It registers the
    /// service to run as LocalSystem and to start automatically with Windows.
    /// </summary>
    [RunInstaller(true)]
    public class SyncJobInstaller : Installer
    {
        private ServiceProcessInstaller processInstaller;
        private ServiceInstaller serviceInstaller;

        public SyncJobInstaller()
        {
            processInstaller = new ServiceProcessInstaller();
            serviceInstaller = new ServiceInstaller();

            //set the privileges
            processInstaller.Account = ServiceAccount.LocalSystem;

            serviceInstaller.StartType = ServiceStartMode.Automatic;
            // The name the service controller uses to identify the service. The event log source
            // in LogEvent uses the same string.
            serviceInstaller.ServiceName = "ExSignService";
            serviceInstaller.DisplayName = "ExSign Sent Items Update Service";
            serviceInstaller.Description = "This service updates Sent Items folder with appropriate signature and disclaimer.";


            Installers.Add(serviceInstaller);
            Installers.Add(processInstaller);
        }
    }
}
