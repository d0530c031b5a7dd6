/*
 * Enumerations of the ASN.1 identifier fields from X.690, tag class, primitive or constructed form
 * and universal tag number, with each value equal to the number that field carries.
 */
namespace Briraria.Carma.Cryptography
{
    /// <summary>Класс тега ASN.1 (X.690).</summary>
    public enum TagClasses
    {
        Universal = 0,
        Application = 1,
        ContextSpecific = 2,
        Private = 3
    }

    /// <summary>Признак составного тега ASN.1 (X.690).</summary>
    public enum TagConstructed
    {
        Primitive = 0,
        /// <summary>
        /// Constructed sets bit 0x20 of the identifier octet, and the class sits in the top two
        /// bits; for example, universal class 0, Constructed and Sequence 16 give 0x30.
        /// </summary>
        Constructed = 1
    }

    /// <summary>Номера универсальных тегов ASN.1 (X.690).</summary>
    public enum UniversalTags
    {
        EndOfContents = 0,
        Boolean = 1,
        Integer = 2,
        BitString = 3,
        OctetString = 4,
        Null = 5,
        ObjectIdentifier = 6,
        ObjectDescriptor = 7,
        External = 8,
        Real = 9,
        Enumerated = 10,
        EmbeddedPdv = 11,
        UTF8String = 12,
        RelativeOid = 13,
        /// <summary>
        /// The enum has no members for 14 and 15.
        /// </summary>
        Sequence = 16,
        Set = 17,
        NumericString = 18,
        PrintableString = 19,
        T61String = 20,
        VideotexString = 21,
        IA5String = 22,
        UtcTime = 23,
        GeneralizedTime = 24,
        GraphicString = 25,
        VisibleString = 26,
        GeneralString = 27,
        UniversalString = 28,
        CharacterString = 29,
        BmpString = 30
    }
}
