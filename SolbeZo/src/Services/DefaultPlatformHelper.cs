/*
 * Supplies MAUI's app data directory as the platform working directory.
 */
namespace SolbeZo.Services;

public class DefaultPlatformHelper : IPlatformHelper
{
    public string DirPwd => Microsoft.Maui.Storage.FileSystem.AppDataDirectory;
}
