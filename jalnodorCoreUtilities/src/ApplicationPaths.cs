/*
 * Works out, once per process, the folders where this application keeps its data. A 16-byte hash
 * prefix of the install directory becomes a base-36 instance id, so separate installs of the same
 * program get separate data folders. The per-instance folder is created when the class is first
 * used. The API settings path is shared by every instance and app, and is not created here.
 */
using System.IO;
using System.Linq;
using System.Reflection;

namespace jalnodor.Core.Utilities;

public static class ApplicationPaths
{
    public static readonly string ProgramData;
    public static readonly string ApiCustomSettingsPath;

    static ApplicationPaths()
    {
        // The appended zero byte becomes the top byte of the little-endian BigInteger, so the
        // value is never negative and ToBase36 cannot throw.
        var instanceId = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(System.AppContext.BaseDirectory)).Take(16).Append<byte>(0).ToArray().ToBase36();

        var specialFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
        var appName = System.Reflection.Assembly.GetEntryAssembly()!.GetName().Name;
        ProgramData = System.IO.Path.Combine(specialFolder, "caldatix", "jalnodor", instanceId, appName);
        System.IO.Directory.CreateDirectory(ProgramData);
        ApiCustomSettingsPath = System.IO.Path.Combine(specialFolder, "caldatix", "advertisementApi", "advertisementApiSettings.json");
    }
}
