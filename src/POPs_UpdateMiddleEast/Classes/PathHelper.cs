/*
 * Builds each local path the updater uses from the folder its executable runs in. These are a
 * PopsUpdate folder beside the executable, a Temp folder inside it for downloaded zips and the
 * runner, and POPsRestaurant.exe beside the updater. The methods only join strings and create no
 * folders. Versioned zip names embed the number, so version 1023 gives
 * PopsUpdate\Temp\Files1023.zip, and several versions can sit in Temp at once.
 */
using System;
using System.IO;

namespace POPs_UpdateMiddleEast.Classes
{
    public static class PathHelper
    {
        //the folder the exe runs from, with no trailing separator
        public static string GetPOPsFolder()
        {
            // BaseDirectory usually carries a trailing separator, and trimming it gives callers
            // the bare folder.
            return AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
        }

        public static string GetSharedFolderUpdate()
        {
            return Path.Combine(GetPOPsFolder(), "PopsUpdate");
        }

        public static string GetUpdateTempPath()
        {
            return Path.Combine(GetSharedFolderUpdate(), "Temp");
        }

        public static string GetTempPathZip_Files(int version)
        {
            return Path.Combine(GetUpdateTempPath(), "Files" + version + ".zip");
        }

        public static string GetTempPathZip_SQL(int version)
        {
            return Path.Combine(GetUpdateTempPath(), "SQL" + version + ".zip");
        }

        public static string GetTempPathZip_MEA(int version)
        {
            return Path.Combine(GetUpdateTempPath(), "MEA" + version + ".zip");
        }

        public static string GetTempPathZip_PopsRestuarant()
        {
            // Unlike the versioned zips, this name has no number, so every download to it targets
            // the same file.
            return Path.Combine(GetUpdateTempPath(), "POPsRestaurant.zip");
        }

        public static string GetPOPsRunner()
        {
            return Path.Combine(GetUpdateTempPath(), "POPsMEARunner.exe");
        }

        public static string GetPOPsExecutablePath()
        {
            return Path.Combine(GetPOPsFolder(), "POPsRestaurant.exe");
        }
    }
}
