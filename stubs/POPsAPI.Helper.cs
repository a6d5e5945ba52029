// Stand-in for the maker's POPsAPI.Helper library (no registry serves it): only the members
// that the updater calls. The log server and the business server are replaced by local files
// beside the exe; the licence server always refuses.
using System.Diagnostics;
using POPsAuthService.Models;
using RegistrationHelpers.Models;
using ZENMETOR.Util;

namespace POPsAPI.Helper
{
    public static class MiddleEastEncryptDecrypt
    {
        //the stub's own key text (README): values are made with openssl as for EncryptDecrypt
        const string KeyText = "POPs-stub-key";

        public static string Decrypt(string cipherText)
        {
            return EncryptDecrypt.DecryptString(cipherText, KeyText);
        }
    }

    public static class ConsoleCommands
    {
        public static void LogsSenderAsync(string log)
        {
            clsUtil.AppendBesideExe("LogsSender.log", log);
        }
    }

    public static class REST_Helper
    {
        //licence server stand-in: always refuses
        public static POPsPostBack CanUpgrade(POPsData data)
        {
            return new POPsPostBack { Pass = false };
        }

        public static void UpdateVersion(UpdateLog log)
        {
            clsUtil.AppendBesideExe("UpdateVersion.log", string.Join(" | ", log.ProductKey, log.PreviousVersion, log.CurrentVersion,
                log.UpdaterVersion, log.UpdateStart.ToString("s"), log.UpdateEnd.ToString("s"), log.UpgradeEnd.ToString("s")));
        }
    }

    public static class DatabaseQuery
    {
        public static int ExecuteQuery(string server, string database, string user, string password, string query)
        {
            return clsDBProcess.Run(server, database, user, password, 30, query, command => command.ExecuteNonQuery());
        }
    }

    public static class CommandLine
    {
        public static void ExecuteCommand(string command)
        {
            using (var process = Process.Start(new ProcessStartInfo("cmd.exe", "/c " + command) { UseShellExecute = false, CreateNoWindow = true }))
                process.WaitForExit();
        }
    }
}
