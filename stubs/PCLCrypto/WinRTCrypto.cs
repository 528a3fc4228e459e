// Stand-in for the PCLCrypto package, which no registry here serves: only the members that
// src/App.xaml.cs calls, handing the work on to System.Security.Cryptography.Aes.
using System.Security.Cryptography;
using System.Text;

namespace PCLCrypto
{
    public enum SymmetricAlgorithm
    {
        AesEcb
    }

    public class CryptographicKey
    {
        public byte[] m_Key;
    }

    public class SymmetricKeyAlgorithm
    {
        public CryptographicKey CreateSymmetricKey(byte[] keyMaterial)
        {
            return new CryptographicKey { m_Key = keyMaterial };
        }
    }

    public static class WinRTCrypto
    {
        public static class CryptographicBuffer
        {
            public static byte[] CreateFromByteArray(byte[] data)
            {
                return data;
            }

            public static byte[] ConvertStringToBinary(string szValue, Encoding encoding)
            {
                return encoding.GetBytes(szValue);
            }

            public static string ConvertBinaryToString(Encoding encoding, byte[] buffer)
            {
                return encoding.GetString(buffer);
            }

            public static void CopyToByteArray(byte[] buffer, out byte[] value)
            {
                value = buffer;
            }
        }

        public static class SymmetricKeyAlgorithmProvider
        {
            /// <summary>
            /// The algorithm argument is ignored, and every key is used for AES-ECB without
            /// padding; PCLCrypto opens the algorithm that is named.
            /// </summary>
            public static SymmetricKeyAlgorithm OpenAlgorithm(SymmetricAlgorithm algorithm)
            {
                return new SymmetricKeyAlgorithm();
            }
        }

        public static class CryptographicEngine
        {
            // AES in ECB mode with no padding: the callers pad the data to whole blocks themselves.
            static Aes CreateAes(CryptographicKey key)
            {
                Aes aes = Aes.Create();
                aes.Key = key.m_Key;
                aes.Mode = CipherMode.ECB;
                aes.Padding = PaddingMode.None;
                return aes;
            }

            public static byte[] Encrypt(CryptographicKey key, byte[] data)
            {
                using (Aes aes = CreateAes(key))
                {
                    return aes.CreateEncryptor().TransformFinalBlock(data, 0, data.Length);
                }
            }

            public static byte[] Decrypt(CryptographicKey key, byte[] data)
            {
                using (Aes aes = CreateAes(key))
                {
                    return aes.CreateDecryptor().TransformFinalBlock(data, 0, data.Length);
                }
            }
        }
    }
}
