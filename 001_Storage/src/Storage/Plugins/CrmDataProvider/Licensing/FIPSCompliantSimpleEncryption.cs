/*
 * Reversibly encrypts strings with Triple DES in ECB mode and PKCS7 padding, under the fixed key
 * in TDESKey. Encrypt turns the UTF-8 bytes into Base64 text prefixed with the FCSE marker.
 * Decrypt strips that marker when present, so unprefixed Base64 is also accepted, then reverses
 * the steps.
 */
namespace Storage.Plugins.CrmDataProvider.Licensing
{
    using System;
    using System.Text;
    using System.Security.Cryptography;

    //https://stackoverflow.com/questions/545511/fips-compliant-encryption-in-c-sharp

    public static class FIPSCompliantSimpleEncryption
    {
        #region Public Methods

        private static byte[] TDESKey = Encoding.ASCII.GetBytes("REPLACE-WITH-24-BYTE-KEY");

        private static string FCSE = Encoding.ASCII.GetString(new byte[] {70, 67, 83, 69}); // FCSE

        private static string EncryptValue(string value)
        {
            byte[] buff = Encoding.UTF8.GetBytes(value);
            TripleDESCryptoServiceProvider desCryptoProvider = new TripleDESCryptoServiceProvider();

            desCryptoProvider.Mode = CipherMode.ECB;
            desCryptoProvider.Padding = PaddingMode.PKCS7;
            // BlockSize is 64 bits, so 8 × 3 gives a 24-byte key. TDESKey must hold at least 24
            // bytes, or Array.Copy throws.
            byte[] DESKey = new byte[(desCryptoProvider.BlockSize / 8) * 3];
            System.Array.Copy(TDESKey, 0, DESKey, 0, (desCryptoProvider.BlockSize / 8) * 3);
            desCryptoProvider.Key = DESKey;

            byte[] result = desCryptoProvider.CreateEncryptor().TransformFinalBlock(buff, 0, buff.Length);
            desCryptoProvider.Clear();
            // The marker lets CipherIsFCSE tell this output apart from other stored text.
            return FCSE + Convert.ToBase64String(result);
        }
        /// <summary>
        /// A null input counts as not prefixed. The ref argument is read but not changed.
        /// </summary>
        public static bool CipherIsFCSE(ref string inCipher)
        {
            return (inCipher ?? String.Empty).StartsWith(FCSE);
        }

        private static string DecryptValue(string value)
        {
            if (CipherIsFCSE(ref value))
            {
                value = value.Substring(FCSE.Length);
            }

            TripleDESCryptoServiceProvider desCryptoProvider = new TripleDESCryptoServiceProvider();

            desCryptoProvider.Mode = CipherMode.ECB;
            desCryptoProvider.Padding = PaddingMode.PKCS7;
            byte[] DESKey = new byte[(desCryptoProvider.BlockSize / 8) * 3];
            // Text that is not valid Base64 throws FormatException here. Decryption errors from
            // TransformFinalBlock are not caught either.
            byte[] Buffer = Convert.FromBase64String(value);
            System.Array.Copy(TDESKey, 0, DESKey, 0, (desCryptoProvider.BlockSize / 8) * 3);
            desCryptoProvider.Key = DESKey;

            byte[] plainText = desCryptoProvider.CreateDecryptor().TransformFinalBlock(Buffer, 0, Buffer.Length);
            desCryptoProvider.Clear();

            return Encoding.UTF8.GetString(plainText);
        }

        /// <summary>
        /// A null value throws from Encoding.UTF8.GetBytes.
        /// </summary>
        public static string Encrypt(String value)
        {
            return FIPSCompliantSimpleEncryption.EncryptValue(value);
        }

        public static string Decrypt(String value)
        {
            return FIPSCompliantSimpleEncryption.DecryptValue(value);
        }

        #endregion Public Methods
    }
}
