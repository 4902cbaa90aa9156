/*
 * Holds the agent's settings. The CommandLine library fills them from command-line options first,
 * and LoadSettings then overwrites them from the local-machine registry key or, when that key has
 * no customer ID, from the app.config appSettings. SaveSettingsToRegistry writes the same values
 * back, and the load methods read them again, so both sides must agree on value names, on 1/0
 * integers for booleans and on passing the shared key and proxy password through
 * DataProtectionApiWrapper. LoadOnlyProxyAndHashSettingsIfExist reloads only the proxy, hashing
 * and interval values. CheckLicense decodes License and compares it with CustomerId, so it should
 * run after loading; Display logs the result.
 */
using System;
using CommandLine;
using CommandLine.Text;
using Microsoft.Win32;
using System.Configuration;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Security.Cryptography;
using System.Net.NetworkInformation;
using static Crypto;

namespace SydeRel
{
    /// <summary>
    /// The options available via command line
    /// </summary>
    public class Options
    {
        /// <summary>
        /// A plain switch: the parser sets it to true when -i or --Install is present and leaves it
        /// false otherwise.
        /// </summary>
        [Option('i', "Install", Required = false,
          HelpText = "Install the agent as a schedule task to the OS and start it.")]
        public bool Install { get; set; }

        [Option('n', "NoStart", Required = false,
          HelpText = "Process the parameters but don't start the agent.")]
        public bool NoStart { get; set; }


        [Option('v', "TestConnection", Required = false,
          HelpText = "Test the connection to Azure Monitor / Log Analytics via https.")]
        public bool Test { get; set; }

        /// <summary>
        /// Default = false only restates the bool default; the value matters to code that checks
        /// for another running instance of the agent.
        /// </summary>
        [Option('r', "RunAnyway", Required = false, Default = false,
          HelpText = "Starts the agent, even is it running in another process.")]
        public bool RunAnyway { get; set; }

        /// <summary>
        /// Only records the request; the registry write happens when a caller invokes
        /// SaveSettingsToRegistry, which persists every setting, not just the ones given on this
        /// command line.
        /// </summary>
        [Option('s', "StoreSettingsPermanent", Required = false,
          HelpText = "Save the given settings to the registry of this computer. This settings will be used if you start the agent without parameters. Settings in the registry will overwrite setting in the application config file.")]
        public bool StoreSettingsPermanent { get; set; }

        [Option('e', "End schedule task", Required = false,
          HelpText = "Stops the scheduled task if it currently running")]
        public bool EndScheduleTask { get; set; }

        [Option('g', "Start schedule task", Required = false,
          HelpText = "Starts the scheduled task if it is installed")]
        public bool StartScheduleTask { get; set; }

        /// <summary>
        /// Workspace ID; besides authenticating uploads, CheckLicense compares it
        /// case-insensitively with the workspace or domain named in the license.
        /// </summary>
        [Option('c', "CustomerId", Required = false,
          HelpText = "Enter the Workspace ID of the Azure Monitor / Log Analytic workspace.")]
        public string CustomerId { get; set; }

        /// <summary>
        /// Given here in plain text, but SaveSettingsToRegistry stores it only in encrypted form
        /// under the value name SharedKey-Encrypted.
        /// </summary>
        [Option('k', "SharedKey", Required = false,
          HelpText = "Enter the Primary or Secondary Key of the Azure Monitor / Log Analytic workspace.")]
        public string SharedKey { get; set; }

        /// <summary>
        /// Optional; LoadSettings keeps a non-empty value from here and only fills an empty one
        /// from the registry or app.config.
        /// </summary>
        [Option('l', "LicenseKey", Required = false,
          HelpText = "License key provided to switch off splash screen and work in the premium mode.")]
        public string License { get; set; }

