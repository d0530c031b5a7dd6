/*
 * Extension type picked for the GraphSign OID. It adds nothing to the base parsing step.
 */
namespace Briraria.Carma.Cryptography
{
    public class CarmaCMSGraphSignExtension : CarmaCMSSignatureExtension
    {
        internal override void ParseData()
        {
            base.ParseData();
        }
    }
}
