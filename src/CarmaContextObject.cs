/*
 * Gives each subclass a context, defaulting to the shared DefaultInstance.
 */
namespace Briraria.Carma.Cryptography
{
    public abstract class CarmaContextObject
    {
        protected CarmaCryptoServiceContext context = CarmaCryptoServiceContext.DefaultInstance;

        public CarmaCryptoServiceContext CarmaContext
        {
            get { return context; }
        }
    }
}
