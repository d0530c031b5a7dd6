/*
 * Defines the client's data types: a stream that holds a whole HTTP response in memory, an
 * exception for a missing certificate, a certificate store address, and the service registration
 * record. The store address compares its three parts without regard to letter case and renders
 * itself as location:name. ServiceRegInfo.Load opens a named shared-memory block, first under the
 * Global prefix and then under Local. It reads a fixed 65536-byte view, decodes it as UTF-8 JSON
 * into a list of connection points, and GetConnectionPoint then picks one of them by protocol.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Briraria.Carma.Cryptography.Client
{
    /// <summary>
    /// Gives callers a read-only view of a response that is already fully in memory, so reading
    /// never waits on the network once construction returns.
    /// </summary>
    internal class ResponseDataStream : Stream, IAsyncDisposable
    {
        /// <summary>
        /// Holds the length the caller expected, which Length reports even when the buffered byte
        /// count differs.
        /// </summary>
        private long dataLength = 0;
        /// <summary>
        /// Tracks the cursor apart from the inner stream: reads and writes advance it, and Seek
        /// (which the Position setter calls) sets it to the inner stream's result.
        /// </summary>
        private long position;
        /// <summary>
        /// Owned by this instance and disposed with it; the constructor fills it with the preloaded
        /// bytes followed by the rest of the response.
        /// </summary>
        private Stream sourceStream = new MemoryStream();

        private ResponseDataStream() { }

        /// <summary>
        ///     Конструктор
        /// </summary>
        /// <param name="responseStream">
        ///     Входной поток из HTTP-ответа.
        /// </param>
        /// <param name="length">
        ///     Ожидаемая длина.
        /// </param>
        /// <param name="preloadedData">
        ///     Данные, которые уже вычитали или предзагрузили.
        ///     Длина может отличаться от размера preloadedData.
        /// </param>
        public ResponseDataStream(Stream responseStream, long length, byte[] preloadedData)
        {
            // Preloaded bytes go in first so they come before the bytes still waiting in the
            // response stream.
            if (preloadedData != null && preloadedData.Length > 0)
            {
                sourceStream.Write(preloadedData, 0, preloadedData.Length);
            }

            // Blocks until the response stream is read to its end, so the whole body sits in
            // memory.
            responseStream.CopyTo(sourceStream);
            // Rewinds so the first Read returns the first preloaded byte, or the first response
            // byte if nothing was preloaded.
            sourceStream.Seek(0, SeekOrigin.Begin);

            // For example, 10 preloaded bytes plus 90 copied bytes with length 120 leave Length at
            // 120, while reads end after 100 bytes.
            dataLength = length;
        }

        public override bool CanRead => sourceStream.CanRead;

        public override bool CanSeek => sourceStream.CanSeek;

        public override bool CanWrite => sourceStream.CanWrite;

        public override long Length => dataLength;

        public override long Position
        {
            get => position;
            set
            {
                Seek(value, SeekOrigin.Begin);
            }
        }

        public override void Flush()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Moves the position by the bytes actually read; a return of 0 at the end of data leaves
        /// it unchanged.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            var len = sourceStream.Read(buffer, offset, count);
            if (len > 0)
            {
                position += len;
            }

            return len;
        }

        public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken token)
        {
            int len = await sourceStream.ReadAsync(buffer, offset, count, token).ConfigureAwait(false);
            if (len > 0)
            {
                position += len;
            }

            return len;
        }

        /// <summary>
        /// Seeks the inner stream and copies the resulting absolute position into the tracked
        /// cursor, so both agree after a seek.
        /// </summary>
        public override long Seek(long offset, SeekOrigin origin)
        {
            var pos = sourceStream.Seek(offset, origin);
            position = pos;

            return pos;
        }

        /// <summary>
        /// Truncates or extends the buffer and replaces the reported length with the same value.
        /// </summary>
        public override void SetLength(long value)
        {
            sourceStream.SetLength(value);
            dataLength = value;
        }

        /// <summary>
        /// Writes into the in-memory buffer at its current spot and advances the cursor by the full
        /// count.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            sourceStream.Write(buffer, offset, count);
            position += count;
        }

        public override async Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken token)
        {
            await sourceStream.WriteAsync(buffer, offset, count, token).ConfigureAwait(false);
            position += count;
        }

        /// <summary>
        /// Releases the buffered response along with the stream itself.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (sourceStream != null)
            {
                sourceStream.Dispose();
            }

            base.Dispose(disposing);
        }

        public override async ValueTask DisposeAsync()
        {
            if (sourceStream != null)
            {
                await sourceStream.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    ///     Исключение, общее для всех случаев, когда в сервис-провайдере отсутствует сертификат.
    /// </summary>
    public class NeedCertException : Exception
    {
        /// <summary>
        /// Keeps the identifier passed to the constructor so callers can tell which certificate was
        /// missing without parsing the message.
        /// </summary>
        public string NeedCertId
        { get; private set; }

        /// <summary>
        /// Builds the message with the current culture, so the identifier is inserted as given.
        /// </summary>
        public NeedCertException(string certId) : base(
            string.Format(
            CultureInfo.CurrentCulture, 
            "Отсутствует сертификат с идентификатором {0}.", certId))
        {
            NeedCertId = certId;
        }
    }

    /// <summary>
    ///     Абстракция расположения хранилища сертификатов задаётся в формате:
    ///     [location]:[store],
    ///     что можно интерпретировать, как
    ///     [домен безопасности]:[тип хранилища],
    /// 
    ///     Домен безопасности это одно из следующих значений:
    ///     "lm" — хранилище сертификатов компьютера;
    ///     "cu" — хранилище сертификатов пользователя;
    ///     "sscu" — хранилище сертификатов системной учётной записи (Windows Service Stored Certificates).
    /// 
    ///     Тип хранилища программно соответствует (как StoreName) одному значению из StoreName:
    ///     <see cref="System.Security.Cryptography.X509Certificates.StoreName"/>
    /// </summary>
    public class CarmaStoreNameAddress 
    {
        /// <summary>
        /// The fields keep their defaults, sscu and My, until a setter receives a non-empty value;
        /// JSON reads and writes go through the public lowercase properties.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        private string _location = "sscu";
        [System.Text.Json.Serialization.JsonIgnore]
        private string _name = "My";
        [System.Text.Json.Serialization.JsonIgnore]
        private string _address = string.Empty;

        /// <summary>
        ///     Способ получения адреса хранилища.
        ///     Возможны два варианта:
        ///     1. Строка, содержащая только локальные хранилища — не требует дополнительных операций.
        ///     2. Строка, по возможности, содержащая "магический адрес" — требует получения адреса из реестра.
        ///        В таком случае строка является строкой формата (путь, имя параметра),
        ///        из которых нужно получить путь и имя параметра,
        ///        и по ним получить результат (текстовая строка с адресом хранилища).
        ///        Например,
        ///        {"HKLM\\SOFTWARE\\BRIRARIA\\CARMA\\ClientParams", "StoreAddress"}.
        ///        Внутрь строк с путями требуется добавлять экранирование (экранировать обратный слэш).
        /// <para>
        /// Может задавать адрес внешнего, удалённого хранилища:
        /// \hostname\share\dir\storefilename
        /// </para>
        /// </summary>
        public string address
        {
            // Never returns null: both the getter and the setter turn null into an empty string,
            // which ToString treats as having no address.
            get { return _address ?? string.Empty; }
            set { _address = value ?? string.Empty; }
        }

        /// <summary>
        ///     Стандартное название хранилища (с точным регистром).
        /// </summary>
        public string location
        { 
            get { return _location; }
            set { 
                // A null or empty value is ignored, so a constructor call with an empty location
                // keeps the default sscu.
                if (!string.IsNullOrEmpty(value)) { 
                    _location = value; 
                } 
            } 
        }

        /// <summary>
        ///     Стандартное название хранилища (с точным регистром).
        /// </summary>
        public string name
        { 
            get { return _name; }
            set { 
                if (!string.IsNullOrEmpty(value)) { 
                    _name = value; 
                } 
            } 
        }

        public CarmaStoreNameAddress() { }
        /// <summary>
        /// Goes through the property setters, so empty location or name values fall back to the
        /// defaults and a null address becomes empty.
        /// </summary>
        public CarmaStoreNameAddress(string location, string name, string? address = null) {
            this.location = location;
            this.name = name;
            this.address = address;
        }

        public override bool Equals(
#pragma warning disable CS8765
            object? obj)
#pragma warning restore
        {
            return obj is CarmaStoreNameAddress a && Equals(a);
        }

        public bool Equals(CarmaStoreNameAddress? other)
        {
            if (other == null)
                return false;

            // All three parts must match, ignoring letter case, so lm:My and LM:my count as the
            // same store.
            return string.Equals(this.location, other.location, StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(this.name, other.name, StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(this.address, other.address, StringComparison.OrdinalIgnoreCase);
        }

        public override int GetHashCode()
        {
            // Each part is lowercased before hashing, so values that differ only in case get the
            // same hash, which keeps hashing in line with the case-insensitive Equals.
            return HashCode.Combine(location.ToLowerInvariant(),
                name.ToLowerInvariant(), address.ToLowerInvariant());
        }

        /// <summary>
        /// For example, location lm, name Root and address host\share give lm:\\host\share\Root,
        /// and with no address the result is lm:Root.
        /// </summary>
        public override string ToString()
        {
            string ret = _location + ":";
            if (!string.IsNullOrEmpty(address))
            {
                ret += "\\\\" + address + @"\";
            }
            ret += _name;
            return ret;
        }
    }

    /// <summary>
    /// One entry in the service's registration list; GetConnectionPoint matches the protocol string
    /// against it.
    /// </summary>
    public class ConnectionPointInfo
    {
        public string protocol { get; set; }
        public string url { get; set; }
        public string description { get; set; }
        public string accessToken { get; set; }

        public ConnectionPointInfo() { }
    }

    public class ServiceRegInfo
    {
        /// <summary>
        /// Size in bytes of the view that _Load maps and reads from the shared-memory block.
        /// </summary>
        private const int MMF_OBJECT_SIZE = 65536;

        public ServiceRegInfo()
        {
            // Set before System.Text.Json fills the properties, so the value 1 stays only when the
            // JSON carries no version.
            version = 1;
        }

        public List<ConnectionPointInfo> connectionPoints { get; set; }

        public int version { get; set; }

        public ConnectionPointInfo? GetConnectionPoint(string protocol) 
        {
            // Compares with ordinal, case-sensitive equality and returns the first match, or null
            // when no entry matches.
            return connectionPoints.Find(delegate (ConnectionPointInfo p) { return p.protocol == protocol; });
        }

        public static ServiceRegInfo Deserialize(byte[] dataBytes)
        {
            // Decodes the buffer as UTF-8 and drops the zero bytes that fill the view after the JSON text.
            return System.Text.Json.JsonSerializer.Deserialize<ServiceRegInfo>(
                System.Text.Encoding.UTF8.GetString(dataBytes).TrimEnd('\0'))!;
        }

        public static ServiceRegInfo Load(string mmfObjectName)
        {
            // The Global prefix names a session-wide object; the Local name is tried only when the
            // Global one does not exist.
            string mmfPath = @"Global\" + mmfObjectName;
            string altMmfPath = @"Local\" + mmfObjectName;
        
            try
            {
                return _Load(mmfPath);
            }
            catch (FileNotFoundException)
            {
                // Only a FileNotFoundException from OpenExisting leads to the Local retry; any
                // other error, including one raised by the retry itself, reaches the caller.
                return _Load(altMmfPath);
            }
        }

        static ServiceRegInfo _Load(string mmfObjectFullPath)
        {
            // Opens an existing mapping and never creates one; the view spans the full constant
            // size from offset 0.
            using (var mmf = System.IO.MemoryMappedFiles.MemoryMappedFile.OpenExisting(mmfObjectFullPath))
            using (var viewStream = mmf.CreateViewStream(0, MMF_OBJECT_SIZE))
            {
                var dataBytes = new byte[MMF_OBJECT_SIZE];
                viewStream.Read(dataBytes, 0, MMF_OBJECT_SIZE);

                return Deserialize(dataBytes);
            }
        }
    }
}