        /// <summary>
        /// The empty-string default means LoadSettings' registry branch keeps "" when the registry
        /// has no AlternativeTenantName value.
        /// </summary>
        [Option('t', "AlternativeTenantName", Required = false, Default = "",
          HelpText = "The tenant name if it cannot be resolved from the RDAgent (can happen with installed language packs)")]
        public string AlternativeTenantName { get; set; }

        [Option('h', "AlternativeHostPoolName", Required = false, Default = "unknown",
          HelpText = "The hostpool name if it cannot be resolved from the RDAgent (can happen with installed language packs)")]
        public string AlternativeHostPoolName { get; set; }

        /// <summary>
        /// Saved as a registry DWORD, which LoadSettings casts straight back to int.
        /// </summary>
        [Option('u', "UpdateIntervalInSeconds", Required = false, Default = 60,
          HelpText = "Default is set to 60 seconds.")]
        public int UpdateIntervalInSeconds { get; set; }

        [Option("ProcessesIgnoreSystem", Required = false, Default = false,
          HelpText = "Don't upload data for system processes")]
        public bool ProcessesIgnoreSystem { get; set; }

        /// <summary>
        /// The count is in update intervals: with UpdateIntervalInSeconds = 60 and a value of 5,
        /// process data goes out roughly every 300 seconds.
        /// </summary>
        [Option("ProcessesUploadEach", Required = false, Default = 1,
          HelpText = "Default is set to 1. Upload process data each minute (or each UpdateIntervalInSeconds). Some visualizations may not work correctly.")]
        public int ProcessesUploadEach { get; set; }

        [Option("PerfDataUploadEach", Required = false, Default = 1,
          HelpText = "Default is set to 1. Upload performance data each minute (or each UpdateIntervalInSeconds). Some visualizations may not work correctly.")]
        public int PerfDataUploadEach { get; set; }

        [Option("UseUpn", Required = false, Default = false,
          HelpText = "If set, the agent sends the UPN instead of the logon name (if an UPN is available - will only work if UseHashesInsteadUserNames is false/not set.")]
        public bool UseUpn { get; set; }

        /// <summary>
        /// Persisted as 1 or 0 like every other boolean option here, since the loaders compare
        /// against 1 or "1".
        /// </summary>
        [Option('x', "UseHashesInsteadUserNames", Required = false, Default = false,
          HelpText = "If set, only hashed user names are send to Azure Monitor / Log Analytics.")]
        public bool UseHashesInsteadUserNames { get; set; }


        [Option('p', "UseProxy", Required = false, Default = false,
          HelpText = "If set, a proxy will be used to connect to Azure Monitor / Log Analytics.")]
        public bool UseProxy { get; set; }

        /// <summary>
        /// The default is host:port without a scheme, and it is only used when UseProxy is true.
        /// </summary>
        [Option("ProxyUri", Required = false, Default = "127.0.0.1:8088",
          HelpText = "If set, a proxy will be used to connect to Azure Monitor / Log Analytics.")]
        public string ProxyUri { get; set; }

        [Option("ProxyNeedAuthentication", Required = false, Default = false,
          HelpText = "If set, the engine will authenticate to a proxy with user name and password.")]
        public bool ProxyNeedAuthentication { get; set; }

        [Option("ProxyUserName", Required = false, Default = "ProxyUser",
          HelpText = "If set, the engine will authenticate to a proxy with user name and password.")]
        public string ProxyUserName { get; set; }

        /// <summary>
        /// Stored encrypted as ProxyPassword-Encrypted in the registry, but read in plain text from
        /// app.config.
        /// </summary>
        [Option("ProxyPassword", Required = false, Default = "ProxyPw",
          HelpText = "If set, the engine will authenticate to a proxy with user name and password.")]
        public string ProxyPassword { get; set; }

