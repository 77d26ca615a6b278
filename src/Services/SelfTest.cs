using System.IO;

namespace ArtworkFixPro.Services
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Recomputed on every access, so it follows the current AppDataDir value.
        /// </summary>
        public static string ResultPath => Path.Combine(SettingsService.AppDataDir, "selftest-result.txt");

        public static int Run() => throw new NotImplementedException();
    }
}
