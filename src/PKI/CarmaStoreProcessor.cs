/*
 * Turns the client's store listings into CarmaX509Store objects and back. It lists the stores at a
 * location and address, reads the client's current store selection, and writes a new selection.
 * Every store object is built with this processor's context, so the whole set uses one client.
 * CarmaX509Store.Select calls GetCurrentStores and then SetCurrentStores as a read, add and write
 * cycle.
 */
using System.Collections.Generic;
using System.Linq;

namespace Briraria.Carma.Cryptography.PKI;

public class CarmaStoreProcessor : CarmaContextObject{

    /// <summary>
    /// Keeps the context inherited from CarmaContextObject unless a non-null one is given.
    /// </summary>
    public CarmaStoreProcessor(CarmaCryptoServiceContext cryptoContext = null)
    {
        if (cryptoContext != null) context = cryptoContext;
    }

    public HashSet<CarmaX509Store> GetStoresAtAddress(CarmaStoreLocation location, string address)
    {
        // Remote is rejected before any client call. The HashSet drops duplicates, which
        // CarmaX509Store equality decides by location, address and name.
        if(location == CarmaStoreLocation.Remote) throw new CarmaServiceException("Для расположения Remote невозможно получить список хранилищ");
        var storeSet = new HashSet<CarmaX509Store>();
        var storeNames = context.CarmaClient.EnumStores(CarmaX509Store.GetStringFromLocation(location), address);
        foreach (var storeName in storeNames)
        {
            storeSet.Add(new CarmaX509Store(storeName, address, location, context));
        }
        return storeSet;
    }

    public HashSet<CarmaX509Store> GetCurrentStores()
    {
        var storeSet = new HashSet<CarmaX509Store>();
        var currentStores = context.CarmaClient.CurrentStores;
        foreach (var storeAddress in currentStores)
        {
            // The client returns the location as a string code, which is mapped through
            // GetLocationFromString; an unknown code becomes CarmaStoreLocation.None.
            storeSet.Add(new CarmaX509Store(storeAddress.name, storeAddress.address, CarmaX509Store.GetLocationFromString(storeAddress.location), context)); 
        }
        return storeSet;
    }

    public void SetCurrentStores(HashSet<CarmaX509Store> storeSet)
    {
        // The whole set goes to SetStores as one array, so a caller adding a store must pass the
        // existing ones too, as Select does.
        var storeArray = new Client.CarmaStoreNameAddress[storeSet.Count];
        for (var i = 0; i < storeSet.Count; i++){
            var store = storeSet.ToList()[i];
            storeArray[i] = new Client.CarmaStoreNameAddress{
                                    location = CarmaX509Store.GetStringFromLocation(store.StoreLocation),
                                    name = store.StoreName,
                                    address = store.StoreAddress
                            };
        }
        context.CarmaClient.SetStores(storeArray);
    }

}
