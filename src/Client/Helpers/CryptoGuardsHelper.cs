/*
 * Argument guards that throw ArgumentNullException or ArgumentException. CallerArgumentExpression
 * fills paramName with the caller's argument text, so the exception names the expression that was
 * actually passed.
 */
namespace Briraria.Carma.Cryptography.Client.Helpers;

internal static class CryptoGuardsHelper
{
    public static void RequireSecret256(
    byte[]? secret,
    [System.Runtime.CompilerServices.CallerArgumentExpression(nameof(secret))] string? paramName = null)
    {
        ArgumentNullException.ThrowIfNull(secret, paramName);

        // The length must be exactly 32 bytes; 31 or 33 both throw.
        if (secret.Length != 32)
        {
            throw new ArgumentException("Секретный ключ должен быть строго 32 bytes (256 bits).",paramName);
        }
    }

    public static void RequireBytes(
        byte[]? data,
        [System.Runtime.CompilerServices.CallerArgumentExpression(nameof(data))] string? paramName = null)
    {
        ArgumentNullException.ThrowIfNull(data, paramName);

        if (data.Length == 0)
        {
            throw new ArgumentException("Данные не должны быть пустыми.", paramName);
        }
    }

    public static void RequireReadableStream(
    Stream? stream,
    [System.Runtime.CompilerServices.CallerArgumentExpression(nameof(stream))] string? paramName = null)
    {
        ArgumentNullException.ThrowIfNull(stream, paramName);

        if (!stream.CanRead)
        {
            throw new ArgumentException("Поток должен поддерживать чтение.", paramName);
        }
    }

    public static void RequireNotEmptyIfSeekableStream(
        Stream? stream,
        [System.Runtime.CompilerServices.CallerArgumentExpression(nameof(stream))] string? paramName = null)
    {
        RequireReadableStream(stream, paramName);

        // A non-seekable stream passes once it is readable, because its remaining length cannot be
        // measured.
        if (stream.CanSeek)
        {
            // A NotSupportedException from Length or Position is swallowed and the stream is
            // accepted. The ArgumentException thrown inside is not caught.
            try
            {
                // This counts only what remains after the current position, so a stream already at
                // its end is rejected even if it holds data.
                if (stream.Length - stream.Position == 0)
                {
                    throw new ArgumentException("Поток не должен быть пустым.", paramName);
                }
            }
            catch (NotSupportedException)
            {
            }
        }
    }
}
