/*
 * Round-trips data through the service's public-key and shared-secret encryption with every client
 * overload, and checks recipient lists, CMS info and the argument guards. Certificates for two
 * recipients, a non-recipient and a public-only holder are made once and written under enc/My.
 * Every test then gets a fresh context whose current stores include enc/My and whose stream buffer
 * is 4096 bytes, smaller than the 10000-byte payload. Output of each encrypt overload must open
 * with each decrypt overload, which ties them all to one message format.
 */
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using Briraria.Carma.Cryptography;
using Briraria.Carma.Cryptography.Client;

namespace Security.Tests;

[Collection("service")]
public class EncryptionTests(ServiceFixture service)
{
    /// <summary>
    /// Guards the one-time creation of the static certificates, which are shared by every test
    /// instance.
    /// </summary>
    private static readonly object Lock = new();
    /// <summary>
    /// Null until the first Context() call fills them; later calls reuse them, so enc/My is written
    /// only once.
    /// </summary>
    private static X509Certificate2 a, b, other, publicOnly;
    /// <summary>
    /// New random bytes on each run; 10000 bytes spans three 4096-byte chunks (4096 + 4096 + 1808).
    /// </summary>
    private static readonly byte[] Data = RandomNumberGenerator.GetBytes(10000);
    /// <summary>
    /// Thirty-two bytes, the one secret length the guards accept: the guard test shows 16, 31 and
    /// 33 bytes refused.
    /// </summary>
    private static readonly byte[] Secret = RandomNumberGenerator.GetBytes(32);

    /// <summary>A client whose current stores add enc/My, where recipients A and B, a third certificate
    /// (all with keys) and one without its key are kept; small chunks so streams go in several parts.</summary>
    private CarmaClient Client() => Context().CarmaClient;

    /// <summary>
    /// The certificates are created inside the lock, but each call builds a new context, so
    /// settings made on one test's client do not reach another's.
    /// </summary>
    private CarmaCryptoServiceContext Context()
    {
        lock (Lock)
        {
            if (a == null)
            {
                a = ServiceFixture.MakeUser("CN=Recipient A", service.Ca);
                b = ServiceFixture.MakeUser("CN=Recipient B", service.Ca);
                other = ServiceFixture.MakeUser("CN=Not a recipient", service.Ca);
                publicOnly = ServiceFixture.MakeUser("CN=Public only", service.Ca);
                foreach (var cert in new[] { a, b, other })
                    service.AddToStore("My", cert, withKey: true, location: "enc");
                service.AddToStore("My", publicOnly, withKey: false, location: "enc");
            }
        }
        var context = service.NewContext();
        // The default entry stays first and enc/My is added, so the thumbprints of a, b, other and
        // publicOnly can be found.
        context.CarmaClient.SetStores([new CarmaStoreNameAddress("enc", "My")]);
        context.CarmaClient.StreamBufferSize = 4096;
        return context;
    }

