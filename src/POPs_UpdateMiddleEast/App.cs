/*
 * Starts the updater and holds its shared settings. The constructor runs first. It takes a named
 * mutex so only one copy runs. It decrypts the FTP, HTTP and database credentials from POPs_DB.dat
 * in the executable's folder into static properties. It then checks the database and loads the
 * application type. OnStartup runs afterwards: it sets AutoUpdate from the command line, sends
 * error logs to the remote log sender, creates the shared update folder and flags a server
 * machine. Other classes, such as Logic, read these static properties, so they are only valid
 * after construction has finished.
 */
using System;
using System.IO;
using System.Reflection;
using System.Linq;
using System.Threading;
using System.Windows;
using ZENMETOR.Util;
using POPs_UpdateMiddleEast.Classes;
using POPsMiddleEast_Certify.Helper;
using POPsAPI.Helper;

namespace POPs_UpdateMiddleEast
{
    public partial class App : Application
    {
        public static string FTP_SERVER { get; private set; }
        public static string FTP_USERNAME { get; private set; }
        public static string FTP_PASSWORD { get; private set; }

        public static string HTTP_SERVER { get; private set; }
        public static string HTTP_USERNAME { get; private set; }
        public static string HTTP_PASSWORD { get; private set; }

        public static bool AutoUpdate { get; private set; }

        public static bool IsServer { get; private set; }

        public static string DBUserName { get; set; }

        public static string DBUserPass { get; set; }

        /// <summary>
        /// Held in a static field so the owned mutex stays referenced for the whole life of the
        /// process; a second launch then sees createdNew as false.
        /// </summary>
        static Mutex mutex;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e); 

            // The match is exact and case-sensitive, so "-a" or "/A" leaves AutoUpdate false.
            if (e.Args != null && e.Args.Length > 0 && e.Args.Contains("-A"))
            {
                AutoUpdate = true;
            }

            CallBacks.OnErrorLog = (log) =>
            {
                POPsAPI.Helper.ConsoleCommands.LogsSenderAsync(log);
            };

            // CreateDirectory does nothing if the folder already exists, so this is safe to run on
            // every start.
            Directory.CreateDirectory(PathHelper.GetSharedFolderUpdate());

            // IsServer later decides whether Logic downloads and applies the SQL updates; client
            // machines skip that whole phase.
            if (clsUtil.IsDeviceServer())
            {
                IsServer = true;
            }
        }

        public App()
        {
            string processName = Assembly.GetExecutingAssembly().GetName().Name;

            bool createdNew;
            // initiallyOwned is true and the name is the assembly name, so every copy of the same
            // executable competes for one mutex, and only the first gets createdNew true.
            mutex = new Mutex(true, processName, out createdNew);

            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            // Credentials are loaded only by the first instance; any later instance goes straight
            // to Shutdown.
            if (createdNew)
            {
                var iniPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "POPs_DB.dat");
                // Without the .dat file none of the credentials can be read, so the app shuts down
                // and returns before any decryption is tried.
                if (!File.Exists(iniPath))
                {
                    MessageBox.Show("Could not find .dat file on the root. Please check a file or Call Technical Support.");
                    Application.Current.Shutdown();
                    return;
                }

                FTP_SERVER = POPsAPI.Helper.MiddleEastEncryptDecrypt.Decrypt(INI.Read(iniPath, "FTP", "server"));
                FTP_USERNAME = POPsAPI.Helper.MiddleEastEncryptDecrypt.Decrypt(INI.Read(iniPath, "FTP", "username"));
                FTP_PASSWORD = POPsAPI.Helper.MiddleEastEncryptDecrypt.Decrypt(INI.Read(iniPath, "FTP", "password"));

                HTTP_SERVER = POPsAPI.Helper.MiddleEastEncryptDecrypt.Decrypt(INI.Read(iniPath, "HTTP", "server"));
                HTTP_USERNAME = POPsAPI.Helper.MiddleEastEncryptDecrypt.Decrypt(INI.Read(iniPath, "HTTP", "username"));
                HTTP_PASSWORD = POPsAPI.Helper.MiddleEastEncryptDecrypt.Decrypt(INI.Read(iniPath, "HTTP", "password"));

                // The database login uses a different decryptor and key from the FTP and HTTP
                // values above, so the two groups of entries in the .dat file cannot be swapped.
                DBUserName = EncryptDecrypt.DecryptString(INI.Read(iniPath, "POPs", "loginid"), "YOUR_DECRYPTION_KEY");
                DBUserPass = EncryptDecrypt.DecryptString(INI.Read(iniPath, "POPs", "loginpassword"), "YOUR_DECRYPTION_KEY");

                // Needs DBUserName and DBUserPass to be set already; on any failure it ends the
                // process instead of returning.
                SetAppType(); 

                ActiviationHelper.SetPOSType(clsConfig.GetPostype());
            }
            else
            {
                Application.Current.Shutdown();
            }
        }

        void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // Only logs the exception; this handler cannot stop the process from terminating.
            clsUtil.writeerrlog(e.ExceptionObject.ToString());
        }

        /// <summary>
        /// Returns the DB IP stored under the [DB] section of POSGlobal.ini in the POPs folder. It
        /// returns null when the file is missing or reading it throws, and callers treat null or
        /// empty as "no server configured".
        /// </summary>
        public static string GetServerIP()
        {
            try
            {
                var posGloablPath = PathHelper.GetPOPsFolder() + "\\POSGlobal.ini";

                if (!File.Exists(posGloablPath))
                {
                    return null;
                }

                return INI.Read(posGloablPath, "DB", "DBIP");
            }
            catch
            {
                return null;
            }
        }

        private void SetAppType()
        {
            try
            {
                // An empty server IP is thrown on purpose so that it reaches the same error box
                // and exit path as a failed database call.
                if (string.IsNullOrEmpty(GetServerIP()))
                    throw new Exception();

                clsDBProcess.SetToLiveDB();
                clsDBProcess.init(30);
                string appType = clsDBProcess.DBSelect("SELECT FILED1 FROM BAS_D WHERE BASH_CODE='AT' AND BASD_CODE='100'", true);
                // An empty result maps to AppType value 0; a non-numeric result makes int.Parse
                // throw, which leads to the error box and exit.
                clsConfig.appType = (clsConfig.AppType)int.Parse(string.IsNullOrEmpty(appType) ? "0" : appType);
            }
            catch
            {
                MessageBox.Show("Access to database failure", "Error",  MessageBoxButton.OK, MessageBoxImage.Error);
                // Exit(0) ends the process at once, even though this runs inside the App
                // constructor before OnStartup.
                Environment.Exit(0);
            }
        }
    }
}
