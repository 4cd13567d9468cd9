/*
 * Holds the application's current version string and two download locations: a latest-version text
 * file and the setup executable.
 */
namespace FLEXConvertor
{
    public static class AppVersionInfo
    {
        public const string CurrentVersion = "9.18";
        public const string UpdateUrl = "https://downloads.example/Free%20Tools%20For%20Windows%20PC/FLEXConvertor/latest.txt";
        public const string InstallerUrl = "https://downloads.example/Free%20Tools%20For%20Windows%20PC/FLEXConvertor/FLEXConvertor_Setup.exe";
    }
}
