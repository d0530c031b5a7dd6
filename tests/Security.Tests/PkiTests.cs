/*
 * Checks the service's PKI parsers and verifiers on objects built locally with .NET: a CRL
 * revoking the fixture user, an attribute certificate for that user, issuer signatures on a
 * certificate and a CRL, an RFC 3161 time-stamp token, and an ASN.1 listing. Times start from
 * midnight UTC today, so values compare equal after encodings that drop fractions of a second.
 * Each parser is also fed the wrong kind of object to show that it throws.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Briraria.Carma.Cryptography;
using Briraria.Carma.Cryptography.Client;

namespace Security.Tests;

[Collection("service")]
public class PkiTests(ServiceFixture service)
{
    /// <summary>
    /// Today's date at midnight UTC, which has no sub-second part to lose in encoding.
    /// </summary>
    private static readonly DateTimeOffset Now = new(DateTime.UtcNow.Date, TimeSpan.Zero);

    /// <summary>
    /// Signed by the fixture CA with number 42, valid from Now for seven days, and listing the user
    /// as revoked an hour before Now.
    /// </summary>
    private byte[] MakeCrl()
    {
        var builder = new CertificateRevocationListBuilder();
        builder.AddEntry(service.User, Now.AddHours(-1));
        return builder.Build(service.Ca, 42, Now.AddDays(7), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1, Now);
    }

    /// <summary>
    /// days shifts the whole 30-day window, so -60 gives a certificate whose validity ended 30 days
    /// ago.
    /// </summary>
    private byte[] MakeAttrCert(int days = 0) => ServiceFixture.MakeAttrCert(service.User, service.Ca, 0x1234, Now.AddDays(days), Now.AddDays(days + 30));

    [Fact]
    public void A_crl_is_parsed()
    {
        var crl = service.NewContext().CarmaClient.ParseCrl(MakeCrl());
        Assert.Equal(service.Ca.Subject, crl.m_Issuer);
        Assert.Equal(42, crl.m_Number);
        Assert.Equal(Now.UtcDateTime, crl.m_ValidFromUTC);
        Assert.Equal(Now.AddDays(7).UtcDateTime, crl.m_ValidToUTC);
        Assert.Equal([service.User.SerialNumber], crl.m_RevokedCertsId);
        // The authority key id equals the CA's subject key identifier, which MakeCa added and the
        // CRL builder carries into the CRL.
        Assert.Equal(service.Ca.Extensions.OfType<X509SubjectKeyIdentifierExtension>().Single().SubjectKeyIdentifier, crl.m_AuthorityKeyId);
    }

    [Fact]
    public async Task An_attribute_certificate_is_parsed_and_found_again_by_its_id()
    {
        var client = service.NewContext().CarmaClient;
        var der = MakeAttrCert();
        var info = client.ParseAttrCert(der);
        // Version reads 2 although MakeAttrCert writes INTEGER 1, because v2 is encoded as 1.
        Assert.Equal(2, info.Version);
        Assert.Equal(service.User.SerialNumber, info.HolderSerial);
        Assert.Equal(service.User.Issuer, info.HolderIssuer);
        Assert.Equal(service.Ca.Subject, info.Issuer);
        // Serial 0x1234 comes back as hex text.
        Assert.Equal("1234", info.Serial);
        Assert.Equal("1.2.840.113549.1.1.11", info.SignatureAlg.Value);
        Assert.Equal((Now.UtcDateTime, Now.AddDays(30).UtcDateTime), (info.ValidFromUTC, info.ValidToUTC));
        var role = Assert.Single(info.Attributes);
        Assert.Equal("2.5.4.72", role.OidValue);
        Assert.Equal("urn:role:auditor", role.FormattedData);
        Assert.Equal(der, info.RawData);

        // Both async parsers give the same Id for the same bytes, and GetCertAttrInfo finds the
        // certificate by that Id, together with its validity.
        Assert.Equal(info.Id, (await client.ParseAttrCertAsync(der)).Id);
        Assert.Equal(info.Id, (await client.ParseAttrCerts(der, default)).Id);
        var again = client.GetCertAttrInfo(info.Id);
        Assert.Equal((info.HolderSerial, info.Issuer, "urn:role:auditor"), (again.HolderSerial, again.Issuer, again.Attributes.Single().FormattedData));
        // A current certificate gives NoError and 0; one whose window has passed gives
        // NotTimeValid and 1.
        Assert.Equal((X509ChainStatusFlags.NoError, 0), (again.Validity, again.ValidityNumber));
        var expired = client.GetCertAttrInfo(client.ParseAttrCert(MakeAttrCert(-60)).Id);
        Assert.Equal((X509ChainStatusFlags.NotTimeValid, 1), (expired.Validity, expired.ValidityNumber));

        Assert.Throws<CarmaServiceException>(() => client.ParseAttrCert(MakeCrl()));
        // An Id that was never parsed yields NeedCertException.
        Assert.Throws<NeedCertException>(() => client.GetCertAttrInfo("00"));
    }

    [Fact]
    public void Issuer_signatures_of_a_certificate_and_a_crl_are_checked()
    {
        var other = ServiceFixture.MakeCa("CN=Other CA");
        // The other CA goes under pki/CA without a key, and the current stores are set to
        // sscu/Root and pki/CA so that both issuer thumbprints resolve.
        service.AddToStore("CA", other, withKey: false, location: "pki");
        var client = service.NewContext().CarmaClient;
        client.SetStores([new CarmaStoreNameAddress("sscu", "Root"), new CarmaStoreNameAddress("pki", "CA")]);
        var crl = MakeCrl();

        var valid = client.VerifyCertificateSignature(service.User.RawData, service.Ca.Thumbprint);
        Assert.True(valid.IsSignValid && valid.IsCertValid, valid.ToString());
        Assert.True(client.VerifyCRLSignature(crl, service.Ca.Thumbprint).IsSignValid);
        // The other CA holds a different key, so the check returns false rather than throwing.
        Assert.False(client.VerifyCertificateSignature(service.User.RawData, other.Thumbprint).IsSignValid);
        Assert.False(client.VerifyCRLSignature(crl, other.Thumbprint).IsSignValid);
        // A certificate passed as a CRL is refused.
        Assert.Throws<CarmaServiceException>(() => client.VerifyCRLSignature(service.User.RawData, service.Ca.Thumbprint));
    }

    [Fact]
    public void A_time_stamp_token_is_checked_and_decoded()
    {
        var client = service.NewContext().CarmaClient;
        var tsa = ServiceFixture.MakeTsa();
        var hash = SHA256.HashData("data"u8);
        var token = ServiceFixture.MakeTimeStamp(hash, tsa, Now);
        // This token carries the TSA certificate, so no store is needed to verify it.
        var tst = client.ChechEncapsulatesTimeStamp(token);
        // Serial is the bytes 0A 0B as hex, and policy and hash OID are those given to
        // MakeTimeStamp.
        Assert.Equal(("0A0B", "1.2.3.4.5", "2.16.840.1.101.3.4.2.1"), (tst.Serial, tst.Policy, tst.HashAlgorithm));
        Assert.Equal(Convert.ToHexString(hash), tst.HashValue);
        Assert.Equal(Now.UtcDateTime, tst.TimeStampUTC);

        // a token without the TSA certificate is checked with the one in a store; the signature value ends the token
        service.AddToStore("TSA", tsa, withKey: false, location: "pki");
        token = ServiceFixture.MakeTimeStamp(hash, tsa, Now, withCert: false);
        Assert.Equal("0A0B", client.ChechEncapsulatesTimeStamp(token).Serial);
        // Flipping a bit of the last byte alters the signature value, so verification fails.
        token[^1] ^= 1;
        Assert.Throws<CarmaServiceException>(() => client.ChechEncapsulatesTimeStamp(token));
        Assert.Throws<CarmaServiceException>(() => client.ChechEncapsulatesTimeStamp(MakeCrl()));
    }

    [Fact]
    public void The_asn1_structure_of_a_certificate_is_listed()
    {
        var der = service.User.RawData;
        // The listing is UTF-8 text with one line per element; empty lines are dropped.
        var lines = Encoding.UTF8.GetString(service.NewContext().CarmaClient.GetAsn1Structure(der)).Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
        // A 2048-bit RSA certificate is between 256 and 65535 bytes, so its outer length takes
        // 0x82 and two bytes, giving a 4-byte header and length der.Length - 4.
        Assert.Equal($"Universal Sequence Constructed header=4 length={der.Length - 4}", lines[0]);
        // Lines are compared trimmed, so nesting indentation does not matter; a one-byte INTEGER
        // and the 9-byte sha256WithRSAEncryption OID both occur in the certificate.
        Assert.Contains(lines, l => l.Trim() == "Universal Integer Primitive header=2 length=1");
        Assert.Contains(lines, l => l.Trim() == "Universal ObjectIdentifier Primitive header=2 length=9");
    }
}
