namespace Briraria.Carma.Cryptography
{
    /// <summary>
    /// Режим журнала сервиса; имя значения передаётся в строке инициализации как LOGMODE.
    /// </summary>
    public enum CarmaCryptoServiceLogMode
    {
        NO
    }
}