        /// <summary>
        /// A host-name suffix, not a full URL; it is kept as given, and nothing in this class adds
        /// a workspace ID to it.
        /// </summary>
        [Option("DataUploadEndpoint", Required = false, Default = "ods.opinsights.azure.com",
          HelpText = "Defines the URL postfix to upload data Azure Monitor / Log Analytics. Default for Azure Global is 'ods.opinsights.azure.com'. US government is 'ods.opinsights.azure.us'")]
        public string DataUploadEndpoint { get; set; }


        #region License / Distinct session users

        /// <summary>
        /// The user licenses
        /// </summary>
        internal AzureMonitorLicense AzureMonitorLicense = new AzureMonitorLicense();

        /// <summary>
        /// A list of distinct user connections to determine the license
        /// </summary>
        internal List<Tuple<string, DateTime>> DistinctUsers = new List<Tuple<string, DateTime>>();

        #endregion



        /// <summary>
        /// Static, so every Options instance writes to the same log file and shares one Verbose
        /// setting.
        /// </summary>
        private static LogWriter Log = new LogWriter("Azure Monitor for WVD - Agent.log");


        /// <summary>
        /// Registry path for local machine
        /// </summary>
        public string LocalRegistryPath = @"SOFTWARE\pririvo\Azure Monitor for EUC";

        /// <summary>
        /// The parser creates the instance through this constructor before it applies option
        /// values.
        /// </summary>
        public Options()
        {
            // Sets verbosity on the shared static writer, so it affects all logging from this
            // class from this point on.
            Log.Verbose = true;

        }





        /// <summary>
        /// Save the current parameter to the registry to use them without passing parameters
        /// </summary>
        public void SaveSettingsToRegistry()
        {
            // Write settings to registry
            try
            {
                // Opens the key for writing or creates it under HKEY_LOCAL_MACHINE, which normally
                // needs administrative rights; a failure throws into the catch below, so nothing
                // is written.
                using var key = Registry.LocalMachine.OpenSubKey(LocalRegistryPath, true) ?? Registry.LocalMachine.CreateSubKey(LocalRegistryPath, RegistryKeyPermissionCheck.ReadWriteSubTree);

                // Null strings are stored as "", because the registry cannot hold a null string
                // value.
                key?.SetValue("CustomerId", CustomerId ?? "");
                // The key is encrypted before storage; LoadSettings decrypts the value under this
                // exact name, so renaming it here breaks loading.
                key?.SetValue("SharedKey-Encrypted", DataProtectionApiWrapper.Encrypt(SharedKey ?? ""));
                key?.SetValue("DataUploadEndpoint", DataUploadEndpoint ?? "");
                key?.SetValue("AlternativeTenantName", AlternativeTenantName ?? "");
                key?.SetValue("AlternativeHostPoolName", AlternativeHostPoolName ?? "");
                // Integers are written as DWORD values, which the loaders read back through an
                // (int) cast.
                key?.SetValue("UpdateIntervalInSeconds", UpdateIntervalInSeconds);
                // Booleans become 1 or 0; the loaders treat only 1 as true.
                key?.SetValue("ProcessesIgnoreSystem", ProcessesIgnoreSystem ? 1 : 0);
                key?.SetValue("ProcessesUploadEach", ProcessesUploadEach);
                key?.SetValue("PerfDataUploadEach", PerfDataUploadEach);
                key?.SetValue("UseHashesInsteadUserNames", UseHashesInsteadUserNames ? 1 : 0);
                key?.SetValue("UseUpn", UseUpn ? 1 : 0);
                // Written in plain text, unlike the two secrets.
                key?.SetValue("License", License ?? "");

                key?.SetValue("UseProxy", UseProxy ? 1 : 0);
                key?.SetValue("ProxyUri", ProxyUri ?? "");
                key?.SetValue("ProxyNeedAuthentication", ProxyNeedAuthentication ? 1 : 0);
                key?.SetValue("ProxyUserName", ProxyUserName ?? "");
                // An empty password is still encrypted and stored, so a value always exists after
                // a save.
                key?.SetValue("ProxyPassword-Encrypted", DataProtectionApiWrapper.Encrypt(ProxyPassword ?? ""));
            }
            catch (Exception Exc)
            {
                // Errors are only logged; the caller cannot tell that nothing, or only some
                // values, were saved.
                Log.Error("Can't write configuration to registry: " + Exc.Message + "\n" + Exc.StackTrace);
            }
        }


