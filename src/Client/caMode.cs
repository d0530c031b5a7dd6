/*
 * Lists the operation codes sent to the service, and separately which certificates a signature
 * includes. The caMode members have no explicit values, so each number is the member's position
 * counting from zero: mode_testconn is 0, mode_enumstore is 1 and mode_getEncCmsInfo is 33.
 * Inserting or reordering members changes the number of every member after that point.
 */
namespace Briraria.Carma.Cryptography.Client
{
    /// <summary>
    /// Режим (операция) запроса к сервису КАРМА; передаётся в поле mode числом.
    /// </summary>
    public enum caMode
    {
        mode_testconn,
        mode_enumstore,
        mode_enumcert,
        mode_getcert,
        mode_getcertinfo2,
        mode_getcertinfo2multy,
        mode_setcert2,
        mode_setcertpk,
        mode_parsecert,
        mode_parseCertDefaultDnFormat,
        mode_deleteCertFromTempStore,
        mode_import,
        mode_showcert,
        mode_streamhash,
        mode_streamsign,
        mode_sign_pack,
        mode_signhash,
        mode_SignRaw,
        mode_SignHashRaw,
        mode_VerifyRaw,
        mode_streamverify,
        mode_verifystreamsignature,
        mode_streamsigninfo,
        mode_decode,
        mode_streamcosign,
        mode_streamconvertsigntype,
        mode_getSignCmsInfo,
        mode_streamshowsign,
        mode_streamshowsignMulty,
        mode_streammultyenc,
        mode_streamdecode,
        mode_streamenvelope,
        mode_getreciplist,
        mode_getEncCmsInfo,
        /// <summary>
        /// mode_encSimmetric is 34 and mode_decSimmetric is 35; the symmetric encryption calls send
        /// these positions.
        /// </summary>
        mode_encSimmetric,
        mode_decSimmetric,
        mode_encryptsimple,
        mode_stream_encryptsimple,
        mode_decryptsimple,
        mode_stream_decryptsimple,
        mode_parsecrl,
        mode_parseAttrCert,
        mode_getAttrCertInfo,
        mode_verifyCertSignature,
        mode_verifyCRLSignature,
        mode_checkEncapTSP,
        mode_getAsn1Structure
    }

    /// <summary>
    /// Какие сертификаты включать в подпись.
    /// </summary>
    public enum CertInclude
    {
        /// <summary>Без сертификатов.</summary>
        No,
        /// <summary>Вся цепочка сертификатов.</summary>
        FullChain,
        /// <summary>Только сертификат подписанта.</summary>
        endUser
    }
}
