/*
 * Holds the program's version string as a constant.
 */
namespace RenviLor
{
    class VersionInfo
    {
        public const string VersionInfoString = "1.3.58.199 ";
    }
}
