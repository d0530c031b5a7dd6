/*
 * Holds the parts of one parsed ASN.1 item: tag class, constructed flag, tag number and name, two
 * lengths and two byte arrays. Each property only reads or writes its backing field, with no
 * checks.
 */
namespace Briraria.Carma.Cryptography
{
    public class Asn1ItemData
    {
        TagClasses tagClass;
        TagConstructed tagConstructedFlag;
        UniversalTags tagNumber;
        string tagName;
        /// <summary>
        /// Stored as a long. Nothing in this class ties it to the actual length of EncodedData or
        /// BytesToParse.
        /// </summary>
        long headerLength;
        long bytesToParseLength;
        /// <summary>
        /// May hold a different array than EncodedData. Nothing here links the two arrays.
        /// </summary>
        byte[] bytesToParse;
        byte[] encodedData;

        public TagClasses TagClass
        {
            get { return tagClass; }
            set { tagClass = value; }
        }

        public TagConstructed TagConstructedFlag
        {
            get { return tagConstructedFlag; }
            set { tagConstructedFlag = value; }
        }

        public UniversalTags TagNumber
        {
            get { return tagNumber; }
            set { tagNumber = value; }
        }

        public string TagName
        {
            get { return tagName; }
            set { tagName = value; }
        }

        public long HeaderLength
        {
            get { return headerLength; }
            set { headerLength = value; }
        }

        public long BytesToParseLength
        {
            get { return bytesToParseLength; }
            set { bytesToParseLength = value; }
        }

        public byte[] EncodedData
        {
            get { return encodedData; }
            set { encodedData = value; }
        }

        public byte[] BytesToParse
        {
            get { return bytesToParse; }
            set { bytesToParse = value; }
        }
    }
}
