using Briraria.Carma.Cryptography.Client;
using Briraria.Carma.Cryptography.PKI;
using System.Collections.Generic;
using System.Linq;

namespace Briraria.Carma.Cryptography
{
    /// <summary>
    /// Signature of a CarmaCMS container, with its counter-signatures
    /// </summary>
    public class CarmaCMSSignature
    {
        private CarmaCMSSignatureContainer container;

        /// <summary>
        /// Signature information from the service
        /// </summary>
        public SignInfo SignInfo { get; private set; }

        /// <summary>
        /// Signature this one counter-signs (null for a top signature)
        /// </summary>
        public CarmaCMSSignature Parent { get; private set; }

        public string Id { get; set; }

        public int Index { get; set; }

        /// <summary>
        /// Container of the signature (a counter-signature belongs to the container of its parent)
        /// </summary>
        public CarmaCMSSignatureContainer Container
        {
            get { return container ?? Parent?.Container; }
            set { container = value; }
        }

        /// <summary>
        /// Counter-signatures in the service's order
        /// </summary>
        public List<CarmaCMSSignature> CoSignatures { get; private set; } = new List<CarmaCMSSignature>();

        public CarmaCMSSignature(SignInfo signInfo, CarmaCMSSignature parent)
        {
            SignInfo = signInfo;
            Parent = parent;
            Id = signInfo?.SignId;
            ParseCoSignatures(signInfo?.CoSigners);
        }

        /// <summary>
        /// Rebuild the counter-signature list
        /// </summary>
        public void ParseCoSignatures(SignInfo[] coSigners)
        {
            CoSignatures = (coSigners ?? new SignInfo[0]).Select((info, i) => new CarmaCMSSignature(info, this) { Index = i }).ToList();
        }

        /// <summary>
        /// Add counter signature to this signature
        /// </summary>
        public CarmaCMSSignature AddCounterSignature(string comment, string uri, CarmaX509Certificate certificate)
        {
            return Container.AddCounterSignature(comment, uri, certificate, this);
        }
    }
}
