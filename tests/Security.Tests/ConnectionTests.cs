/*
 * Exercises the client's connection to the in-process service shared by the "service" collection:
 * init strings, pings and version checks, the store names at a location, the certificate
 * thumbprints in a store, and how selecting a store changes the client's current stores. Each test
 * takes a fresh context from the fixture. A store is a folder StoreFolder/location/storeName, so
 * writing a folder or file there is what makes a store or certificate appear to the client.
 */
using Briraria.Carma.Cryptography;
using Briraria.Carma.Cryptography.Client;
using Briraria.Carma.Cryptography.PKI;

namespace Security.Tests;

[Collection("service")]
public class ConnectionTests(ServiceFixture service)
{
    [Fact]
    public async Task Context_client_pings_and_checks_the_version()
    {
        var context = service.NewContext();
        var client = context.CarmaClient;
        // The init string carries a CLIENT_ID of 36 hex digits and hyphens, the length of a GUID
        // in its usual text form.
        Assert.Matches("CLIENT_ID=\"[0-9a-f-]{36}\"", client.InitString);
        // The synchronous ping returns its failure text through the out parameter, which becomes
        // the assertion message.
        Assert.True(client.PingService(true, out var error), error);
        Assert.True((await client.PingServiceAsync(true)).Success);
        Assert.True((await client.PingAsync(true)).success);
        client.CheckVersion();
        await client.CheckVersionAsync();
        // Initialising again with a SERVER= string for the same URL must not throw.
        client.Init($"SERVER={service.Url};");

        var plain = new CarmaClient();
        var hostPort = new Uri(service.Url).Authority;
        // An init string of host:port, a dollar sign and a base64 part is accepted, and the
        // expected URL shows that the http scheme is put in front of host:port.
        plain.Init($"{hostPort}$dG9rZW4=");
        Assert.Equal($"http://{hostPort}", plain.UrlAddress);
        // An empty init string is refused; the exception type is not pinned down.
        Assert.ThrowsAny<Exception>(() => new CarmaClient().Init(""));
    }

    [Fact]
    public async Task An_older_service_version_is_refused()
    {
        // A second host on its own free port, over the same store folder, reports version 1.0.0,
        // so both version checks throw and the ping returns false.
        var app = CarmaService.ServiceHost.Build(["--urls", "http://127.0.0.1:0", "--store", service.StoreFolder, "--version", "1.0.0"]);
        await app.StartAsync();
        try
        {
            var client = new CarmaClient(app.Urls.First());
            Assert.Throws<CarmaServiceException>(client.CheckVersion);
            await Assert.ThrowsAsync<CarmaServiceException>(() => client.CheckVersionAsync());
            Assert.False(client.PingService(true, out _));
        }
        finally
        {
            // Stopped in finally so that a failed assertion does not leave the second host
            // running.
            await app.StopAsync();
        }
    }

    [Fact]
    public async Task Stores_at_a_location_are_listed()
    {
        var context = service.NewContext();
        // The sync call, the async call and ListAllCarmaCertificates with a location must all name
        // the same stores at sscu.
        Assert.Equal(["My", "Root"], context.CarmaClient.EnumStores("sscu", ""));
        Assert.Equal(["My", "Root"], await context.CarmaClient.EnumStoresAsync("sscu", ""));
        Assert.Equal(["My", "Root"], await context.CarmaClient.ListAllCarmaCertificates("sscu", "", default));
        var stores = new CarmaStoreProcessor(context).GetStoresAtAddress(CarmaStoreLocation.CurrentUser, "");
        // The processor's store objects come back in no assumed order, so their names are sorted
        // before comparing.
        Assert.Equal(["My", "Root"], stores.Select(s => s.StoreName).Order());
        // Nothing here writes under sslm, so the list is empty rather than an error.
        Assert.Empty(context.CarmaClient.EnumStores("sslm", ""));
        // The service refuses the Remote location with CarmaServiceException.
        Assert.Throws<CarmaServiceException>(() => new CarmaStoreProcessor(context).GetStoresAtAddress(CarmaStoreLocation.Remote, ""));
    }

    [Fact]
    public async Task Certificates_of_a_store_are_listed()
    {
        var context = service.NewContext();
        var other = ServiceFixture.MakeCa("CN=Second CA");
        // The Two store gets the fixture CA and a second CA as .cer files, and Empty is a bare
        // folder with no files.
        service.AddToStore("Two", service.Ca, withKey: false);
        service.AddToStore("Two", other, withKey: false);
        Directory.CreateDirectory(Path.Combine(service.StoreFolder, "sscu", "Empty"));
        var two = new CarmaStoreNameAddress("sscu", "Two");
        string[] expected = [service.Ca.Thumbprint, other.Thumbprint];
        // Sorting the expected thumbprints lets each call's result be compared after Order(),
        // whatever order it returns.
        Array.Sort(expected);
        Assert.Equal(expected, context.CarmaClient.EnumCertificates(two).Order());
        Assert.Equal(expected, (await context.CarmaClient.EnumCertificatesAsync(two)).Order());
        Assert.Equal(expected, (await context.CarmaClient.ListAllCarmaCertificates(two, default)).Order());
        Assert.Equal(expected, (await context.CarmaClient.namesFromAddressAsync(two, default)).Order());
        Assert.Empty(context.CarmaClient.EnumCertificates(new CarmaStoreNameAddress("sscu", "Empty")));

        // The Certificates property reads the named store through the context, so both CA
        // certificates in sscu/Two are counted.
        var store = new CarmaX509Store("Two", "", CarmaStoreLocation.CurrentUser, context);
        Assert.Equal(2, store.Certificates.Count);
        Assert.Empty(new CarmaX509Store("Empty", "", CarmaStoreLocation.CurrentUser, context).GetCertificates());
        // the default store, "MY", is the folder sscu/My
        Assert.Contains(new CarmaX509Store(context).GetCertificates(), c => c.Thumbprint == service.User.Thumbprint);
    }

    [Fact]
    public void Selecting_a_store_adds_it_to_the_current_stores_once()
    {
        var context = service.NewContext();
        var store = new CarmaX509Store("Root", "", CarmaStoreLocation.CurrentUser, context);
        // Selecting the same store twice, the second time with update set to true, must still
        // leave a single sscu/Root entry.
        store.GetCertificates();
        store.GetCertificates(update: true);
        var current = context.CarmaClient.CurrentStores;
        // Index 0 holds a default CarmaStoreNameAddress, which stays first.
        Assert.Equal(new CarmaStoreNameAddress(), current[0]);
        Assert.Single(current, s => s.Equals(new CarmaStoreNameAddress("sscu", "Root")));

        // SetStores replaces every entry after the default one, so the earlier sscu/Root entry is
        // no longer in the list.
        context.CarmaClient.SetStores([new CarmaStoreNameAddress("sslm", "CA")]);
        Assert.Equal([new CarmaStoreNameAddress(), new CarmaStoreNameAddress("sslm", "CA")], context.CarmaClient.CurrentStores);
    }
}
