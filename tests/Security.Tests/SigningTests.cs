/*
 * Exercises a CMS signing client against a shared service fixture, covering attached, detached,
 * hash, raw, counter- and attribute-certificate signatures, plus verification, signature info and
 * a signature container. Each test opens a fresh context from the fixture and signs the fixed
 * payload with the fixture user's certificate, or with certificates it adds to the fixture's "My"
 * store. Results are checked two ways: independently through .NET's SignedCms in CheckedByDotNet,
 * and through the client's own verify and info calls. Small helpers wrap bytes in streams, drain
 * returned streams and write temporary files so that the byte, stream and file-path overloads can
 * all be fed the same payload.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using Briraria.Carma.Cryptography;
using Briraria.Carma.Cryptography.Client;
using Briraria.Carma.Cryptography.PKI;

namespace Security.Tests;

/// <summary>
/// The collection attribute makes every test here share one ServiceFixture instance, so
/// certificates added to its stores by one test remain visible to later ones.
/// </summary>
[Collection("service")]
public class SigningTests(ServiceFixture service)
{
    /// <summary>
    /// One fixed payload; CheckedByDotNet compares decoded content against it, so every signature a
    /// test checks that way must cover exactly these bytes.
    /// </summary>
    private static readonly byte[] Data = "data to sign"u8.ToArray();
    /// <summary>
    /// Thumbprint of the fixture's default signer, which the client uses to look the certificate
    /// up.
    /// </summary>
    private string Id => service.User.Thumbprint;

    private static MemoryStream In(byte[] bytes) => new(bytes);

    /// <summary>
    /// Drains the stream from its current position, so a stream that has already been read must be
    /// rewound before calling this.
    /// </summary>
    private static byte[] Bytes(Stream stream) { using var ms = new MemoryStream(); stream.CopyTo(ms); return ms.ToArray(); }

    /// <summary>
    /// Each call gets a random file name under the fixture's store folder, so files written within
    /// one test never overwrite each other.
    /// </summary>
    private string TempFile(byte[] bytes) { var path = Path.Combine(service.StoreFolder, Guid.NewGuid() + ".bin"); File.WriteAllBytes(path, bytes); return path; }

    /// <summary>.NET's own check: the signature verifies over the data and holds it when attached.</summary>
    private void CheckedByDotNet(byte[] signature, bool attached, int signers = 1)
    {
        // A detached signature holds no content, so the payload must be supplied up front; an
        // attached one brings its own content through Decode.
        var cms = attached ? new SignedCms() : new SignedCms(new ContentInfo(Data), true);
        cms.Decode(signature);
        // Passing true checks only the signature values, not chain trust, and the extra collection
        // supplies signer certificates that the CMS itself may omit (CertInclude.No).
        cms.CheckSignature(new X509Certificate2Collection(new[] { service.User, service.Ca }), true);
        // For detached input this compares the payload given at construction; for attached input
        // it proves the embedded content is the original data.
        Assert.Equal(Data, cms.ContentInfo.Content);
        Assert.Equal(signers, cms.SignerInfos.Count);
    }

    [Fact]
    public async Task Sign_makes_attached_and_detached_signatures()
    {
        var client = service.NewContext().CarmaClient;
        var dataFile = TempFile(Data);
        CheckedByDotNet(client.Sign(Data, Id), false);
        CheckedByDotNet(client.Sign(In(Data), Id), false);
        CheckedByDotNet(client.Sign(dataFile, Id), false);
        CheckedByDotNet(Bytes(await client.SignAsync(In(Data), Id)), false);
        CheckedByDotNet(client.Sign2(Data, null, Id, CertInclude.FullChain, true), true);
        CheckedByDotNet(client.Sign2(In(Data), null, Id, CertInclude.endUser, true), true);
        CheckedByDotNet(client.Sign2(dataFile, null, Id, CertInclude.FullChain, true), true);
        // Sign2Stream is called with attached set to false, so the result is checked as detached.
        var output = client.Sign2Stream(In(Data), null, Id, CertInclude.No, false);
        var read = Bytes(output);
        CheckedByDotNet(read, false);
        // Rewinding and reading again must give identical bytes, which shows the returned stream
        // is seekable and replays the whole signature.
        output.Position = 0;
        Assert.Equal(read, Bytes(output));
        CheckedByDotNet(Bytes(await client.Sign2StreamAsync(In(Data), null, Id, CertInclude.FullChain, true)), true);
        CheckedByDotNet(Bytes(await client.ProduceSignatureResponseStreamAsync(In(Data), true, null, Id, "c", "u", CertInclude.FullChain, default)), true);
        CheckedByDotNet(Bytes(await client.RequestStreamSignatureAsync(Id, null, In(Data), default)), false);
        var attached = Bytes(await client.SignAsync(CertInclude.FullChain, true, [], Id, "comment", "urn:x", In(Data)));
        CheckedByDotNet(attached, true);
        // Passing the earlier attached signature as the existing CMS adds a second signer rather
        // than replacing it, hence signers: 2.
        CheckedByDotNet(Bytes(await client.SignAsync(CertInclude.endUser, true, attached, Id, null, null, In(Data))), true, signers: 2);
        CheckedByDotNet(Bytes(await client.SignAsync(CertInclude.FullChain, false, [], Id, null, null, In(Data))), false);
        CheckedByDotNet(Bytes(await client.SignAsync(CertInclude.No, true, [], Id, null, null, In(Data))), true);

        // certificates carried: none, the signer's, the chain
        int Certs(CertInclude include) { var cms = new SignedCms(); cms.Decode(client.Sign2(Data, null, Id, include, true)); return cms.Certificates.Count; }
        // The fixture chain is the user plus its CA, so FullChain yields two certificates, endUser
        // one and No none.
        Assert.Equal([0, 1, 2], new[] { Certs(CertInclude.No), Certs(CertInclude.endUser), Certs(CertInclude.FullChain) });
    }

    [Fact]
    public async Task Verify_tells_the_signed_data_from_changed_data_and_checks_the_chain()
    {
        var client = service.NewContext().CarmaClient;
        var detached = client.Sign(Data, Id);
        var attached = client.Sign2(Data, null, Id, CertInclude.FullChain, true);
        var changed = "changed data"u8.ToArray();
        // Every verify overload, whether on byte arrays, streams, or attached and detached
        // signatures, must report both a valid signature and a valid certificate; the message
        // prints the result on failure.
        Assert.All([client.Verify(attached), client.Verify(In(attached)), client.Verify(Data, detached), client.Verify(In(Data), detached),
            await client.VerifyStreamSignatureAsync(Id, detached, null, In(Data), default)], v => Assert.True(v.IsSignValid && v.IsCertValid, v.ToString()));
        // The detached signature no longer matches once the data changes, while certificate
        // validity is not asserted here.
        Assert.All([client.Verify(changed, detached), await client.VerifyStreamSignatureAsync(Id, detached, null, In(changed), default)],
            v => Assert.False(v.IsSignValid));

        // a signer under a CA that is not trusted: the signature is good, the certificate is not
        var stranger = ServiceFixture.MakeUser("CN=Stranger", ServiceFixture.MakeCa("CN=Untrusted CA"));
        service.AddToStore("My", stranger, withKey: true);
        var result = client.Verify(Data, client.Sign(Data, stranger.Thumbprint));
        Assert.True(result.IsSignValid);
        Assert.False(result.IsCertValid);
        Assert.NotEqual(16199, result.CertificateVerifyResult);

        // counter-signed by a self-signed certificate that no Root store holds: the chain is not valid
        var selfSigned = ServiceFixture.MakeCa("CN=Self-signed Counter-signer");
        service.AddToStore("My", selfSigned, withKey: true);
        var counterSigned = client.Verify(Data, client.CoSign(detached, selfSigned.Thumbprint, CertInclude.FullChain, 0, false));
        Assert.True(counterSigned.IsSignValid);
        Assert.False(counterSigned.IsCertValid);
    }

    [Fact]
    public async Task Sign_info_gives_signer_time_comment_uri_and_verify_result_in_every_form()
    {
        var client = service.NewContext().CarmaClient;
        // One second of slack below and two above absorb clock granularity between the service's
        // sign time and this test's clock.
        var before = DateTime.UtcNow.AddSeconds(-1);
        var input = In(Data);
        var detached = client.Sign2(Data, null, Id, CertInclude.FullChain, false, comment: "the comment", uri: "urn:doc");
        var attached = client.Sign2(Data, null, Id, CertInclude.No, true, comment: "the comment", uri: "urn:doc");
        // The same pair of signatures is read through every info overload: bytes, streams, file
        // paths, a null data path for attached files, and async variants.
        var infos = new[]
        {
            client.GetSignInfo(Data, detached), client.GetSignInfo(In(Data), detached), client.GetSignInfo(attached),
            client.GetSignInfo(TempFile(Data), TempFile(detached)), client.GetSignInfo(null, TempFile(attached)),
            await client.GetSignInfoAsync(attached), await client.GetSignInfoAsync(In(Data), detached),
            await client.RetrieveInfo(detached, In(Data), default), await client.RetrieveInfo(null, In(attached), default),
            await client.DecodeMultiformDataCMS(detached, input), await client.DecodeMultiformDataCMS(attached),
        };
        Assert.All(infos, i =>
        {
            // Each result is a list with one entry per top-level signer; both signatures here have
            // a single signer.
            var info = Assert.Single(i);
            Assert.Equal(("the comment", "urn:doc"), (info.Comment, info.Uri));
            Assert.InRange(info.SignTimeUTC!.Value, before, DateTime.UtcNow.AddSeconds(2));
            Assert.Equal(service.User.Subject, info.SignCert.Subject);
            Assert.True(info.VerifyResult.IsSignValid && info.VerifyResult.IsCertValid, info.VerifyResult.ToString());
            // The expected value is the SHA-256 algorithm identifier.
            Assert.Equal("2.16.840.1.101.3.4.2.1", info.HashAlg.Value);
            Assert.NotEmpty(info.SignId);
            Assert.Empty(info.CoSigners);
        });
        Assert.False(client.GetSignInfo(In(Data), detached)[0].IsAttached);
        Assert.True(client.GetSignInfo(attached)[0].IsAttached);
        // Info still parses when the data differs, but its verify result then marks the signature
        // invalid.
        Assert.False(client.GetSignInfo(In("changed"u8.ToArray()), detached)[0].VerifyResult.IsSignValid);
        Assert.True(input.CanRead); // DecodeMultiformDataCMS leaves the caller's stream open

        // parsing again what GenerateDictionary gives, a day-first time and an unset time
        var copy = SignInfo.ParseDictionary(infos[0][0].GenerateDictionary());
        Assert.Equal((infos[0][0].SignTimeUTC, "the comment"), (copy.SignTimeUTC, copy.Comment));
        // The string is read day-first: the first field, 24, cannot be a month, and the parsed
        // value carries the UTC kind.
        Assert.Equal(new DateTime(2025, 9, 24, 14, 59, 51, DateTimeKind.Utc), SignInfo.ParseDictionary(new() { ["SignTimeUTC"] = "24/09/2025 14:59:51" }).SignTimeUTC);
        Assert.Null(SignInfo.ParseDictionary(new() { ["SignTimeUTC"] = null }).SignTimeUTC);
        // A default VerifyResult renders as two empty parts joined by a comma and a space.
        Assert.Equal(", ", new VerifyResult().ToString());
    }

    [Fact]
    public async Task Time_stamp_token_on_a_signer_gives_TstInfo()
    {
        var client = service.NewContext().CarmaClient;
        var cms = new SignedCms(new ContentInfo(Data), true);
        cms.Decode(client.Sign(Data, Id));
        var time = DateTimeOffset.UtcNow.AddMinutes(-5);
        // A signature time-stamp covers the signer's signature value, so the imprint is the
        // SHA-256 of that value.
        var imprint = SHA256.HashData(cms.SignerInfos[0].GetSignature());
        // Added as an unsigned attribute, so the signed attributes and therefore the existing
        // signature stay unchanged.
        cms.SignerInfos[0].AddUnsignedAttribute(new AsnEncodedData("1.2.840.113549.1.9.16.2.14", ServiceFixture.MakeTimeStamp(imprint, ServiceFixture.MakeTsa(), time)));

        Assert.All([client.GetSignInfo(Data, cms.Encode()), await client.DecodeMultiformDataCMS(cms.Encode(), In(Data))], infos =>
        {
            var tst = Assert.Single(infos).TstInfo;
            // Version, policy, serial and hash algorithm are the values the fixture's token is
            // expected to carry; the hash value must equal the imprint in upper-case hex.
            Assert.Equal(("1", "1.2.3.4.5", "2.16.840.1.101.3.4.2.1", Convert.ToHexString(imprint), "0A0B"), (tst.Version, tst.Policy, tst.HashAlgorithm, tst.HashValue, tst.Serial));
            // Compared at whole-second precision in the sortable format, after normalizing both
            // sides to UTC.
            Assert.Equal(time.UtcDateTime.ToString("s"), tst.TimeStampUTC.ToUniversalTime().ToString("s"));
        });
    }

    [Fact]
    public void Counter_signature_goes_to_the_signer_at_the_index()
    {
        var client = service.NewContext().CarmaClient;
        var other = ServiceFixture.MakeUser("CN=Second Signer", service.Ca);
        service.AddToStore("My", other, withKey: true);
        // addSigner appends a second signer to the existing detached CMS, so index 0 is the
        // default user and index 1 is the other signer.
        var two = client.Sign2(Data, client.Sign(Data, Id), other.Thumbprint, CertInclude.FullChain, false, addSigner: true);
        var before = client.GetSignInfo(Data, two);
        // Two counter-signatures go to signer 1 in order, default user then other signer, and one
        // from the default user goes to signer 0; the byte, stream and CoSignStream overloads are
        // all used.
        var cosigned = client.CoSign(two, Id, CertInclude.No, 1, false, "counter");
        cosigned = client.CoSign(In(cosigned), other.Thumbprint, CertInclude.endUser, 1, false);
        cosigned = Bytes(client.CoSignStream(In(cosigned), Id, CertInclude.FullChain, 0, false));

        var after = client.GetSignInfo(Data, cosigned);
        // Counter-signing must leave the top-level signers and their order unchanged.
        Assert.Equal(before.Select(i => i.SignId), after.Select(i => i.SignId));
        Assert.Equal([Id, other.Thumbprint], after[1].CoSigners.Select(c => c.SignCert.CertId));
        Assert.Equal("counter", after[1].CoSigners[0].Comment);
        Assert.Equal([Id], after[0].CoSigners.Select(c => c.SignCert.CertId));
        Assert.All(after.SelectMany(i => i.CoSigners), c => Assert.True(c.VerifyResult.IsSignValid));
        Assert.True(client.Verify(Data, cosigned).IsSignValid);
        // With only two signers, index 2 is out of range and the service rejects the call.
        Assert.Throws<CarmaServiceException>(() => client.CoSign(two, Id, CertInclude.No, 2, false));
    }

    [Fact]
    public async Task Signature_with_an_attribute_certificate_carries_it()
    {
        var client = service.NewContext().CarmaClient;
        // Serial 7 is expected back as the two-digit hex string "07".
        var attrCert = ServiceFixture.MakeAttrCert(service.User, service.Ca, 7, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        var signatures = new[] { Bytes(client.SignAC(In(Data), Id, attrCert)), Bytes(await client.SignACAsync(In(Data), Id, attrCert)),
            Bytes(await client.RequestStreamSignatureAsync(Id, attrCert, In(Data), default)) };
        Assert.All(signatures, s =>
        {
            CheckedByDotNet(s, false);
            var info = Assert.Single(client.GetSignInfo(Data, s));
            Assert.Equal(attrCert, info.AttrCert.RawData);
            Assert.Equal("07", info.AttrCert.Serial);
        });
    }

    [Fact]
    public async Task Hash_and_raw_signatures_verify()
    {
        var client = service.NewContext().CarmaClient;
        // Signs a precomputed SHA-256 of the payload; the result still verifies as a detached
        // signature over the original data.
        var overHash = client.SignHash(SHA256.HashData(Data), Id, CertInclude.FullChain, false, "on a hash");
        CheckedByDotNet(overHash, false);
        Assert.Equal("on a hash", client.GetSignInfo(Data, overHash)[0].Comment);
        Assert.True(client.Verify(Data, overHash).IsSignValid);

        var raw = client.SignRaw(Data, Id);
        // Shows that the raw default is an RSA PKCS #1 v1.5 signature over SHA-256.
        Assert.True(service.User.GetRSAPublicKey()!.VerifyData(Data, raw, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        Assert.Equal(raw, client.SignHashRaw(SHA256.HashData(Data), Id)); // PKCS #1 v1.5 is deterministic
        var raw384 = client.SignRaw(Data, Id, "SHA384");
        Assert.All([client.VerifyRaw(Data, raw, Id), client.VerifyRaw(Data, raw384, Id, "SHA384"), await client.VerifyRawAsync(In(Data), raw, Id),
            await client.VerifyRawTurnkeyAsync(Id, raw, null, In(Data), default)], v => Assert.True(v.IsSignValid && v.IsCertValid, v.ToString()));
        // The SHA-384 raw signature fails when verified with the default algorithm, so the
        // algorithm name must match at both ends.
        Assert.All([client.VerifyRaw("changed"u8.ToArray(), raw, Id), client.VerifyRaw(Data, raw384, Id)], v => Assert.False(v.IsSignValid));
    }

    [Fact]
    public void Content_cms_info_and_show()
    {
        var client = service.NewContext().CarmaClient;
        var attached = client.Sign2(Data, null, Id, CertInclude.FullChain, true);
        var detached = client.Sign(Data, Id);
        Assert.Equal(Data, client.GetSignedData(attached));
        Assert.Equal(Data, client.GetSignedData(In(attached)));
        Assert.Equal(Data, Bytes(client.GetSignedDataStream(In(attached))));
        // A detached signature holds no content to extract, so the call throws.
        Assert.Throws<CarmaServiceException>(() => client.GetSignedData(detached));

        var cmsInfo = client.GetSignCmsInfo(attached);
        Assert.Equal("1.2.840.113549.1.7.1", cmsInfo.ContentType);
        // Both sides are sorted, so the order of certificates in the CMS does not matter.
        Assert.Equal(new[] { service.Ca.Thumbprint, service.User.Thumbprint }.Order(), cmsInfo.Certs.Select(c => c.CertId).Order());

        client.ShowSign(In(attached));
        client.ShowSign(Data, detached);
        client.ShowSign(TempFile(Data), TempFile(detached));
        client.ShowSign(TempFile(attached), null);
        client.ShowSignMulty(In(Data), [detached, client.Sign(Data, Id)]);
        // A signature path that does not exist raises FileNotFoundException.
        Assert.Throws<FileNotFoundException>(() => client.ShowSign(TempFile(Data), "missing.sig"));
        Assert.Throws<CarmaServiceException>(() => client.ShowSign(Data, [1, 2, 3]));
        // One malformed entry among valid signatures makes the whole ShowSignMulty call fail.
        Assert.Throws<CarmaServiceException>(() => client.ShowSignMulty(In(Data), [detached, [0x30, 0]]));
    }

    [Fact]
    public void Container_adds_loads_and_counter_signs()
    {
        var context = service.NewContext();
        var my = new CarmaX509Store("My", "", CarmaStoreLocation.CurrentUser, context);
        var other = ServiceFixture.MakeUser("CN=Container Signer", service.Ca);
        service.AddToStore("My", other, withKey: true);
        var cert = new CarmaX509Certificate(Id, my, context);
        var cert2 = new CarmaX509Certificate(other.Thumbprint, my, context);
        // The same steps run for detached and then attached containers.
        foreach (bool attached in new[] { false, true })
        {
            var container = CarmaCMSSignatureContainer.CreateNew(Data, attached, context);
            var first = container.AddSignature("first", "urn:1", cert);
            var second = container.AddSignature("second", null, cert2);
            // The counter-signature hangs under the first signature only, and the second keeps an
            // empty list.
            var counter = first.AddCounterSignature("counter", null, cert2);
            Assert.Equal(["first", "second"], container.Signatures.Select(s => s.SignInfo.Comment));
            Assert.Equal(other.Thumbprint, counter.SignInfo.SignCert.CertId);
            Assert.Equal("counter", counter.SignInfo.Comment);
            Assert.Same(counter, Assert.Single(first.CoSignatures));
            Assert.Empty(second.CoSignatures);

            var loaded = new CarmaCMSSignatureContainer(context);
            // An attached container carries its content; a detached one must be given the data to
            // load and verify against.
            if (attached)
                loaded.Load(container.SignatureData);
            else
                loaded.Load(container.SignatureData, Data);
            Assert.Equal(attached, loaded.IsAttached);
            Assert.Equal(Data, loaded.SignedData);
            Assert.Equal(["first", "second"], loaded.Signatures.Select(s => s.SignInfo.Comment));
            Assert.Equal([other.Thumbprint], loaded.Signatures[0].CoSignatures.Select(c => c.SignInfo.SignCert.CertId));
            // Every loaded signature must report exactly the container's valid-signature string.
            Assert.All(loaded.Signatures, s => Assert.Equal(CarmaCMSSignatureContainer.SigValidString, s.SignInfo.VerifyResult.ToTechnicalResultString()));
        }
    }

    [Fact]
    public void Signing_needs_a_known_certificate_with_its_key()
    {
        var client = service.NewContext().CarmaClient;
        // A thumbprint that matches no certificate raises NeedCertException, not the generic
        // service exception.
        Assert.Throws<NeedCertException>(() => client.Sign(Data, "00FF"));
        // Restricts certificate lookup to the store named here, after which signing with the CA's
        // thumbprint fails at the service.
        client.SetStores([new CarmaStoreNameAddress("sscu", "Root")]);
        Assert.Throws<CarmaServiceException>(() => client.Sign(Data, service.Ca.Thumbprint));
        // Bytes that are not a CMS structure make Verify throw rather than return an invalid
        // result.
        Assert.Throws<CarmaServiceException>(() => client.Verify(Data, [1, 2, 3]));
    }
}
