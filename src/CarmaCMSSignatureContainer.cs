using Briraria.Carma.Cryptography.Client;
using Briraria.Carma.Cryptography.PKI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Briraria.Carma.Cryptography
{
    /// <summary>
    /// Class for parse CarmaCMS Signatures
    /// </summary>
    public class CarmaCMSSignatureContainer : CarmaContextObject
    {
        /// <summary>
        /// List of CarmaCMS Siganture information
        /// </summary>
        public List<CarmaCMSSignature> Signatures { get; set; }

        /// <summary>
        /// Signature byte aray
        /// </summary>
        public byte[] SignatureData { get; private set; }
        
        /// <summary>
        /// Signed byte array. If unmarked then null
        /// </summary>
        public byte[] SignedData { get; private set; }
        
        /// <summary>
        /// Content flag
        /// </summary>
        public bool IsAttached { get; private set; }

        /// <summary>
        /// IsSigned flag
        /// </summary>
        public bool IsSigned
        {
            get { return Signatures != null && Signatures.Count > 0; }
        }

        /// <summary>
        /// Valid status string
        /// </summary>
        public const string SigValidString = "DONE Valid";

        /// <summary>
        /// Valid certificate status string
        /// </summary>
        public const string CertValidString = "Valid";

        /// <summary>
        /// Invalid certificate status string
        /// </summary>
        public const string CertInvalidString = "INVALID";

        /// <summary>
        /// Sign time item key
        /// </summary>
        public const string SignTimeKeyString = "SignTime";

        /// <summary>
        /// Sign time UTC item key
        /// </summary>
        public const string SignTimeUTCKeyString = "SignTimeUTC";

        private string technicalVerifyResult;

        /// <summary>
        /// Constructor. Initialize Signatures list
        /// </summary>
        public CarmaCMSSignatureContainer(CarmaCryptoServiceContext cryptoContext = null)
        {
            if (cryptoContext != null)
                context = cryptoContext;
            Signatures = new List<CarmaCMSSignature>();
        }

        /// <summary>
        /// Load signature information
        /// </summary>
        /// <param name="signature"></param>
        public virtual void Load(byte[] signature, byte[] data)
        {
            ParseSignInfoArray(context.CarmaClient.GetSignInfo(data, signature));
            SignatureData = signature;
            SignedData = data;
            IsAttached = false;
        }

        /// <summary>
        /// Load signature information
        /// </summary>
        /// <param name="attachedSignature"></param>
        public void Load(byte[] attachedSignature)
        {
            ParseSignInfoArray(context.CarmaClient.GetSignInfo(attachedSignature, null));
            SignatureData = attachedSignature;
            if (SignedData == null)
                SignedData = context.CarmaClient.GetSignedData(SignatureData);
            IsAttached = true;
        }

        private void ParseSignInfoArray(SignInfo[] signInfos)
        {            
            for (int i = 0; i < signInfos.Length; i++)
            {
                var id = signInfos[i].SignId;
                if (string.IsNullOrEmpty(id))
                    id = Convert.ToString(i);
                var signature = Signatures.Find(p => p.Id == id);
                if (signature == null)
                {
                    CarmaCMSSignature newSig = new CarmaCMSSignature(signInfos[i], null);
                    if (string.IsNullOrEmpty(newSig.Id))
                        newSig.Id = id;
                    newSig.Container = this;
                    newSig.Index = i;
                    Signatures.Add(newSig);
                }
                else
                {
                    signature.ParseCoSignatures(signInfos[i].CoSigners);
                    signature.Index = i;
                }
            }
        }

        /// <summary>
        /// Reload signature
        /// </summary>
        /// <param name="signature"></param>
        private void ReloadSignature(byte[] signature)
        {
            if (IsAttached)
                Load(signature);
            else
                Load(signature, SignedData);
        }

        /// <summary>
        /// Create object with data
        /// </summary>
        /// <param name="data"></param>
        /// <param name="isAttached"></param>
        /// <returns></returns>
        public static CarmaCMSSignatureContainer CreateNew(byte[] data, bool isAttached = false, CarmaCryptoServiceContext cryptoContext = null)
        {
            var sigContainer = new CarmaCMSSignatureContainer(cryptoContext);
            sigContainer.SignedData = data;
            sigContainer.IsAttached = isAttached;
            return sigContainer;
        }

        /// <summary>
        /// Add new signature
        /// </summary>
        /// <param name="comment"></param>
        /// <param name="uri"></param>
        /// <param name="certificate"></param>
        /// <returns></returns>
        public virtual CarmaCMSSignature AddSignature(string comment, string uri, CarmaX509Certificate certificate)
        {
            certificate.SelectStore();
            bool allowAdd = IsSigned;
            byte[] sig = null;
            if (IsAttached)
                sig = context.CarmaClient.Sign2((allowAdd ? SignatureData : SignedData), null, certificate.CertID, CertInclude.FullChain, IsAttached, allowAdd, comment, uri);            
            else
                sig = context.CarmaClient.Sign2(SignedData, SignatureData, certificate.CertID, CertInclude.FullChain, IsAttached, allowAdd, comment, uri);
            ReloadSignature(sig);
            return Signatures.Last();
        }

        /// <summary>
        /// Add counter signature
        /// </summary>
        /// <param name="comment"></param>
        /// <param name="uri"></param>
        /// <param name="certificate"></param>
        /// <param name="signature"></param>
        /// <returns></returns>
        internal CarmaCMSSignature AddCounterSignature(string comment, string uri, CarmaX509Certificate certificate, CarmaCMSSignature signature)
        {
            certificate.SelectStore();
            byte[] sig = context.CarmaClient.CoSign(SignatureData, certificate.CertID, CertInclude.No, (uint)signature.Index, IsAttached, comment, uri);
            ReloadSignature(sig);
            return signature.CoSignatures.Last();
        }
    }
}
