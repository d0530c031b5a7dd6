/*
 * Lets code that expects a .NET HashAlgorithm get its hash from the service. HashCore only appends
 * input to a memory buffer. HashFinal sends the whole buffer in one Hash call named by
 * AlgorithmName, sets the hash size from the returned length, and starts a fresh buffer for the
 * next computation.
 */
using System.Security.Cryptography;

namespace Briraria.Carma.Cryptography.Xml
{
    /// <summary>
    /// Как имя задаёт алгоритм хэширования
    /// </summary>
    public enum CarmaHashAlgNameIdentifierType
    {
        Url,
        Oid
    }

    /// <summary>
    /// Хэш-функция, которую вычисляет сервис КАРМА: данные накапливаются, хэш считает сервис.
    /// </summary>
    public class CarmaHashAlgorithm : HashAlgorithm
    {
        private readonly CarmaCryptoServiceContext context;
        private MemoryStream data = new MemoryStream();

        public string AlgorithmName { get; }

        public CarmaHashAlgNameIdentifierType NameType { get; }

        /// <summary>
        /// A name containing a colon is taken as a URL and any other name as an OID, so 1.2.3 is an
        /// Oid; a null context falls back to DefaultInstance.
        /// </summary>
        public CarmaHashAlgorithm(string name, CarmaCryptoServiceContext cryptoContext = null)
            : this(name.Contains(':') ? CarmaHashAlgNameIdentifierType.Url : CarmaHashAlgNameIdentifierType.Oid, name, cryptoContext)
        {
        }

        public CarmaHashAlgorithm(CarmaHashAlgNameIdentifierType type, string name, CarmaCryptoServiceContext cryptoContext)
        {
            NameType = type;
            AlgorithmName = name;
            context = cryptoContext ?? CarmaCryptoServiceContext.DefaultInstance;
        }

        public override void Initialize()
        {
            data = new MemoryStream();
        }

        protected override void HashCore(byte[] array, int ibStart, int cbSize)
        {
            data.Write(array, ibStart, cbSize);
        }

        protected override byte[] HashFinal()
        {
            byte[] hash = context.CarmaClient.Hash(data.ToArray(), null, AlgorithmName);
            // For a 32-byte result HashSizeValue becomes 256.
            HashSizeValue = hash.Length * 8;
            Initialize();
            return hash;
        }
    }
}
