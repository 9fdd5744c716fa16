/*
 * Kind of item in a session: a pattern, a file or a drive.
 */
namespace VGRecoveryServer.Common.Server
{
    public enum FileItemType
    {
        PATTERN,
        FILE,
        DRIVE
    }
}
