/*
 * Groups build and cache-location strings in a mutable value-type record.
 */
namespace SolbeZo.Services;

record struct EnvironmentInfo
{
    public string BuildString;
    public string CacheFileName;
    public string CacheDir;
}
