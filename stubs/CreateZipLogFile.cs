// Stand-in for the controller's zip log library (Ixvera.Proglibs.CreateZipLogFile): writes real zip files
// with System.IO.Compression. It takes the Log module's folders as the module names them (LogServer.LogDirectory,
// LogModule.LogClientTmpPath, LogCreator's screenshot and LogServer's ixvera root); a RIP unit is reached in
// its store as LogServer addresses it, and the unit's zip holds the other files found there.
// A FUNCENCRYPT zip is named as such but is not encrypted.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace Ixvera.Proglibs.CreateZipLogFile
{
    public enum ZiplogType { ZIPLOGTYPE_CRASH, ZIPLOGTYPE_TRBL, ZIPLOGTYPE_FUNCLOG, ZIPLOGTYPE_FUNCENCRYPT }

    public interface ICreateZipLogFile
    {
        string CreateZipLogFileLocal(ZiplogType type, string description, string errorCode);
        string CreateZipLogFileRemote(ZiplogType type, string ripUnitAddress, string ripUnitId, string description, string errorCode);
        void AddRipUnitZipLogFile(string zipLogFile, string ripUnitZipLogFile);
    }

    public class ZipLogFile : ICreateZipLogFile
    {
        private const string LogStore = @"C:\ixvera\Repro\log\logstore";
        private const string LogClientTmpPath = @"c:\ixvera\repro\log\tmp";
        private const string ScreenShot = @"c:\Ixvera\Repro\log\diagnostic\screenshot.bmp";
        private const string MaxNumberOfZipFilesFile = @"\etc\maxNumberOfZipLogFiles.txt";
        private const string RipUnitStore = @"\\G\\logstore\\";

        public ZipLogFile(bool parallelZip)
        {
            ParallelZip = parallelZip;
        }

        /// <summary>Kept as asked; this stand-in zips on one thread either way.</summary>
        public bool ParallelZip { get; }

        public string CreateZipLogFileLocal(ZiplogType type, string description, string errorCode)
        {
            Directory.CreateDirectory(LogStore);
            var zipLogFile = Path.Combine(LogStore, ZipName(type, errorCode));
            using (var zip = ZipFile.Open(zipLogFile, ZipArchiveMode.Create))
            {
                if (Directory.Exists(LogClientTmpPath))
                {
                    foreach (var file in Directory.GetFiles(LogClientTmpPath, "*", SearchOption.AllDirectories))
                    {
                        zip.CreateEntryFromFile(file, file.Substring(LogClientTmpPath.Length + 1));
                    }
                }
                if (File.Exists(ScreenShot))
                {
                    zip.CreateEntryFromFile(ScreenShot, "screenshot.bmp");
                }
            }
            RemoveOldZipLogFiles();
            return zipLogFile;
        }

        public string CreateZipLogFileRemote(ZiplogType type, string ripUnitAddress, string ripUnitId, string description, string errorCode)
        {
            var store = @"\\" + ripUnitAddress + RipUnitStore;
            var logFiles = Directory.GetFiles(store).Where(f => !f.EndsWith(".zip")).ToList();
            var zipLogFile = Path.Combine(store, ripUnitId + "_" + ZipName(type, errorCode));
            using (var zip = ZipFile.Open(zipLogFile, ZipArchiveMode.Create))
            {
                logFiles.ForEach(f => zip.CreateEntryFromFile(f, Path.GetFileName(f)));
            }
            return zipLogFile;
        }

        public void AddRipUnitZipLogFile(string zipLogFile, string ripUnitZipLogFile)
        {
            using (var zip = ZipFile.Open(zipLogFile, ZipArchiveMode.Update))
            {
                zip.CreateEntryFromFile(ripUnitZipLogFile, Path.GetFileName(ripUnitZipLogFile));
            }
        }

        private static string ZipName(ZiplogType type, string errorCode)
        {
            return type + (string.IsNullOrEmpty(errorCode) ? "" : "_" + errorCode) + DateTime.Now.ToString("_yyyyMMdd_HHmmss_fffffff") + ".zip";
        }

        private static void RemoveOldZipLogFiles()
        {
            var root = Environment.GetEnvironmentVariable("OCEROOT");
            var maxFile = (string.IsNullOrEmpty(root) ? "C:\\ixvera\\repro" : root) + MaxNumberOfZipFilesFile;
            if (!File.Exists(maxFile))
            {
                return;
            }
            var zipLogFiles = new DirectoryInfo(LogStore).GetFiles("*.zip").OrderByDescending(f => f.LastWriteTimeUtc);
            foreach (var old in zipLogFiles.Skip(int.Parse(File.ReadAllText(maxFile).Trim())))
            {
                old.Delete();
            }
        }
    }
}
