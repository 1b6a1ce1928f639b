/*
 * Builds SQLite file paths inside Electron's user data folder, blocking on GetPathAsync through
 * Result at every property read. With dbVer 1 the current file is SqLite1.db, and
 * DBFullPathWithoutVer returns the bare SqLite prefix with no extension.
 */
using ElectronNET.API;
using ElectronNET.API.Entities;
using System.IO;

namespace TimeTracking.Model.DB
{
    public static class DBPathProvider
    {
        public static string DBFullPath => Path.Combine(Electron.App.GetPathAsync(PathName.UserData).Result, $"SqLite{dbVer}.db");        
        public static string DBFullPathWithoutVer => Path.Combine(Electron.App.GetPathAsync(PathName.UserData).Result, $"SqLite");        
        public static string DBFullPathWithVer(int ver) => Path.Combine(Electron.App.GetPathAsync(PathName.UserData).Result, $"SqLite{ver}.db");
        public static readonly int dbVer = 1;
    }
}
