// Stand-in for the maker's ZENMETOR.Util library (no registry serves it): only the members
// that the updater calls, written from those calls.
using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ZENMETOR.Util
{
    public static class CallBacks
    {
        public static Action<string> OnErrorLog;
    }

    public static class INI
    {
        //plain reader of "[section]" and "key=value" lines; null when the file, section or key is missing
        public static string Read(string path, string section, string key)
        {
            if (!File.Exists(path))
                return null;

            string current = null;
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                    current = line.Substring(1, line.Length - 2).Trim();
                else if (string.Equals(current, section, StringComparison.OrdinalIgnoreCase) && line.Contains("="))
                {
                    var pair = line.Split(new[] { '=' }, 2);
                    if (string.Equals(pair[0].Trim(), key, StringComparison.OrdinalIgnoreCase))
                        return pair[1].Trim();
                }
            }
            return null;
        }
    }

    public static class EncryptDecrypt
    {
        //AES-256-CBC, key = SHA-256 of the key text, zero IV, Base64 text
        public static string DecryptString(string cipherText, string key)
        {
            using (var sha = SHA256.Create())
            using (var aes = Aes.Create())
            {
                aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(key));
                aes.IV = new byte[16];
                var cipher = Convert.FromBase64String(cipherText);
                using (var decryptor = aes.CreateDecryptor())
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(cipher, 0, cipher.Length));
            }
        }
    }

    public static class clsConfig
    {
        public enum AppType
        {
            POPs_RESTAURANT = 0,
            POPs_RETAIL = 1
        }

        public static AppType appType;

        public static Models.Enum.PosTypeEnum GetPostype()
        {
            return appType == AppType.POPs_RETAIL ? Models.Enum.PosTypeEnum.POPsRetail : Models.Enum.PosTypeEnum.POPsRestaraunt;
        }
    }

    public static class clsUtil
    {
        internal static string BesideExe(string fileName)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);
        }

        internal static void AppendBesideExe(string fileName, string text)
        {
            File.AppendAllText(BesideExe(fileName), DateTime.Now.ToString("s") + " " + text + Environment.NewLine);
        }

        public static bool IsDeviceServer()
        {
            var host = (INI.Read(BesideExe("POSGlobal.ini"), "DB", "DBIP") ?? "").Split('\\')[0].Trim();
            return new[] { ".", "localhost", "127.0.0.1", Environment.MachineName }
                .Any(name => string.Equals(name, host, StringComparison.OrdinalIgnoreCase));
        }

        public static string getposid()
        {
            return INI.Read(BesideExe("POSGlobal.ini"), "POS", "POSID");
        }

        public static DateTime str2datetime(string value)
        {
            DateTime date;
            return DateTime.TryParse(value, out date) ? date : DateTime.MinValue;
        }

        public static void writeerrlog(string log)
        {
            AppendBesideExe("Error.log", log);
            CallBacks.OnErrorLog?.Invoke(log);
        }
    }

    public static class clsDBProcess
    {
        static string database = "POPSR";
        static int timeout = 30;

        public static void SetToLiveDB()
        {
            database = "POPSR";
        }

        public static void init(int commandTimeout)
        {
            timeout = commandTimeout;
        }

        //the first value of the first row as a string, or null
        public static string DBSelect(string sql, bool writeErrorLog)
        {
            return Run(sql, writeErrorLog, command => command.ExecuteScalar()?.ToString());
        }

        //the rows affected
        public static int DBExec(string sql, bool writeErrorLog)
        {
            return Run(sql, writeErrorLog, command => command.ExecuteNonQuery());
        }

        static T Run<T>(string sql, bool writeErrorLog, Func<SqlCommand, T> run)
        {
            var dat = clsUtil.BesideExe("POPs_DB.dat");
            try
            {
                return Run(INI.Read(clsUtil.BesideExe("POSGlobal.ini"), "DB", "DBIP"), database,
                    EncryptDecrypt.DecryptString(INI.Read(dat, "POPs", "loginid"), "YOUR_DECRYPTION_KEY"),
                    EncryptDecrypt.DecryptString(INI.Read(dat, "POPs", "loginpassword"), "YOUR_DECRYPTION_KEY"),
                    timeout, sql, run);
            }
            catch (Exception ex)
            {
                if (writeErrorLog)
                    clsUtil.writeerrlog(ex.ToString());
                throw;
            }
        }

        internal static T Run<T>(string server, string database, string user, string password, int timeout, string sql, Func<SqlCommand, T> run)
        {
            var builder = new SqlConnectionStringBuilder { DataSource = server, InitialCatalog = database, UserID = user, Password = password };
            using (var connection = new SqlConnection(builder.ConnectionString))
            using (var command = new SqlCommand(sql, connection) { CommandTimeout = timeout })
            {
                connection.Open();
                return run(command);
            }
        }
    }
}
