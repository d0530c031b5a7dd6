using System.Runtime.InteropServices;

namespace Briraria.Carma.Cryptography.Common.Constants
{
    /// <summary>
    /// Сведения о среде и о библиотеке для идентификатора клиента.
    /// </summary>
    public static class LibraryInfo
    {
        public static string FrameworkVersion => RuntimeInformation.FrameworkDescription;

        public static string LibraryVersion => typeof(LibraryInfo).Assembly.GetName().Version?.ToString() ?? string.Empty;
    }
}
