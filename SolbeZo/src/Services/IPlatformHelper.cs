/*
 * Exposes one read-only string, DirPwd, that each implementation supplies.
 */
namespace SolbeZo.Services;


public interface IPlatformHelper
{
    string DirPwd{ get; }
}