        /// <summary>
        /// Load the saved registry data into the options
        /// </summary>
        public void LoadSettings()
        {
            // Check the registry for local machine and read and overwrite the values loaded from the config file
            try
            {
                // Read-only open; the result is null when the key does not exist, and the using
                // statement disposes it when the method returns.
                using var keyLocMachine = Registry.LocalMachine.OpenSubKey(LocalRegistryPath, false);
                // The fallback for CustomerId is the current property, so the registry branch is
                // also taken when the key exists without a CustomerId value but one was already
                // set, for example from the command line.
                if (keyLocMachine != null && !string.IsNullOrEmpty((string)keyLocMachine.GetValue("CustomerId", CustomerId)))
                {

                    Log.Info($"Reading configuration only from registry while {keyLocMachine}\\CustomerId exist");

                    // Every read below uses the current property as its fallback, so a value
                    // missing from the registry keeps what the command line or the option default
                    // gave.
                    CustomerId = (string)keyLocMachine.GetValue("CustomerId", CustomerId);
                    // Encrypting the current key as the fallback means that, when the value is
                    // missing, decrypting gives back the current SharedKey.
                    SharedKey = DataProtectionApiWrapper.Decrypt((string)keyLocMachine.GetValue("SharedKey-Encrypted", DataProtectionApiWrapper.Encrypt(SharedKey)));

                    AlternativeTenantName= (string)keyLocMachine.GetValue("AlternativeTenantName", AlternativeTenantName);
                    AlternativeHostPoolName = (string)keyLocMachine.GetValue("AlternativeHostPoolName", AlternativeHostPoolName);

                    // A value stored as a string rather than a DWORD makes this cast throw; the
                    // catch then leaves this and every later property with its earlier value.
                    UpdateIntervalInSeconds = (int)(keyLocMachine.GetValue("UpdateIntervalInSeconds", UpdateIntervalInSeconds) ?? UpdateIntervalInSeconds);
                    // Booleans come back as 1 or 0; any other stored number counts as false.
                    ProcessesIgnoreSystem = ((int)(keyLocMachine.GetValue("ProcessesIgnoreSystem", ProcessesIgnoreSystem ? 1 : 0) ?? 0) == 1);
                    ProcessesUploadEach = (int)(keyLocMachine.GetValue("ProcessesUploadEach", ProcessesUploadEach) ?? ProcessesUploadEach);
                    PerfDataUploadEach = (int)(keyLocMachine.GetValue("PerfDataUploadEach", PerfDataUploadEach) ?? PerfDataUploadEach);
                    UseHashesInsteadUserNames = ((int)(keyLocMachine.GetValue("UseHashesInsteadUserNames", UseHashesInsteadUserNames ? 1 : 0) ?? 0) == 1);
                    UseUpn = ((int)(keyLocMachine.GetValue("UseUpn", UseUpn ? 1 : 0) ?? 0) == 1);

                    UseProxy = ((int)(keyLocMachine.GetValue("UseProxy", UseProxy ? 1 : 0) ?? 0) == 1);
                    ProxyUri = (string)keyLocMachine.GetValue("ProxyUri", ProxyUri);
                    ProxyNeedAuthentication = ((int)(keyLocMachine.GetValue("ProxyNeedAuthentication", ProxyNeedAuthentication ? 1 : 0) ?? 0) == 1);
                    ProxyUserName = (string)keyLocMachine.GetValue("ProxyUserName", ProxyUserName);
                    // Same encrypt-as-fallback round trip as the shared key, so a missing value
                    // keeps the current password.
                    ProxyPassword = DataProtectionApiWrapper.Decrypt((string)keyLocMachine.GetValue("ProxyPassword-Encrypted", DataProtectionApiWrapper.Encrypt(ProxyPassword)));

                    DataUploadEndpoint = (string)keyLocMachine.GetValue("DataUploadEndpoint", DataUploadEndpoint);


                    // A license given on the command line takes precedence; only an empty one is
                    // filled from the registry.
                    if (string.IsNullOrEmpty(License))
                        License = (string)keyLocMachine.GetValue("License", License);
                    else
                        Log.Info("Using license string from command line");
                }
                else
                {
                    // Reached when the key is missing or neither it nor the current value has a
                    // CustomerId; every item falls back to the current value.
                    Log.Info("CustomerId from registry is not present. Loading all data from app settings");


                    CustomerId = GetConfigManagerItem("CustomerId", CustomerId);
                    // App.config holds the shared key in plain text under SharedKey, not the
                    // encrypted registry name.
                    SharedKey = GetConfigManagerItem("SharedKey", SharedKey);

                    AlternativeTenantName = AlternativeTenantName;
                    AlternativeHostPoolName = AlternativeHostPoolName;

                    // A non-numeric app setting makes int.Parse throw; the catch then leaves the
                    // properties after this one unchanged.
                    UpdateIntervalInSeconds = int.Parse(GetConfigManagerItem("UpdateIntervalInSeconds", UpdateIntervalInSeconds.ToString()));
                    // App settings store booleans as "1" or "0"; any other text, such as "true",
                    // counts as false.
                    ProcessesIgnoreSystem = (GetConfigManagerItem("ProcessesIgnoreSystem", ProcessesIgnoreSystem ? "1" : "0") == "1");
                    ProcessesUploadEach = int.Parse(GetConfigManagerItem("ProcessesUploadEach", ProcessesUploadEach.ToString()));
                    PerfDataUploadEach = int.Parse(GetConfigManagerItem("PerfDataUploadEach", PerfDataUploadEach.ToString()));
                    UseHashesInsteadUserNames = (GetConfigManagerItem("UseHashesInsteadUserNames", UseHashesInsteadUserNames ? "1" : "0") == "1");
                    UseUpn = (GetConfigManagerItem("UseUpn", UseUpn ? "1" : "0") == "1");

                    UseProxy = (GetConfigManagerItem("UseProxy", UseProxy ? "1" : "0") == "1");
                    ProxyUri = GetConfigManagerItem("ProxyUri", ProxyUri);
                    ProxyNeedAuthentication = (GetConfigManagerItem("ProxyNeedAuthentication", ProxyNeedAuthentication ? "1" : "0") == "1");
                    ProxyUserName = GetConfigManagerItem("ProxyUserName", ProxyUserName);
                    ProxyPassword = GetConfigManagerItem("ProxyPassword", ProxyPassword);

                    // Unlike the registry branch, this replaces a command-line license whenever
                    // app.config has a non-empty License.
                    License = GetConfigManagerItem("License", License);

                    DataUploadEndpoint = GetConfigManagerItem("DataUploadEndpoint", DataUploadEndpoint);
                }


                // Check for the license string
                if (string.IsNullOrEmpty(License))
                {
                    // Taken only when a key exists with a non-empty License value, so an empty
                    // registry entry cannot blank out the app.config fallback.
                    if (keyLocMachine != null && !string.IsNullOrEmpty((string)keyLocMachine.GetValue("License", "")))
                        License = (string)keyLocMachine.GetValue("License", "");

                    // Last resort; GetConfigManagerItem with a "" default leaves License empty
                    // when app.config has no entry either.
                    if (string.IsNullOrEmpty(License))
                        License = GetConfigManagerItem("License", "");
                }
                else
                    Log.Info("Using license string from command line");

            }
            catch (Exception Exc)
            {
                // Any failure above, such as a cast, a parse or decryption, ends loading early;
                // properties already assigned keep their new values.
                Log.Error("Can't read configuration from registry: " + Exc.Message + "\n" + Exc.StackTrace);
            }

        }


