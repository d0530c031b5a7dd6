namespace Briraria.Carma.Cryptography.Client
{
    public static class ConvertUtils
    {
        /// <summary>
        /// Шестнадцатеричная строка в массив байт.
        /// </summary>
        public static byte[] StringToByteArrayFastest(string hex) => Convert.FromHexString(hex);
    }
}
