/*
 * Declares getting a license key as a string and saving a key string; the interface itself fixes
 * no call order or key format.
 */
namespace TelriNia.Xrm.PowerPack.Registration
{
    using System.Security.Cryptography.X509Certificates;
    using Org.BouncyCastle.Crypto;
    using Org.BouncyCastle.Crypto.Prng;
    using Org.BouncyCastle.Crypto.Parameters;
    using Org.BouncyCastle.OpenSsl;
    using Org.BouncyCastle.Crypto.Engines;

    public interface IGetLicenseKeyFromCloud
    {
        string CloudCallGetLicenseKey();
        void SaveLicenseKey(string strKey);
    }
}