        /// <summary>
        /// Check the license key
        /// </summary>
        internal void CheckLicense()
        {
            // Fills AzureMonitorLicense from License; the fields logged and compared below come
            // from this call.
            AzureMonitorLicense.DecryptFromLicenseKey(License);

            Log.Info($"Setting license to: {AzureMonitorLicense.ValidTo} {AzureMonitorLicense.WorkspaceIdOrDomainName} {AzureMonitorLicense.UserCount} report to vendor for license measurement: {AzureMonitorLicense.ReportToVendor}");

            // A missing USERDNSDOMAIN variable becomes "", which only matches a license naming an
            // empty domain.
            var myDnsDomain = Environment.GetEnvironmentVariable("USERDNSDOMAIN") ?? "";
            // Marks the license as trial only when all four hold: it does not name "*", matches
            // neither CustomerId nor the DNS domain ignoring case, and its ValidTo is later than
            // now. For example, a license for "corp.local" on a machine in domain "CORP.LOCAL"
            // matches, so IsTrial is not set here.
            if ((AzureMonitorLicense.WorkspaceIdOrDomainName != "*") &&
                (string.Equals(CustomerId, AzureMonitorLicense.WorkspaceIdOrDomainName, StringComparison.CurrentCultureIgnoreCase) == false) &&
                (string.Equals(myDnsDomain, AzureMonitorLicense.WorkspaceIdOrDomainName, StringComparison.CurrentCultureIgnoreCase) == false) &&
                AzureMonitorLicense.ValidTo > DateTime.UtcNow)
            {
                // Only ever sets true; otherwise IsTrial keeps whatever DecryptFromLicenseKey
                // left.
                AzureMonitorLicense.IsTrial = true;
                Log.Warning($"The license key is invalid for the workspace or the domain. License is valid to {AzureMonitorLicense.WorkspaceIdOrDomainName}. Will work as a trial / community version for private (non-commerical) use.");
            }
        }


