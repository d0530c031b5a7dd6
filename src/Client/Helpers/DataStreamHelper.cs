namespace Briraria.Carma.Cryptography.Client.Helpers;

public class DataStreamHelper
{
    /// <summary>
    /// Синхронное чтение потока. Безопасно возвращает Empty, если поток пуст.
    /// </summary>
    public static byte[] ReadAllBytes(Stream source)
    {
        if (source == null) return Array.Empty<byte>();
        if (!source.CanRead) throw new InvalidOperationException("Поток недоступен для чтения.");

        // Предварительная проверка на смещение (если поток поддерживает)
        if (source.CanSeek)
        {
            source.Seek(0, SeekOrigin.Begin);
        }

        using (source) // Использование using гарантирует освобождение source
        using (var ms = new MemoryStream())
        {
            source.CopyTo(ms); // Синхронная версия
            return ms.Length == 0 ? Array.Empty<byte>() : ms.ToArray();
        }
    }

    /// <summary>
    /// Асинхронное чтение потока. Безопасно возвращает Empty.
    /// </summary>
    public static async Task<byte[]> ReadAllBytesAsync(Stream stream)
    {
        if (stream == null) return Array.Empty<byte>();
        if (!stream.CanRead) throw new InvalidOperationException("Поток недоступен для чтения.");
        if(stream.CanSeek)
        {
            stream.Seek(0, SeekOrigin.Begin);
        }

        var memStream = new MemoryStream();
        try
        {
            await stream.CopyToAsync(memStream).ConfigureAwait(false);
            return memStream.Length == 0 ? Array.Empty<byte>() : memStream.ToArray();
        }
        finally
        {
            if (memStream != null)
            {
                await memStream.DisposeAsync();
            }
        }
    }
}
