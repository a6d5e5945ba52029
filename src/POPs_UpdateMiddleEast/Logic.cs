/*
 * Drives the version update in two stages. CheckForUpdate_Process checks the local license, works
 * out LocalVersion, LastVersion and the sorted VersionRange from the server's version XML, and
 * reports the new features through Success. Update_Process relies on that state. It checks the
 * license online, then downloads each per-version zip in turn; after each download request it
 * blocks on executionBlock until the HTTP helper signals completion. On a server machine it then
 * extracts and runs the SQL scripts with sqlcmd. Finally it writes the new version to the POS
 * table, posts an update log over REST and launches the runner with a per-version flag. Progress
 * reaches the UI only through the events, with lastP2 carrying the running overall percentage.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using C1.C1Zip;
using POPs_UpdateMiddleEast.Classes;
using POPsMiddleEast_Certify.Helper;
using ZENMETOR.Util;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Net;
using System.Reflection;
using System.Windows;
using RegistrationHelpers.Models;
using POPsAPI.Helper;

namespace POPs_UpdateMiddleEast
{
    class Logic
    {
        //POPsUpdate
        const string ShareName = "PopsUpdate";
        /// <summary>
        /// Created in Init from the HTTP credentials that App decrypted; its progress, completion
        /// and error events are hooked only once, in Update_Process.
        /// </summary>
        HTTP_Helper downloadManager;
        /// <summary>
        /// Parsed from the versions XML that the server returns during Init; each
        /// version-capability check below asks this object.
        /// </summary>
        VersionXML versionXml;

        //versions
        int LocalVersion = 0;
        int LastVersion = 0;
        /// <summary>
        /// Holds the versions to apply, ascending. It is set only by CheckForUpdate_Process, so
        /// Update_Process must run after it; the last element is taken as the target version.
        /// </summary>
        int[] VersionRange;

        /// <summary>
        /// Lets Init run lazily, once per instance, whichever process method runs first.
        /// </summary>
        bool init;
        /// <summary>
        /// Stops a repeated Update_Process call from attaching the download handlers again, which
        /// would make every event fire twice.
        /// </summary>
        bool eventSubscribed;
        /// <summary>
        /// Makes the download helper behave synchronously: each download is preceded by Reset and
        /// followed by WaitOne, and the DownloadDataComplete handler calls Set.
        /// </summary>
        ManualResetEvent executionBlock = new ManualResetEvent(false);
        /// <summary>
        /// Captured so the DownloadError handler, which runs outside this flow, can abort the
        /// thread that is blocked in WaitOne.
        /// </summary>
        Thread updateThread;

        public enum SuccessHandler
        {
            UpgradeExpDate,
            UpdateStart,
            CheckForUpdateStart,
            UpdateFound,
            UpdateInstalled,
            SQLApplied,
            MEA_WorkDone
        }

        public enum ErrorHandler
        {
            POSGLOBALNotFound,
            UpdateNotFound,
            LicenseNotFound,
            LicenseCannotMakeUpdate,
            LicneseCheckUnknownError,
            UnknownError,
            NotRegistered
        }

        /// <summary>
        /// The last overall percentage sent through UpdateStatus; the per-version steps add to it,
        /// so each phase continues from the previous value.
        /// </summary>
        double lastP2 = 0;

        /// <summary>
        /// The object payload is null or context data: the download error for UnknownError, or for
        /// Success the expiry data or a string array.
        /// </summary>
        public event Action<ErrorHandler, object> Error;
        public event Action<SuccessHandler, object> Success;
        public event Action<double, double> ProgressChanged;
        public event Action<string> StatusChanged;
        UpdateLog updateLog = new UpdateLog();
        

        //init the HTTP server 
        public void Init()
        {
            // Makes network calls to fetch the versions XML, so a connection failure surfaces
            // here, inside the caller's try block.
            downloadManager = new HTTP_Helper(App.HTTP_SERVER, App.HTTP_USERNAME, App.HTTP_PASSWORD);
            versionXml = new VersionXML(downloadManager.GetVersionsXML());

            init = true;
        }

        public void CheckForUpdate_Process()
        {
            try
            {
                if (Success != null)
                    Success(SuccessHandler.CheckForUpdateStart, null);

                if (!init) Init();

                //check license
                if (!CheckPOPsLicense())
                {
                    if (Error != null)
                        Error(ErrorHandler.NotRegistered, null);
                    return;
                }

                //get local version as int
                LocalVersion = GetFromVersion();

                //get last version from xml file
                LastVersion = GetLastVersion();

                // Versions are sorted after retrieval so that downloads and SQL scripts are
                // applied oldest first.
                VersionRange = versionXml.GetAllVersionsBetween(LocalVersion, LastVersion);

                VersionRange = VersionRange.OrderBy(i => i).ToArray();

                // When both versions are equal, the range is reduced to that single version, so
                // the same version can be reinstalled and its features are still listed; a local
                // version newer than the server's is reported as UpdateNotFound.
                if (LastVersion == LocalVersion)
                {
                    VersionRange = new int[] { LastVersion };
                }
                else if (LocalVersion > LastVersion)
                {
                    if (Error != null)
                        Error(ErrorHandler.UpdateNotFound, null);
                    return;
                }


                //get features string
                StringBuilder sb = new StringBuilder();
                // Every version in the range adds its features with a "*  " prefix; the
                // UpdateFound payload is { LastVersion, feature text }.
                foreach (var v in VersionRange)
                {
                    var features = versionXml.GetVersionFeatures(v);
                    foreach (var f in features)
                    {
                        sb.AppendLine("*  " + f);
                    }
                }

                if (Success != null)
                    Success(SuccessHandler.UpdateFound, new string[] { LastVersion.ToString(), sb.ToString() });

            }
            catch
            {
                // Any failure, including a network error inside Init, is reported only as
                // UnknownError, with no details.
                if (Error != null)
                    Error(ErrorHandler.UnknownError, null);
            }
        }

        //finally start the update task
        public void Update_Process()
        {
            try
            {
                // Used to stamp the update start and end times; if this zone is not installed,
                // FindSystemTimeZoneById throws and the update ends with UnknownError.
                var arabianTimeZone = TimeZoneInfo.FindSystemTimeZoneById("Arabian Standard Time");
                // Update_Process is expected to run on its own worker thread, because
                // DownloadError aborts this captured thread.
                updateThread = Thread.CurrentThread;

                string dbName = "POPSR";

                string serverInstance = App.GetServerIP();
                int overallPercentage = 0;

                // The check runs before any download or license call, so a machine without
                // POSGlobal.ini fails fast.
                if (string.IsNullOrEmpty(serverInstance))
                {
                    if (Error != null)
                        Error(ErrorHandler.POSGLOBALNotFound, null);
                    return;
                }

                if (Success != null)
                    Success(SuccessHandler.UpdateStart, null);

                if (!init) Init();

                if (!eventSubscribed)
                {
                    // Download progress updates only the first (per-file) value; the overall value
                    // stays at lastP2.
                    downloadManager.DownloadProgress += (p) =>
                    {
                        UpdateStatus(p);
                    };
                    downloadManager.DownloadDataComplete += () =>
                    {
                        executionBlock.Set();
                    };
                    // Reports the error, then aborts the blocked worker; the ThreadAbortException
                    // this raises is swallowed by the catch at the end, and the finally block
                    // still clears isRunning.
                    downloadManager.DownloadError += (e) =>
                    {
                        if (Error != null)
                            Error(ErrorHandler.UnknownError, e);
                        updateThread.Abort();
                    };
                    eventSubscribed = true;
                }

                //check the license
                UpdateStatus(5, 0, "Fetch License Information...");

                try
                {
                    // Gives the activation helper delegates for database reads and writes, so the
                    // license lookup below can query the local database.
                    ActiviationHelper.Init(Models.Enum.PosTypeEnum.POPsRestaraunt, s => clsDBProcess.DBSelect(s, true), s => clsDBProcess.DBExec(s, true));

                    var info = ActiviationHelper.GetInfo();

                    if (info == null)
                    {
                        if (Error != null)
                            Error(ErrorHandler.LicenseNotFound, null);
                        return;
                    }

                    // The online check uses only the product key from the local registration.
                    POPsAuthService.Models.POPsPostBack canUpgrade = REST_Helper.CanUpgrade(new POPsAuthService.Models.POPsData()
                    {
                        productKey = info.Product_Key
                    });

                    // On success, the license type is stored locally and UserData is passed on as
                    // the subscription end date; it is also parsed into the update log.
                    if (canUpgrade.Pass)
                    {
                        ActiviationHelper.WriteLicenseType(canUpgrade.LicenseType);

                        if (Success != null)
                            Success(SuccessHandler.UpgradeExpDate, canUpgrade.UserData);
                        updateLog.UpgradeEnd = clsUtil.str2datetime(canUpgrade.UserData?.ToString());
                    }
                    else
                    {
                        // FailedCode 999 means the check itself failed; any other failure means
                        // the license does not allow an upgrade.
                        var code = canUpgrade.FailedCode;
                        int tcode = 999;
                        if (code != null && code == tcode)
                        {
                            if (Error != null)
                                Error(ErrorHandler.LicneseCheckUnknownError, null);
                            return;
                        }

                        if (!canUpgrade.Pass)
                        {
                            if (Error != null)
                                Error(ErrorHandler.LicenseCannotMakeUpdate, null);
                            return;
                        }
                    }
                }
                catch (Exception ex)
                {
                    throw ex;
                }

                // The temp folder is wiped and recreated because the SQL extraction below scans
                // every file in it, so leftover zips from an earlier run would otherwise be
                // extracted again.
                UpdateStatus(10, 5, "Preparing for download...");
                if (Directory.Exists(PathHelper.GetUpdateTempPath()))
                {
                    Directory.Delete(PathHelper.GetUpdateTempPath(), true);
                }

                Directory.CreateDirectory(PathHelper.GetUpdateTempPath());

                //download files for all updates if any

                if(MainWindow.customVersionUpdateByNewForm == null ||
                        MainWindow.customVersionUpdateByNewForm.AppFiles == true)
                {
                    // A null custom form means a full update; otherwise its flags select which
                    // parts are downloaded and applied.
                    overallPercentage = 15;
                    UpdateStatus(0, overallPercentage, "Downloading Additional Files...");

                    updateLog.UpdateStart = TimeZoneInfo.ConvertTime(DateTime.Now, arabianTimeZone);

                    foreach (var version in VersionRange)
                    {
                        //check if file system files has changed
                        if (versionXml.IsVersionHasFiles(version))
                        {
                            executionBlock.Reset();
                            downloadManager.Download_FilesZip(version, PathHelper.GetTempPathZip_Files(version));
                            executionBlock.WaitOne();
                        }

                        // Each version adds 5 / VersionRange.Length, so a phase advances by 5 in
                        // total; for example, with 4 versions 15 goes 16.25, 17.5, 18.75, 20,
                        // which matches the next phase's starting value.
                        UpdateStatus(0, lastP2 + (5.0 / VersionRange.Length));
                    }
                }

                //download files for all updates contain sql
                if (MainWindow.customVersionUpdateByNewForm == null ||
                        MainWindow.customVersionUpdateByNewForm.DBSchema == true ||
                        MainWindow.customVersionUpdateByNewForm.DBData == true)
                {
                    // SQL packages are fetched only on the server machine; clients never download
                    // or apply database changes.
                    if (App.IsServer)
                    {
                        overallPercentage = 20;
                        UpdateStatus(0, overallPercentage, "Downloading Database Update ...");
                        foreach (var version in VersionRange)
                        {
                            if (versionXml.IsVersionHasSQL(version))
                            {
                                executionBlock.Reset();
                                downloadManager.Donwload_SQLCHANGE(version, PathHelper.GetTempPathZip_SQL(version));
                                executionBlock.WaitOne();
                            }

                            UpdateStatus(0, lastP2 + (5.0 / VersionRange.Length));
                        }
                    }
                }

                overallPercentage = 25;
                // MEA packages are downloaded whatever the custom form selects.
                UpdateStatus(0, overallPercentage, "Downloading MEA Files...");
                foreach (var version in VersionRange)
                {
                    if (versionXml.IsVersionHasMEA(version))
                    {
                        executionBlock.Reset();
                        downloadManager.Donwload_MEAExeZip(version, PathHelper.GetTempPathZip_MEA(version));
                        executionBlock.WaitOne();
                    }

                    UpdateStatus(0, lastP2 + (5.0 / VersionRange.Length));
                }

                string statusMessage = "Downloading POPs Restaurant...";
                if (MainWindow.customVersionUpdateByNewForm == null ||
                    MainWindow.customVersionUpdateByNewForm.App == true)
                {
                    overallPercentage = 30;
                    if (clsConfig.appType == clsConfig.AppType.POPs_RETAIL)
                    {
                        statusMessage = statusMessage.Replace("Restaurant", "Retail");
                    }
                    UpdateStatus(0, overallPercentage, statusMessage);
                    executionBlock.Reset();
                    // Only the LastVersion executable package is downloaded, not one per version,
                    // because it replaces the program as a whole.
                    downloadManager.Download_POPsExeZip(LastVersion, PathHelper.GetTempPathZip_PopsRestuarant());
                    executionBlock.WaitOne();
                }

                overallPercentage = 40;
                statusMessage = "Downloading POPs Restaurant MEA...";
                if (clsConfig.appType == clsConfig.AppType.POPs_RETAIL)
                {
                    statusMessage = statusMessage.Replace("Restaurant", "Retail");
                }
                UpdateStatus(0, overallPercentage, statusMessage);
                executionBlock.Reset();
                // The runner is downloaded on every update, straight to the path that is later
                // launched.
                downloadManager.Download_POPsMEARunner(PathHelper.GetPOPsRunner());
                executionBlock.WaitOne();

                if (App.IsServer)
                {
                    overallPercentage = 65;
                    UpdateStatus(0, overallPercentage, "Extracting Database Update ...");
                    var dirinfo = new DirectoryInfo(PathHelper.GetUpdateTempPath());
                    foreach (var f in dirinfo.GetFiles())
                    {
                        if (C1ZipFile.IsZipFile(f.FullName) && f.Name.StartsWith("SQL"))
                        {
                            var nextPath = PathHelper.GetUpdateTempPath() + "\\" + Path.GetFileNameWithoutExtension(f.Name);
                            var zip = new C1ZipFile(f.FullName);
                            zip.Entries.ExtractFolder(nextPath);
                        }
                    }

                    overallPercentage = 70;
                    UpdateStatus(0, overallPercentage, "Applying Database Update ...");
                    // Starts at 1 so the first applied version already moves progress forward:
                    // with 4 SQL versions, 70 becomes 75, 80, 85, 90. Only versions that have SQL
                    // increment it, while the divisor counts all versions.
                    double appliedVersions = 1;
                    foreach (var version in VersionRange)
                    {
                        if (versionXml.IsVersionHasSQL(version))
                        {
                            var extractDir = Path.Combine(PathHelper.GetUpdateTempPath(), Path.GetFileNameWithoutExtension(PathHelper.GetTempPathZip_SQL(version)));
                            string schema = Path.Combine(extractDir, "schema.sql");
                            string data = Path.Combine(extractDir, "data.sql");

                            if (MainWindow.customVersionUpdateByNewForm == null ||
                                  MainWindow.customVersionUpdateByNewForm.DBSchema == true)
                            {

                                if (File.Exists(schema))
                                {
                                    // For each version the schema script runs before its data
                                    // script, and versions run in ascending order, so each script
                                    // sees the structure that earlier versions created.
                                    string query = $"sqlcmd -S {QuoteArgument(serverInstance)} -d {QuoteArgument(dbName)} -U {QuoteArgument(App.DBUserName)} -P {QuoteArgument(App.DBUserPass)} -i \"{schema}\"";
                                    CommandLine.ExecuteCommand(query);
                                }
                            }

                            Thread.Sleep(500);

                            if (MainWindow.customVersionUpdateByNewForm == null ||
                                  MainWindow.customVersionUpdateByNewForm.DBData == true)
                            {
                                if (File.Exists(data))
                                {
                                    string query = $"sqlcmd -S {QuoteArgument(serverInstance)} -d {QuoteArgument(dbName)} -U {QuoteArgument(App.DBUserName)} -P {QuoteArgument(App.DBUserPass)} -i \"{data}\"";
                                    CommandLine.ExecuteCommand(query);
                                }
                            }

                            Thread.Sleep(500);
                            UpdateStatus(0, overallPercentage + 20 * (appliedVersions++ / VersionRange.Length));
                        }
                    }                    
                }

                int v = VersionRange.Last();
                var v_str = v.ToString().Insert(1, ".").Insert(3, ".").Insert(5, ".");
                // Single quotes are doubled so the POS id stays one SQL string literal.
                var posid = clsUtil.getposid()?.Replace("'", "''");
                string q1 = $"update POS SET CURRENTVERSION = '{v_str}' , DBVERSION = '{v_str}' where POS_ID = '{posid}'";
                DatabaseQuery.ExecuteQuery(serverInstance, dbName, App.DBUserName, App.DBUserPass, q1);

                //send to business logic version i am
                try
                {
                    var regInfo = ActiviationHelper.GetInfo();

                    updateLog.CurrentVersion = v_str;
                    updateLog.PreviousVersion = LocalVersion.ToString().Insert(1, ".").Insert(3, ".").Insert(5, ".");
                    updateLog.ProductKey = regInfo.Product_Key;
                    updateLog.UpdateEnd = TimeZoneInfo.ConvertTime(DateTime.Now, arabianTimeZone);
                    updateLog.UpdaterVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                    // A failure to report the update only shows a message; it does not stop the
                    // runner from launching.
                    REST_Helper.UpdateVersion(updateLog);
                }
                catch
                {
                    MessageBox.Show("REST call falied");
                }

                //run POPSMEARUNNER
                Process p1 = new Process();
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = PathHelper.GetPOPsRunner();
                // Builds space-separated "version=True" or "version=False" pairs, one per version,
                // to say whether that version has MEA work; for example "4122=True 4123=False ".
                foreach (var version in VersionRange)
                {
                    if (versionXml.IsVersionHasMEA(version))
                    {
                        psi.Arguments += version.ToString() + "=" + true.ToString();
                    }
                    else
                    {
                        psi.Arguments += version.ToString() + "=" + false.ToString();
                    }

                    psi.Arguments += " ";
                }

                // Windows major version 6 and above supports UAC, where the "runas" verb asks for
                // elevation before the runner starts.
                if (Environment.OSVersion.Version.Major >= 6)
                {
                    psi.Verb = "runas";
                }

                p1.StartInfo = psi;
                p1.Start();

                if (Success != null)
                    Success(SuccessHandler.UpdateInstalled, null);
            }
            catch (ThreadAbortException)
            {
                //thread aborted!
            }
            catch(Exception ex)
            {
                // Shows the full exception text to the user, then reports only UnknownError to
                // listeners.
                MessageBox.Show(ex.Message + ex.Source + ex.StackTrace);
                if (Error != null)
                    Error(ErrorHandler.UnknownError, null);
            }
            finally
            {
                // Runs on every exit path, including the early returns and the aborted thread, so
                // the UI can start another run.
                MainWindow.isRunning = false;
            }
        }

        /// <summary>
        /// Wraps a value in double quotes for the sqlcmd command line. Null becomes "", and inner
        /// quotes are backslash-escaped, so ab"c becomes "ab\"c".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            return "\"" + (value ?? string.Empty).Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// Moves, rather than copies, every file under sourceDir into the matching place under
        /// destDir, deleting any existing target first; folders are created before the files.
        /// Target paths are made by Replace, which changes every occurrence of sourceDir in a path.
        /// </summary>
        private void CopyDirectoryContent(string sourceDir, string destDir)
        {
            //Create all of the directories 
            foreach (string dirPath in Directory.GetDirectories(sourceDir, "*",
                SearchOption.AllDirectories))
                Directory.CreateDirectory(dirPath.Replace(sourceDir, destDir));

            //Copy all the files
            foreach (string newPath in Directory.GetFiles(sourceDir, "*.*",
                SearchOption.AllDirectories))
            {
                string targetFilePath = newPath.Replace(sourceDir, destDir);
                if (File.Exists(targetFilePath))
                {
                    File.Delete(targetFilePath);
                }
                File.Move(newPath, targetFilePath);
            }
        }

        //Get the full version number from POPsRestaurant.exe file
        public int GetFromVersion()
        {
            if (MainWindow.customVersionUpdateByNewForm != null)
            {
                return MainWindow.customVersionUpdateByNewForm.From;
            }

            if (MainWindow.customVersionOld != null)
            {
                return (int)MainWindow.customVersionOld;
            }

            return int.Parse(FileVersionInfo.GetVersionInfo(PathHelper.GetPOPsExecutablePath()).ProductVersion.Replace(".", ""));
        }

        /// <summary>
        /// The custom form's To overrides the latest version listed in the XML.
        /// </summary>
        int GetLastVersion()
        {
            if (MainWindow.customVersionUpdateByNewForm != null)
            {
                return MainWindow.customVersionUpdateByNewForm.To;
            }

            return versionXml.GetLastVersion();
        }

        public string GetPOPsCurrnetVersionString()
        {
            return FileVersionInfo.GetVersionInfo(PathHelper.GetPOPsExecutablePath()).ProductVersion;
        }

        //assume all action come from thread
        private void UpdateStatus(double p1, double p2, string status)
        {
            if (clsConfig.appType == clsConfig.AppType.POPs_RETAIL)
            {
                status = status.Replace("Restaurant", "Retail");
            }

            if (ProgressChanged != null)
                ProgressChanged(p1, p2);

            if (StatusChanged != null)
                StatusChanged(status);

            lastP2 = p2;
        }

        /// <summary>
        /// Stores p2 in lastP2; this is how repeated "lastP2 + step" calls build up.
        /// </summary>
        private void UpdateStatus(double p1, double p2)
        {
            if (ProgressChanged != null)
                ProgressChanged(p1, p2);

            lastP2 = p2;
        }

        /// <summary>
        /// Updates only the per-file value and leaves the overall value and lastP2 unchanged.
        /// </summary>
        private void UpdateStatus(double p1)
        {
            if (ProgressChanged != null)
                ProgressChanged(p1, lastP2);
        }

        public static string GetIP()
        {
            // Blocks the caller until the web request and HTML parsing finish.
            return Task.Run(() => PublicIP()).Result;
        }

        private bool CheckPOPsLicense()
        {
            // Both must be true: the license must be full or demo, and the product must be
            // registered.
            return ActiviationHelper.IsFullOrDemo() && ActiviationHelper.IsRegistered();
        }

        /// <summary>
        /// Downloads the checkip page and returns the text between "Address: " (9 characters, hence
        /// + 9) and "&lt;/body&gt;".
        /// </summary>
        private async static Task<string> PublicIP()
        {
            string ipAddress = string.Empty;
            WebRequest request = WebRequest.Create("http://checkip.dyndns.org/");

            using (WebResponse response = request.GetResponse())
            using (StreamReader stream = new StreamReader(response.GetResponseStream()))
            {
                ipAddress = await stream.ReadToEndAsync();
            }

            //Search for the ip in the html
            int first = ipAddress.IndexOf("Address: ") + 9;
            int last = ipAddress.LastIndexOf("</body>");
            ipAddress = ipAddress.Substring(first, last - first);

            return ipAddress;
        }
    }
}