    /// <summary>
    /// Copies from the stream's current position to its end; the streams returned by the client are
    /// read this way without rewinding.
    /// </summary>
    private static byte[] Bytes(Stream stream)
    {
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// Files go in the store folder root, which DisposeAsync deletes, and a GUID name keeps them
    /// from colliding.
    /// </summary>
    private string TempFile(byte[] content)
    {
        var path = Path.Combine(service.StoreFolder, Guid.NewGuid() + ".bin");
        File.WriteAllBytes(path, content);
        return path;
    }

    [Fact]
    public async Task Data_encrypted_to_two_certificates_decrypts_for_each_and_not_for_a_third()
    {
        var client = Client();
        string[] recipients = [a.Thumbprint, b.Thumbprint];
        var dataFile = TempFile(Data);
        // Encrypt with a path reads the file; a null sender means only the listed recipients can
        // decrypt.
        var fromFile = client.Encrypt(dataFile, null, recipients);
        // Opening with FileShare.None succeeds only if no handle is still open on the file, so
        // this checks that Encrypt closed it.
        using (new FileStream(dataFile, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { } // closed again
        // Eight ways of encrypting the same data to a and b; only the first names a sender.
        byte[][] encrypted =
        [
            client.Encrypt(Data, service.User.Thumbprint, recipients),
            client.Encrypt(new MemoryStream(Data), null, recipients),
            fromFile,
            Bytes(client.EncryptStream(new MemoryStream(Data), null, recipients)),
            Bytes(client.EncryptStream(dataFile, null, recipients)),
            Bytes(await client.EncryptStreamAsync(new MemoryStream(Data), null, recipients)),
            Bytes(await client.EncryptStreamAsync(a.Thumbprint + ";" + b.Thumbprint, new MemoryStream(Data), default)),
            Bytes(await client.MultiEncryptDataToStreamAsync(null, recipients, new MemoryStream(Data))),
        ];
        // Each message must open for a as bytes and for b as a stream, and be refused for other,
        // who is not a recipient.
        foreach (var message in encrypted)
        {
            Assert.Equal(Data, client.Decrypt(message, a.Thumbprint));
            Assert.Equal(Data, client.Decrypt(new MemoryStream(message), b.Thumbprint));
            Assert.Throws<CarmaServiceException>(() => client.Decrypt(message, other.Thumbprint));
        }
        // the sender can read what it sent
        Assert.Equal(Data, client.Decrypt(encrypted[0], service.User.Thumbprint));
        // The second message is written to a file to exercise the path overload of Decrypt.
        Assert.Equal(Data, client.Decrypt(TempFile(encrypted[1]), a.Thumbprint));
        Assert.Equal(Data, Bytes(client.DecryptStream(new MemoryStream(encrypted[2]), b.Thumbprint)));
        Assert.Equal(Data, Bytes(await client.DecryptStreamAsync(new MemoryStream(encrypted[3]), a.Thumbprint)));
        var selfFile = TempFile(encrypted[4]);
        // DecryptFileSelf replaces the file's content with the plaintext in place.
        client.DecryptFileSelf(selfFile, b.Thumbprint);
        Assert.Equal(Data, File.ReadAllBytes(selfFile));

        // A small DER SEQUENCE of an INTEGER and a UTF8String, used as opaque attribute bytes: the
        // test only checks that they come back unchanged.
        var writer = new AsnWriter(AsnEncodingRules.DER);
        writer.PushSequence();
        writer.WriteInteger(1);
        writer.WriteCharacterString(UniversalTagNumber.UTF8String, "role=encryptor");
        writer.PopSequence();
        var attrCert = writer.Encode();
        // The envelope is made for a alone, so b is refused.
        var envelope = Bytes(await client.ProduceEncryptResponseStreamAsync(a.Thumbprint, attrCert, new MemoryStream(Data), default));
        Assert.Equal(Data, client.Decrypt(envelope, a.Thumbprint));
        Assert.Throws<CarmaServiceException>(() => client.Decrypt(envelope, b.Thumbprint));
        // The result decodes as a standard CMS EnvelopedData, with the bytes passed in as the
        // value of its single unprotected attribute.
        var cms = new EnvelopedCms();
        cms.Decode(envelope);
        Assert.Equal(attrCert, Assert.Single(cms.UnprotectedAttributes.Cast<CryptographicAttributeObject>()).Values[0].RawData);
    }

    [Fact]
    public void Cipher_encrypts_and_decrypts_through_a_context()
    {
        // CarmaCipher works straight from the context; single names one recipient, and multi also
        // names a sender.
        var cipher = new CarmaCipher(Context());
        var single = cipher.EncryptData(Data, null, a.Thumbprint);
        var multi = cipher.EncryptData(Data, service.User.Thumbprint, [a.Thumbprint, b.Thumbprint]);
        Assert.Equal(Data, cipher.DecryptData(single, a.Thumbprint));
        Assert.Equal(Data, cipher.DecryptData(multi, b.Thumbprint));
        // b is not among the recipients of single.
        Assert.Throws<CarmaServiceException>(() => cipher.DecryptData(single, b.Thumbprint));
    }

    [Fact]
    public async Task Recipients_and_cms_info_of_an_encrypted_message()
    {
        var client = Client();
        // The sender is added to the recipients, so three thumbprints are expected.
        var message = client.Encrypt(Data, service.User.Thumbprint, [a.Thumbprint, b.Thumbprint]);
        // RecipientInfos is a SET OF: the order is the encoding's
        var expected = new[] { a.Thumbprint, b.Thumbprint, service.User.Thumbprint }.Order();
        var file = TempFile(message);
        Assert.Equal(expected, client.GetRecipientsList(message).Order());
        Assert.Equal(expected, client.GetRecipientsList(file).Order());
        Assert.Equal(expected, (await client.GetRecipientsListAsync(file)).Order());
        Assert.Equal(expected, (await client.GetRecipientsListAsync(new MemoryStream(message))).Order());
        // SignDataBinStreamOutput is used here to return the same recipient list from a stream.
        Assert.Equal(expected, (await client.SignDataBinStreamOutput(new MemoryStream(message))).Order());

        var info = client.GetEncCmsInfo(message);
        // The PKCS #7 enveloped-data content type.
        Assert.Equal("1.2.840.113549.1.7.3", info.ContentType);
        // Certs holds only the sender's certificate; with a null sender it is empty, as the next
        // line shows.
        Assert.Equal(service.User.Thumbprint, Assert.Single(info.Certs).CertId);
        Assert.Empty(client.GetEncCmsInfo(client.Encrypt(Data, null, [a.Thumbprint])).Certs);
        // Plain data is not a CMS message, and the service refuses it.
        Assert.Throws<CarmaServiceException>(() => client.GetRecipientsList(Data));
    }

    [Fact]
    public async Task Shared_secret_round_trips_and_a_wrong_secret_fails()
    {
        var client = Client();
        var wrong = RandomNumberGenerator.GetBytes(32);
        // Four outputs, from EncryptSymmetricAsync and encryptStreamAsync, each given bytes and
        // given a stream.
        var symmetric = Bytes(await client.EncryptSymmetricAsync(Data, Secret));
        var symmetricStream = Bytes(await client.EncryptSymmetricAsync(new MemoryStream(Data), Secret));
        var simple = Bytes(await client.encryptStreamAsync(Data, Secret));
        var simpleStream = Bytes(await client.encryptStreamAsync(new MemoryStream(Data), Secret));
        // Each output is opened by a different method from the one that made it, so all four share
        // one format.
        Assert.Equal(Data, Bytes(await client.DecryptSymmetricAsync(new MemoryStream(symmetric), Secret)));
        Assert.Equal(Data, Bytes(await client.DecryptSymmetricAsync(simple, Secret)));
        Assert.Equal(Data, Bytes(await client.DecryptSimpleAsync(symmetricStream, Secret)));
        Assert.Equal(Data, Bytes(await client.DecryptStreamAsync(new MemoryStream(simpleStream), Secret)));
        // Encrypting the same data with the same secret twice gives different bytes.
        Assert.NotEqual(simple, simpleStream);

        // A different 32-byte secret makes each decrypt path throw the service's exception instead
        // of returning data.
        await Assert.ThrowsAsync<CarmaServiceException>(() => client.DecryptSimpleAsync(simple, wrong));
        await Assert.ThrowsAsync<CarmaServiceException>(() => client.DecryptStreamAsync(new MemoryStream(simple), wrong));
        await Assert.ThrowsAsync<CarmaServiceException>(() => client.DecryptSymmetricAsync(simple, wrong));
        // the symmetric methods have no guards: the service refuses a short secret
        await Assert.ThrowsAsync<CarmaServiceException>(() => client.EncryptSymmetricAsync(Data, new byte[16]));
    }

    [Fact]
    public async Task Guards_refuse_a_bad_secret_and_empty_data_before_any_request()
    {
        // Nothing listens on loopback port 1, so only the guards' own argument exceptions can pass
        // these checks.
        var client = new CarmaClient("http://127.0.0.1:1");
        var input = new MemoryStream(Data);
        // Secrets of 31, 33 and 16 bytes and a null secret are refused, as are empty arrays and
        // empty streams.
        await Assert.ThrowsAsync<ArgumentException>(() => client.DecryptSimpleAsync(Data, new byte[31]));
        await Assert.ThrowsAsync<ArgumentNullException>(() => client.encryptStreamAsync(Data, null));
        await Assert.ThrowsAsync<ArgumentException>(() => client.encryptStreamAsync(input, new byte[33]));
        await Assert.ThrowsAsync<ArgumentException>(() => client.DecryptStreamAsync(input, new byte[16]));
        await Assert.ThrowsAsync<ArgumentException>(() => client.DecryptSimpleAsync([], Secret));
        await Assert.ThrowsAsync<ArgumentException>(() => client.encryptStreamAsync(Array.Empty<byte>(), Secret));
        await Assert.ThrowsAsync<ArgumentException>(() => client.encryptStreamAsync(new MemoryStream(), Secret));
        // At its end the stream has nothing left to read, so it counts as empty although its
        // length is 10000.
        input.Position = Data.Length;
        await Assert.ThrowsAsync<ArgumentException>(() => client.DecryptStreamAsync(input, Secret));
    }

    [Fact]
    public void Unknown_recipients_are_asked_for_and_a_certificate_without_its_key_cannot_decrypt()
    {
        var client = Client();
        // Made but never stored, so the service cannot find this thumbprint.
        var missing = ServiceFixture.MakeUser("CN=Nowhere", service.Ca).Thumbprint;
        // NeedCertException carries the missing thumbprint in NeedCertId, whether a recipient or
        // the sender is missing.
        Assert.Equal(missing, Assert.Throws<NeedCertException>(() => client.Encrypt(Data, null, [a.Thumbprint, missing])).NeedCertId);
        Assert.Throws<NeedCertException>(() => client.Encrypt(Data, missing, [a.Thumbprint]));
        // Encrypting needs only the public certificate, but decrypting needs the private key,
        // which the .cer file lacks.
        var message = client.Encrypt(Data, null, [publicOnly.Thumbprint]);
        Assert.Equal([publicOnly.Thumbprint], client.GetRecipientsList(message));
        Assert.Throws<CarmaServiceException>(() => client.Decrypt(message, publicOnly.Thumbprint));
    }
}
