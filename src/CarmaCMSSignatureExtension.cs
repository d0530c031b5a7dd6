/*
 * Builds a signature extension from a dictionary of four named entries. It picks a subclass by
 * OID, copies the entries into properties, then lets the chosen type parse its own data.
 */
using System.Collections.Generic;

namespace Briraria.Carma.Cryptography
{
    public class CarmaCMSSignatureExtension
    {
        public const string GraphSignExtensionOID = "1.2.840.113549.1.7.1";
        public const string TimeStampExtensionOID = "1.2.840.113549.1.9.16.2.14";

        public string OID { get; set; }
        public object Data { get; set; }
        public string IntrepetedString { get; set; }
        public string Name { get; set; }

        /// <summary>
        /// A null dictionary gives null. A missing key throws from the indexer, and a non-string
        /// value under a string key throws on the cast.
        /// </summary>
        public static CarmaCMSSignatureExtension ParseDictionary(Dictionary<string, object> dictionary)
        {
            if (dictionary == null)
                return null;
            CarmaCMSSignatureExtension extension;
            string OID = (string)dictionary["ExtensionOID"];
            object Data = dictionary["ExtensionInterpretedData"];
            string interpretedString = (string)dictionary["ExtensionInterpretedString"];
            string ExtName = (string)dictionary["ExtensionName"];

            // For example, an OID of 1.2.840.113549.1.9.16.2.14 yields a
            // CarmaCMSTimeStampExtension. Any OID not listed falls back to the plain base type.
            switch (OID)
            {
                case GraphSignExtensionOID:
                    extension = new CarmaCMSGraphSignExtension();
                    break;
                case TimeStampExtensionOID:
                    extension = new CarmaCMSTimeStampExtension();
                    break;
                default:
                    extension = new CarmaCMSSignatureExtension();
                    break;
            }
            extension.OID = OID;
            extension.Data = Data;
            extension.IntrepetedString = interpretedString;
            extension.Name = ExtName;
            // This runs last so that overrides can read OID and Data. Calling it before the
            // assignments would leave them null.
            extension.ParseData();
            return extension;
        }
        /// <summary>
        /// The base type has nothing to parse. Subclasses override this to interpret Data.
        /// </summary>
        internal virtual void ParseData()
        {
        }
    }
}
