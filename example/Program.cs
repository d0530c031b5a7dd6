// Example: dotnet run --project example -- <service url> <file>
using Briraria.Carma.Cryptography;
using Briraria.Carma.Cryptography.PKI;

// Both command-line arguments are required: args[0] is passed as the service address and args[1]
// names the input file, so running with fewer arguments makes the indexing throw.
var context = new CarmaCryptoServiceContext(args[0], string.Empty, CarmaCryptoServiceLogMode.NO, string.Empty);
var data = File.ReadAllBytes(args[1]);

var certificates = new CarmaX509Store("My", string.Empty, CarmaStoreLocation.CurrentUser, context).GetCertificates();
foreach (var certificate in certificates)
    Console.WriteLine($"{certificate.CertID}  {certificate.Subject}  private key: {certificate.HasPrivateKey}");
// First throws InvalidOperationException when no listed certificate has a private key; the chosen
// certificate both signs the data and serves as the encryption recipient that later decrypts it.
var signer = certificates.First(c => c.HasPrivateKey);

var signature = context.CarmaClient.Sign(data, signer.CertID);
var verified = context.CarmaClient.Verify(data, signature);
Console.WriteLine($"Signed by {context.CarmaClient.GetSignInfo(data, signature)[0].SignCert.Subject}; {verified}");

var encrypted = new CarmaCipher(context).EncryptData(data, null, signer.CertID);
var decrypted = new CarmaCipher(context).DecryptData(encrypted, signer.CertID);
Console.WriteLine($"Encrypted {encrypted.Length} bytes; decrypted bytes match: {decrypted.AsSpan().SequenceEqual(data)}");
