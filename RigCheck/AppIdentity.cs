using System.IO;

namespace RigCheck;

/// <summary>Stable product identifiers shared by launch, logs and exported reports.</summary>
internal static class AppIdentity
{
    public const string Name = "RigCheck Pro";
    public const string FilePrefix = "RigCheck-Pro";
    /// <summary>
    /// The Local\ prefix scopes the mutex and show event to the current Windows session, so each
    /// signed-in user may run a copy.
    /// </summary>
    public const string InstanceId = @"Local\ZalbefenStudios.RigCheckPro.SingleInstance";
    // Campaign tag stamped onto web links this build opens.
    public const string UtmSource = "rigcheck_pro";

    // Per-user local data, including the logs.
    public static string LocalDataDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zalbefen Studios", Name);

    /// <summary>
    /// Under the user's Documents folder, for example Documents\RigCheck Pro.
    /// </summary>
    public static string DocumentsDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), Name);
}
