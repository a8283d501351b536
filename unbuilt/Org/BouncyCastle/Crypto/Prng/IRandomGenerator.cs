/*
 * Seedable random source; NextBytes fills a whole array or a start and len range.
 */
namespace Org.BouncyCastle.Crypto.Prng
{
    public interface IRandomGenerator
    {
        void AddSeedMaterial(byte[] seed);

        void AddSeedMaterial(long seed);

        void NextBytes(byte[] bytes);

        void NextBytes(byte[] bytes, int start, int len);
    }
}
