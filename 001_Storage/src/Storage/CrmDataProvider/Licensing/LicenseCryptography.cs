/*
 * Provides symmetric encryption helpers for licensing payloads, keyed by text from
 * Core.Licensing.Ressources and its "7DD" and "7DF" suffixed variants. Encrypt derives an AES key
 * and IV from the password with Rfc2898DeriveBytes and returns Base64. When FIPSComplianceRequired
 * is set, it instead uses TripleDES in ECB mode and prefixes "#". Decrypt uses that prefix to pick
 * the matching algorithm. The Data wrappers turn any failure into a null return and leave the
 * cause chained in LastException. A Base64 text helper and a reflection-based key export complete
 * the set.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Runtime.Serialization.Json;
using Microsoft.Crm.Sdk.Messages;
using Storage.BlobManagement;

namespace Storage.CrmDataProvider.Licensing
{
    public sealed class LicenseCryptography
    {
        /// <summary>
        /// Process-wide record of the latest decryption or key failure. Decrypt wraps the previous
        /// value as inner exception, so the chain grows across failures.
        /// </summary>
        public static Exception LastException = null;

        /// <summary>
        /// Only decodes Base64 and reads the bytes as ASCII; bytes above 127 become '?'.
        /// </summary>
        public static string DecryptBase(string value)
        {
            return DecryptToBase64(value);
        }

        /// <summary>
        /// Encrypts with the default key. Null input returns null, and so does any failure, such as
        /// an empty string rejected by the AES helper.
        /// </summary>
        public static string EncryptData(string val)
        {
            try
            {
                if (val != null)
                {
                    return LicenseCryptography.Encrypt(val, DefaultPassword());
                }
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Same as EncryptData but with the "7DD" key; pair it with DecryptData7DD.
        /// </summary>
        public static string EncryptData7DD(string val)
        {
            try
            {
                if (val != null)
                {
                    return LicenseCryptography.Encrypt(val, ExtendedDefaultPassword());
                }
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Uses the "7DF" key; pair it with DecryptData7DF.
        /// </summary>
        public static string EncryptData7DF(string val)
        {
            try
            {
                if (val != null)
                {
                    return LicenseCryptography.Encrypt(val, AlternateDefaultPassword());
                }
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Decrypts with the default key and returns null on any failure. An error reading the key
        /// leaves sKey1 null, and Decrypt then reads DefaultPassword itself.
        /// </summary>
        public static string DecryptData(string val)
        {
            try
            {
                if (val != null)
                {
                    string sKey1 = null;
                    try
                    {
                        sKey1 = DefaultPassword();
                    }
                    catch (Exception)
                    { }
                    return LicenseCryptography.Decrypt(val, sKey1);
                }
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// If the 7DD key fails, Decrypt retries once with the default key, because the 7DD key is
        /// not among the keys that stop that fallback.
        /// </summary>
        public static string DecryptData7DD(string val)
        {
            try
            {
                if (val != null)
                {
                    string sKey2 = null;
                    try
                    { sKey2 = ExtendedDefaultPassword(); }
                    catch (Exception)
                    { }
                    return LicenseCryptography.Decrypt(val, sKey2);
                }
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static string DecryptData7DF(string val)
        {
            try
            {
                if (val != null)
                {
                    string sKey3 = null;
                    try
                    { sKey3 = AlternateDefaultPassword(); }
                    catch (Exception ex2DG)
                    {
                        // Only this variant keeps the key-read exception in LastException.
                        LastException = ex2DG;
                    }
                    return LicenseCryptography.Decrypt(val, sKey3);
                }
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Exports key bytes from an object by reflection. GetKeyBytesChecked throws
        /// NullReferenceException on a null argument before any reflection happens.
        /// </summary>
        internal static byte[] GetKeyBytes(object oRsa)
        {
            return GetKeyBytesChecked(oRsa);
        }

        internal static byte[] GetKeyBytesChecked(object inRSA)
        {
            if (inRSA == null)
            {
                throw new NullReferenceException();
            }
            return InvokeKeyExport(inRSA);
        }

        private static byte[] InvokeKeyExport(object inRSA)
        {
            // Looks up a public instance method whose name comes from PdrResource, calls it with
            // the single argument true and casts the result to byte[]. A missing method makes
            // GetMethod return null, and Invoke then throws.
            return (byte[])inRSA.GetType().GetMethod(Core.Licensing.Ressources.Instance.PdrResource, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public).Invoke(inRSA, new object[] { true });
        }

        private static string DecryptToBase64(string value)
        {
            return Encoding.ASCII.GetString(Convert.FromBase64String(value));
        }

        /// <summary>
        /// Encrypts plainText using AES 256 bit key and a 16 bit IV  
        /// </summary>
        /// <returns>Returns encrypted string</returns>
        public static string Encrypt(string clearText, string Password)
        {
            // An empty or null Password falls back to the default key.
            string EncryptionKey = DefaultPassword();
            if (!string.IsNullOrEmpty(Password))
            {
                EncryptionKey = Password;
            }
            if (FIPSComplianceRequired)
            {
                return EncryptUsing3DesMD5(clearText, Encoding.UTF8.GetBytes(EncryptionKey));
            }

            // Salted PBKDF2: the first 32 derived bytes become the AES-256 key and the next 16 the
            // IV. Decrypt derives them with the same password, salt and call order; swapping the
            // two GetBytes calls would give different values and break decryption of existing
            // data.
            Rfc2898DeriveBytes rfcBytes = new Rfc2898DeriveBytes(EncryptionKey, Encoding.ASCII.GetBytes("SALT_PLACEHOLDER"));
            return Convert.ToBase64String(EncryptUsingRijndael(clearText, rfcBytes.GetBytes(32), rfcBytes.GetBytes(16)));
        }

        internal static string DefaultPassword()
        {
            return Core.Licensing.Ressources.Instance.CRTextRessource;
        }

        internal static string ExtendedDefaultPassword()
        {
            return Core.Licensing.Ressources.Instance.CRTextRessource + "7DD";
        }

        public static void ReenableFIPSAutoDetect()
        {
            mvarFIPSComplianceRequired = null;
        }

        /// <summary>
        /// The first read tries to construct MD5CryptoServiceProvider, which throws when Windows
        /// enforces FIPS-validated algorithms, and caches the outcome. The setter forces a value,
        /// and ReenableFIPSAutoDetect clears it so the next read probes again.
        /// </summary>
        public static bool FIPSComplianceRequired { 
            get
            {
                if (null != mvarFIPSComplianceRequired)
                {
                    return mvarFIPSComplianceRequired.Value;
                }

                try
                {
                    new MD5CryptoServiceProvider();
                    mvarFIPSComplianceRequired = false;
                }
                catch
                {
                    // FIPS is enabled;
                    mvarFIPSComplianceRequired = true;
                }
                return mvarFIPSComplianceRequired.Value;
            }
            set {
                mvarFIPSComplianceRequired = value;
            }
        }
        
        internal static string AlternateDefaultPassword()
        {
            return Core.Licensing.Ressources.Instance.CRTextRessource + "7DF";
        }

        private static bool? mvarFIPSComplianceRequired = null;

        // Use TripleDES for FIPS Compliance      
        static string EncryptUsing3DesMD5(string toEncrypt, byte[] key)
        {
            byte[] keyArray;
            byte[] toEncryptArray = UTF8Encoding.UTF8.GetBytes(toEncrypt);

            TripleDESCryptoServiceProvider tdes = new TripleDESCryptoServiceProvider();
            // ECB uses no IV, so only the key has to match for DecryptTDES.
            tdes.Mode = CipherMode.ECB;
            tdes.Padding = PaddingMode.PKCS7;
            // The TripleDES block size is 64 bits, so this gives 8 × 3 = 24 key bytes, taken from
            // the start of the UTF-8 password. A password shorter than 24 bytes makes Array.Copy
            // throw, which EncryptData turns into null.
            keyArray = new byte[(tdes.BlockSize / 8) * 3];
            Array.Copy(key, 0, keyArray, 0, (tdes.BlockSize / 8) * 3);

            tdes.Key = keyArray;

            var cTransform = tdes.CreateEncryptor();
            byte[] resultArray = cTransform.TransformFinalBlock(toEncryptArray, 0, toEncryptArray.Length);
            tdes.Clear();
            // '#' is not a Base64 character, so the prefix unambiguously marks TripleDES output
            // for CipherIsFIPS.
            return BasePrefix + Convert.ToBase64String(resultArray);
        }
        private static string BasePrefix = "#";

        /// <summary>
        /// Looks only at the first character. Null is mapped to an empty string, and indexing an
        /// empty string throws IndexOutOfRangeException, so callers pass non-empty text. The ref
        /// argument is not changed.
        /// </summary>
        public static bool CipherIsFIPS(ref string inCipher)
        {
            return (inCipher ?? string.Empty)[0] == '#';
        }

        /// <summary>
        /// Reverses EncryptUsing3DesMD5. It drops the '#' marker and takes the same 24-byte key
        /// from the start of the UTF-8 Password, or of the default key when Password is empty. It
        /// then decrypts with ECB and PKCS7.
        /// </summary>
        public static string DecryptTDES(string cipherString, string Password)
        {
            if (CipherIsFIPS(ref cipherString))
            {
                cipherString = cipherString.Substring(1);
            }
            byte[] keyArray;
            byte[] toDecryptArray = Convert.FromBase64String(cipherString);

            string sKey3Gen  = DefaultPassword();
            if (!string.IsNullOrEmpty(Password))
            {
                sKey3Gen = Password;
            }

            List<byte> LK_SC = new List<byte>();

            keyArray = new byte[(new TripleDESCryptoServiceProvider().BlockSize / 8) * 3];
            LK_SC.AddRange(UTF8Encoding.UTF8.GetBytes(sKey3Gen));

            Array.Copy(LK_SC.ToArray(), 0, keyArray, 0, (new TripleDESCryptoServiceProvider().BlockSize / 8) * 3);

            TripleDESCryptoServiceProvider tdes = new TripleDESCryptoServiceProvider();
            tdes.Key = keyArray;
            tdes.Mode = CipherMode.ECB;
            tdes.Padding = PaddingMode.PKCS7;

            ICryptoTransform cTransform = tdes.CreateDecryptor();
            byte[] resultArray = cTransform.TransformFinalBlock(toDecryptArray, 0, toDecryptArray.Length);
            tdes.Clear();
            return UTF8Encoding.UTF8.GetString(resultArray);
        }

        // Used by Encrypt
        private static byte[] EncryptUsingRijndael(string clearText, byte[] Key, byte[] IV)
        {
            // Empty text is rejected with ArgumentNullException, which EncryptData catches.
            if (clearText == null || clearText.Length <= 0)
            {
                throw new ArgumentNullException("clearText");
            }
            if (Key == null || Key.Length <= 0)
            {
                throw new ArgumentNullException("Key");
            }
            if (IV == null || IV.Length <= 0)
            {
                throw new ArgumentNullException("IV");
            }

            byte[] encrypted;
            // Create an AesManaged object  
            // with the specified key and IV.  
            using (AesManaged Aes = new AesManaged() ) {
                Aes.Key = Key;
                Aes.IV = IV;
                {
                    // Create an encryptor to perform the stream transform.  
                    ICryptoTransform encryptor = Aes.CreateEncryptor(Aes.Key, Aes.IV);

                    // Create the streams used for encryption.  
                    using (MemoryStream msEncrypt = new MemoryStream())
                    {
                        // Disposing the StreamWriter and CryptoStream flushes the final padded
                        // block, so msEncrypt is read only after both using blocks close.
                        using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                        {
                            using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
                            {
                                //Write all data to the stream.  
                                swEncrypt.Write(clearText);
                            }
                        }
                        encrypted = msEncrypt.ToArray();
                    }
                }
            }

            // Return the encrypted bytes from the memory stream.  
            return encrypted;
        }

        /// <summary>
        /// Decrypts Text with Password
        /// </summary>
        /// <param name="cipherText"></param>
        /// <returns></returns>
        public static string Decrypt(string cipherText, string Password)
        {
            // Empty input records "No Crypted Text real" in LastException and returns null. Text
            // starting with '#' goes to TripleDES; anything else is Base64-decoded and decrypted
            // with AES using the same derivation as Encrypt.
            try
            {
                if (string.IsNullOrEmpty(cipherText))
                {
                    try
                    {
                        if (LastException != null)
                        {
                            LastException = new Exception("No Crypted Text real", LastException);
                        }
                        else
                        {
                            LastException = new Exception("No Crypted Text real");
                        }
                    }
                    catch { }
                    return null;
                }

                string EncryptionKey = DefaultPassword();
                if (!string.IsNullOrEmpty(Password))
                {
                    EncryptionKey = Password;
                }

                // Is FIPS?
                if (CipherIsFIPS(ref cipherText))
                {
                    return DecryptTDES(cipherText, EncryptionKey);
                }

                byte[] cipherBytes = Convert.FromBase64String(cipherText);
                Rfc2898DeriveBytes rfcBytes = new Rfc2898DeriveBytes(EncryptionKey, Encoding.ASCII.GetBytes("SALT_PLACEHOLDER"));
                return DecryptAes(cipherBytes, rfcBytes.GetBytes(32), rfcBytes.GetBytes(16));
            }
            catch (Exception ex)
            {
                try
                {
                    if (LastException != null)
                    {
                        Exception ex2DE = new Exception("During AES", ex);
                        LastException = new Exception("During AES", ex2DE);
                    }
                    else
                    {
                        LastException = new Exception("During AES", ex);
                    }
                }
                catch { }
                // After a failure with any key other than the default or "7DF" key, a null
                // Password included, one last attempt goes through DecryptData with the default
                // key. If that inner call fails, it stops at this check and returns null, so the
                // recursion ends after one step.
                if (Password == DefaultPassword() || Password == AlternateDefaultPassword())
                {
                    return null;
                }
                try
                {
                    return DecryptData(cipherText); // Last effort
                }
                catch
                { }
            }
            return null;
        }

        /// <summary>
        /// Throws ArgumentNullException for empty input, key or IV, and Decrypt catches these. A
        /// wrong key or corrupt data normally surfaces as CryptographicException when the final
        /// padding is checked during reading.
        /// </summary>
        internal static string DecryptAes(byte[] cipherBytes, byte[] Key, byte[] IV)
        {
            if (cipherBytes == null || cipherBytes.Length == 0)
            {
                throw new ArgumentNullException("cipherText");
            }
            if (Key == null || Key.Length == 0)
            {
                throw new ArgumentNullException("Key");
            }
            if (IV == null || IV.Length == 0)
            {
                throw new ArgumentNullException("IV");
            }

            // Declare the string used to hold 
            // the decrypted text. 
            string plaintext = null;

            // Create an AesManaged object 
            // with the specified key and IV. 
            using (AesManaged Aes = new AesManaged())
            {
                Aes.Key = Key;
                Aes.IV = IV;

                // Create a decryptor to perform the stream transform.
                ICryptoTransform decryptor = Aes.CreateDecryptor(Aes.Key, Aes.IV);

                // Create the streams used for decryption. 
                using (MemoryStream msDecrypt = new MemoryStream(cipherBytes))
                {
                    using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                    {
                        using (StreamReader srDecrypt = new StreamReader(csDecrypt))

                            // Read the decrypted bytes from the decrypting stream 
                            // and place them in a string.
                            plaintext = srDecrypt.ReadToEnd();
                    }
                }

            }
            // Keeps the result a non-null string on success.
            if (plaintext == null)
                plaintext = string.Empty;

            return plaintext;
        }
    }
}