        /// <summary>
        /// Load the saved registry data into the options
        /// </summary>
        public void LoadOnlyProxyAndHashSettingsIfExist()
        {
            // Check the registry for local machine and read and overwrite the values loaded from the config file
            try
            {
                // Same key as LoadSettings, opened read-only.
                using var keyLocMachine = Registry.LocalMachine.OpenSubKey(LocalRegistryPath, false);
                // 3 acts as a missing-value marker: the registry branch needs a non-empty
                // CustomerId and an existing UseProxy value, since a saved UseProxy is always 0 or
                // 1. A UseProxy stored as a string makes the cast throw into the catch.
                if (keyLocMachine != null && !string.IsNullOrEmpty((string)keyLocMachine.GetValue("CustomerId", "")) &&
                    ((int)keyLocMachine.GetValue("UseProxy", 3) != 3))
                {
                    Log.Info($"Reading proxy, hash, interval settings from registry");

                    // Unlike LoadSettings, fallbacks here are fixed defaults, not current values,
                    // so a missing registry value resets the setting, for example the interval to
                    // 60.
                    UpdateIntervalInSeconds = (int)(keyLocMachine.GetValue("UpdateIntervalInSeconds", 60) ?? 60);
                    ProcessesIgnoreSystem = ((int)(keyLocMachine.GetValue("ProcessesIgnoreSystem", 0) ?? 0) == 1);
                    ProcessesUploadEach = (int)(keyLocMachine.GetValue("ProcessesUploadEach", 1) ?? 1);
                    PerfDataUploadEach = (int)(keyLocMachine.GetValue("PerfDataUploadEach", 1) ?? 1);
                    UseHashesInsteadUserNames = ((int)(keyLocMachine.GetValue("UseHashesInsteadUserNames", 0) ?? 0) == 1);
                    UseUpn = ((int)(keyLocMachine.GetValue("UseUpn", 0) ?? 0) == 1);

                    UseProxy = ((int)(keyLocMachine.GetValue("UseProxy", 0) ?? 0) == 1);
                    // A missing ProxyUri or ProxyUserName becomes "", discarding any value already
                    // set.
                    ProxyUri = (string)keyLocMachine.GetValue("ProxyUri", "");
                    ProxyNeedAuthentication = ((int)(keyLocMachine.GetValue("ProxyNeedAuthentication", 0) ?? 0) == 1);
                    ProxyUserName = (string)keyLocMachine.GetValue("ProxyUserName", "");
                    // Only the password keeps its current value when missing, through the same
                    // encrypt-then-decrypt fallback as in LoadSettings.
                    ProxyPassword = DataProtectionApiWrapper.Decrypt((string)keyLocMachine.GetValue("ProxyPassword-Encrypted", DataProtectionApiWrapper.Encrypt(ProxyPassword)));


                }
                else
                {

                    Log.Info($"Reading proxy, hash, interval settings from app settings");


                    // Fixed defaults again; only the proxy URI, user name and password below fall
                    // back to their current values. A non-numeric value throws into the catch.
                    UpdateIntervalInSeconds = int.Parse(GetConfigManagerItem("UpdateIntervalInSeconds", "60"));
                    ProcessesIgnoreSystem = (GetConfigManagerItem("ProcessesIgnoreSystem", "0") == "1");
                    ProcessesUploadEach = int.Parse(GetConfigManagerItem("ProcessesUploadEach", "1"));
                    PerfDataUploadEach = int.Parse(GetConfigManagerItem("PerfDataUploadEach", "1"));
                    UseHashesInsteadUserNames = (GetConfigManagerItem("UseHashesInsteadUserNames", "0") == "1");
                    UseUpn = (GetConfigManagerItem("UseUpn", "0") == "1");

                    UseProxy = (GetConfigManagerItem("UseProxy", "0") == "1");
                    ProxyUri = GetConfigManagerItem("ProxyUri", ProxyUri);
                    ProxyNeedAuthentication = (GetConfigManagerItem("ProxyNeedAuthentication", "0") == "1");
                    ProxyUserName = GetConfigManagerItem("ProxyUserName", ProxyUserName);
                    // CustomerId, SharedKey, License, the endpoint and the tenant and host pool
                    // names are not touched by either branch.
                    ProxyPassword = GetConfigManagerItem("ProxyPassword", ProxyPassword);

                }
            }
            catch (Exception Exc)
            {
                Log.Error("Can't read configuration from registry: " + Exc.Message + "\n" + Exc.StackTrace);
            }

        }


