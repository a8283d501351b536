/*
 * Asymmetric block cipher contract: Init sets direction and key parameters, then ProcessBlock
 * turns a byte range into a new array.
 */
namespace Org.BouncyCastle.Crypto
{
    public interface IAsymmetricBlockCipher
    {
        string AlgorithmName { get; }

        void Init(bool forEncryption, ICipherParameters parameters);

        int GetInputBlockSize();

        int GetOutputBlockSize();

        byte[] ProcessBlock(byte[] inBuf, int inOff, int inLen);
    }
}
