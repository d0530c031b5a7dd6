using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

#region CARMA_CLIENT

namespace Briraria.Carma.Cryptography.Client;

 /// <summary>
 /// Client CARMA
 /// 
 /// This client is able to issue certificates , delete certificates,
 /// get certificates , update primary key certificates , import both public and private
 /// </summary>
 // ReSharper disable once IdentifierTypo
 public partial class CarmaClient : CarmaClientBase{

     /// <summary>
     /// Request to retrieve the list of certificated file names by
     /// CARMA store name and certificate address.
     /// </summary>
     /// <param name="storeAddress">Store address</param>
     /// <param name="token">Cancellation token</param>
     // ReSharper disable once IdentifierTypo
     public async Task<string[]> ListAllCarmaCertificates( CarmaStoreNameAddress storeAddress, CancellationToken token){

         dynamic request = GetRequestObj( caMode.mode_enumcert, false);
         request.storeAddress = storeAddress;
            
         dynamic response = await RequestJsonAsync( request, token)
             // NOT worried about any synchronization issues. Also, I feel that marshalling calls
             // back to the UI thread will deplete the available threads on the UI thread also.
             .ConfigureAwait(false);

         response = response.GetProperty("certificates");
         return JsonSerializer.Deserialize<string[]>( response.GetRawText());
     }
     
     /// <summary>
     /// Request to retrieve the list of CARMA store names by
     /// store location and address.
     /// </summary>
     /// <param name="location">Location</param>
     /// <param name="address">Address</param>
     /// <param name="token">Cancellation token</param>
     // ReSharper disable once IdentifierTypo
     public async Task<string[]> ListAllCarmaCertificates ( string location, string address, CancellationToken token){

         dynamic request = GetRequestObj( caMode.mode_enumstore, false);
         request.storeAddress = new { location, address, name = "" };
            
         dynamic response = await RequestJsonAsync( request, token)
             // NOT worried about any synchronization issues. Also, I feel that marshalling calls
             // back to the UI thread will deplete the available threads on the UI thread also.
             .ConfigureAwait(false);

         response = response.GetProperty("stores");
         return JsonSerializer.Deserialize<string[]>( response.GetRawText());
     }
 }
#endregion
