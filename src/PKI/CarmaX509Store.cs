/*
 * Describes a certificate store by location, optional address and name, and reads the certificates
 * it holds through the client. Equality and hashing use those three values, which lets the store
 * sets in CarmaStoreProcessor drop duplicates. Listing certificates also adds the store to the
 * client's current selection through Select, and each certificate loaded keeps a reference back to
 * this store. Location enums become the client's string codes through their Description
 * attributes, and codes turn back into enums through a fixed table.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.Json.Serialization;
using System.ComponentModel;

namespace Briraria.Carma.Cryptography.PKI;

public class CarmaX509Store : CarmaContextObject, IDisposable
{
    private string m_storeName = "MY";
    private string m_storeAddress = string.Empty;
    private CarmaStoreLocation m_storeLocation = CarmaStoreLocation.CurrentUser;
    
    private List<CarmaX509Certificate> m_certCollection;

    [ComVisible(false), JsonIgnore]
    public List<CarmaX509Certificate> Certificates
    {
        get
        {
            // Enumerates again from the client on every read, unlike GetCertificates, which reuses
            // the cached list.
            _UpdateStoreCertCollection();
            return m_certCollection;
        }
    }

    public static bool operator ==(CarmaX509Store store1, CarmaX509Store store2)
    {
        if ((object)store1 == null)
        {
            if ((object)store2 == null) return true;
            return false;
        }
        return store1.Equals(store2);
    }
    
    public static bool operator !=(CarmaX509Store store1, CarmaX509Store store2)
    {
        if ((object)store1 == null)
        {
            if ((object)store2 == null) return false;
            return true;
        }
        return !store1.Equals(store2);
    }

    public override bool Equals(object obj)
    {
        if (obj == null) return false;
        if (!obj.GetType().Equals(GetType()))              
            return false;
        
        // String comparison is ordinal and case-sensitive, so names that differ only in case are
        // different stores.
        return ((CarmaX509Store)obj).m_storeLocation == m_storeLocation && 
               ((CarmaX509Store)obj).m_storeAddress == m_storeAddress  && 
               ((CarmaX509Store)obj).m_storeName == m_storeName;
    }
    
    public override int GetHashCode()
    {
        // Null parts hash as zero. The location adds its enum hash, matching the three fields
        // Equals compares.
        return (((7 + (m_storeName == null ? 0 : m_storeName.GetHashCode())) * 31 +
                (m_storeAddress == null ? 0 : m_storeAddress.GetHashCode())) * 57 + m_storeLocation.GetHashCode()) * 103;
    }
    
    public override string ToString()
    {
        // Gives the location code, then ':' and the address when the location is not zero, then
        // '\' and the name when the address is non-empty. For example, code L with address srv and
        // name MY gives L:srv\MY, and with an empty address gives L:MY.
        return string.Format("{0}" + (m_storeLocation == 0 ? "{1}" : ":{1}") + (string.IsNullOrEmpty(m_storeAddress) ? "{2}" : @"\{2}"), 
                             GetStringFromLocation(m_storeLocation), 
                             m_storeAddress, 
                             m_storeName);
    }
    
    public CarmaStoreLocation StoreLocation
    {
        get
        {
            return m_storeLocation;
        }
        set
        {
            m_storeLocation = value;            
        }
    }

    public string StoreAddress
    {
        get
        {
            return m_storeAddress;
        }
        set
        {
            // A null address is stored as empty, so Equals, hashing and ToString see one form.
            m_storeAddress = value ?? string.Empty;
        }
    }

    public string StoreName
    {
        get
        {
            return m_storeName;
        }
        set
        {
            m_storeName = value;
        }
    }

    public List<CarmaX509Certificate> GetCertificates(bool update = false)
    {
        // Fetches only when asked or on first use. Client failures are rethrown as
        // CarmaServiceException, with the original as the inner exception.
        if (update || m_certCollection == null)
        {
            try
            {
                _UpdateStoreCertCollection();
            }
            catch (Exception ex)
            {
                throw new CarmaServiceException("получить список сертификатов в хранилище", ex.Message, ex);
            }
        }
        return m_certCollection;
    }
    
    public CarmaX509Store(CarmaCryptoServiceContext cryptoContext = null)
    {
        if (cryptoContext != null) context = cryptoContext;
    }

    public CarmaX509Store(string storeName, string storeAddress, CarmaStoreLocation storeLocation, CarmaCryptoServiceContext cryptoContext = null) : this(cryptoContext)
    {
        StoreLocation = storeLocation;
        StoreAddress = storeAddress;
        StoreName = storeName;
    }

    internal static string GetStringFromLocation(CarmaStoreLocation storeLocation)
    {
        // Reads the DescriptionAttribute on the enum member; a member without one throws
        // CarmaServiceException.
        var descriptionAttributes = storeLocation.GetType().GetField(storeLocation.ToString())
                                             .GetCustomAttributes(typeof(DescriptionAttribute), false);
        if (descriptionAttributes.Length == 0) throw new CarmaServiceException("Не удалось получить имя расположения хранилища");

        return ((DescriptionAttribute)descriptionAttributes[0]).Description;
    }

    public static CarmaStoreLocation GetLocationFromString(string strLocation)
    {
        // Unknown codes, including null, map to None instead of throwing.
        switch (strLocation)
        {
            case "sscu":
                return CarmaStoreLocation.CurrentUser;

            case "sscs":
                return CarmaStoreLocation.CurrentService;

            case "sslm":
                return CarmaStoreLocation.LocalMachine;

            case "sslmgp":
                return CarmaStoreLocation.LocalMachineGroupPolicy;

            case "sscugp":
                return CarmaStoreLocation.CurrentUserGroupPolicy;


            case "sss":
                return CarmaStoreLocation.Services;

            case "ssu":
                return CarmaStoreLocation.Users;

            case "sslme":
                return CarmaStoreLocation.LocalMachineEnterprise;

            case "remote":
                return CarmaStoreLocation.Remote;
            
            default:
                return CarmaStoreLocation.None;
        }
    }

    internal void Select()
    {
        // The temp store name is never sent to the client. Any other store is added to the current
        // selection only when it is missing, keeping the stores already there.
        if (StoreName != "CARMATempStore")
        {

            var storeProcessor = new CarmaStoreProcessor(context);
            var currentStores = storeProcessor.GetCurrentStores();
            if (!currentStores.Contains(this))
            {
                currentStores.Add(this);

                storeProcessor.SetCurrentStores(currentStores);
            }
        }
    }

    public Client.CarmaStoreNameAddress GetStoreNameAddress()
    {
        return new Client.CarmaStoreNameAddress{ 
            name = m_storeName, 
            location = GetStringFromLocation(StoreLocation), 
            address = StoreAddress 
        };
    }

    private void _UpdateStoreCertCollection()
    {
        // Each returned entry becomes a certificate bound to this store and context, and then the
        // store is added to the client's selection.
        var certificates = context.CarmaClient.EnumCertificates(GetStoreNameAddress());
        m_certCollection = new List<CarmaX509Certificate>();
        foreach (var cert in certificates)
        {
            m_certCollection.Add(new CarmaX509Certificate(cert, this, context)); 
        }
        Select();
    }

    public void Dispose()
    {
    }
}