        /// <summary>
        /// Helper function to access an element of the .NET config file
        /// </summary>
        /// <param name="configManagerItemName"></param>
        /// <param name="configManagerItemDefault"></param>
        /// <returns></returns>
        private static string GetConfigManagerItem(string configManagerItemName, string configManagerItemDefault)
        {
            // Missing and empty settings are treated the same, so app.config cannot set a value to
            // "": the default wins.
            string retVal;
            if (string.IsNullOrEmpty(ConfigurationManager.AppSettings[configManagerItemName]))
            {
                // Logs each fallback, so a run without app.config writes one line per requested
                // item.
                Log.Info($"App.config doesn't contain a string for '{configManagerItemName}'. Using a default of '{configManagerItemDefault}'");
                retVal = configManagerItemDefault;
            }
            else
                retVal = ConfigurationManager.AppSettings[configManagerItemName];

            // Never null unless both the app setting is absent and the default passed in is null.
            return retVal;
        }


        /// <summary>
        /// Log the current configuration
        /// </summary>
        internal void Display()
        {
            // Call after loading and CheckLicense, since it reports the license fields and IsTrial
            // as they are at that moment.
            Log.Info("Current configuration: ");
            Log.Info("------------------------------------------------------------------------------------------------- ");
            Log.Info("CustomerId".PadRight(40) + CustomerId);
            // Only the length is logged, never the key; a null key prints "Length: " with nothing
            // after it.
            Log.Info("SharedKey".PadRight(40) + "Length: " + SharedKey?.Length);

            Log.Info("DataUploadEndpoint".PadRight(40) + DataUploadEndpoint);

            Log.Info("License for workspace/domain".PadRight(40) + AzureMonitorLicense?.WorkspaceIdOrDomainName);
            Log.Info("License valid to".PadRight(40) + AzureMonitorLicense?.ValidTo);
            Log.Info("License for distinct users".PadRight(40) + AzureMonitorLicense?.UserCount);
            Log.Info("License send metric for licensing".PadRight(40) + AzureMonitorLicense?.ReportToVendor);
            // Prints the negation of IsTrial, so a license that CheckLicense marked as trial shows
            // False here.
            Log.Info("License is valid".PadRight(40) + !AzureMonitorLicense?.IsTrial);

            Log.Info("AlternativeTenantName".PadRight(40) + AlternativeTenantName);
            Log.Info("AlternativeHostPoolName".PadRight(40) + AlternativeHostPoolName);

            Log.Info("UpdateIntervalInSeconds".PadRight(40) + UpdateIntervalInSeconds);
            Log.Info("ProcessesIgnoreSystem".PadRight(40) + ProcessesIgnoreSystem);
            Log.Info("ProcessesUploadEach".PadRight(40) + ProcessesUploadEach);
            Log.Info("PerfDataUploadEach".PadRight(40) + PerfDataUploadEach);

            Log.Info("UseHashesInsteadUserNames".PadRight(40) + UseHashesInsteadUserNames);
            Log.Info("UseUpn".PadRight(40) + UseUpn);

            Log.Info("UseProxy".PadRight(40) + UseProxy);
            Log.Info("ProxyUri".PadRight(40) + ProxyUri);
            Log.Info("ProxyNeedAuthentication".PadRight(40) + ProxyNeedAuthentication);
            Log.Info("ProxyUserName".PadRight(40) + ProxyUserName);
            // The proxy password is reported by length only, like the shared key.
            Log.Info("ProxyPassword".PadRight(40) + "Length: " + ProxyPassword?.Length + "\n");



            // Read without a null check, relying on the field initializer having created
            // AzureMonitorLicense.
            if (AzureMonitorLicense.IsTrial)
            {
                Log.Warning("\n\n\nThis version seems to be a community/test version of Azure Monitor for WVD. It's for testing or non-commercial use. We are offering a supported version for a low rate " +
                    "to our customers on a per-user per-month base (0.60 cents per distinct user per month). The supported versions additionally can be configured via command line parameters " +
                    "and store the secrets encrypted in the registry. Additionally, we have a Power BI template to use the data.\n" +
                    "Contact sales@agentvendor.example to get your quote.\n\n\n");
            }
        }


    }


    /// <summary>
    /// A serializable record of license use; Newtonsoft.Json writes its public fields, so the field
    /// names become the JSON keys.
    /// </summary>
    public class LicenseData
    {
        /// <summary>
        /// The hashed form of the identifier, the only form of it that reaches the JSON output.
        /// </summary>
        public string LicenseUsedByIdHashed;
        public string Product = "WVD.AzureMonitor";
        public string Host = "";
        /// <summary>
        /// Set at construction from UTC as year, a dot and the month without zero padding, so March
        /// gives the year followed by ".3".
        /// </summary>
        public string YearMonth = DateTime.UtcNow.Year + "." + DateTime.UtcNow.Month;

        /// <summary>
        /// Excluded from serialization, so the raw identifier stays in memory and only the hashed
        /// field is written.
        /// </summary>
        [JsonIgnore]
        public string LicenseUsedById = "";
    }
}
