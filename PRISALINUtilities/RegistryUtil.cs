/*
 * Reads and writes string values under one subkey of the 32-bit local machine registry view, and
 * encrypts or decrypts text with a password-derived AES key. Read and Write both build their key
 * path as the static root, a backslash, then an optional relative path, so setting SubKey on any
 * instance changes the root for every instance. Encrypt and Decrypt derive the key and IV the same
 * way, so text encrypted by one decrypts with the other. Failures in Write, Encrypt and Decrypt
 * give false or null; Read lets exceptions pass to the caller.
 */
using System;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.IO;

namespace PRISALIN.Utilities
{
    public class RegistryUtil
    {
        /// <summary>
        /// Opened once per instance and never closed here; Read and Write open subkeys beneath it.
        /// </summary>
        private RegistryKey baseRegistryKey = RegistryKey.OpenBaseKey(
                                             RegistryHive.LocalMachine,
                                             RegistryView.Registry32);

        public static string root = "SOFTWARE\\OnSSI\\Ocularis\\OnGuard_Ocularis_EventDispatcher";

        private static String encryptPass = "ENCRYPTION_PASSPHRASE_PLACEHOLDER";
        private static byte[] encryptSalt = {0x00, 0x01, 0x02, 0x03,
                                    0x04, 0x05, 0x06, 0x07};
        
        public RegistryUtil()
        {
        }

        public string SubKey
        {
            get
            { return root; }
            set
            { root = value; }
        }

        public RegistryKey BaseRegistryKey
        {
            get { return baseRegistryKey; }
            set { baseRegistryKey = value; }
        }

        public string Read(string KeyName)
        {
            // An empty path still adds the separator, so the subkey opened is the root followed by
            // a trailing backslash.
            return Read("", KeyName);
        }

        public string Read(string path, string KeyName)
        {
            // Opening the registry key
            RegistryKey rk = baseRegistryKey;
            // Open a subKey as read-only

            string keyPath = root + "\\" + path;

            // Opened read-only; a missing subkey gives null, and Read then returns null without
            // reading.
            RegistryKey sk1 = rk.OpenSubKey(keyPath, false);
            string retVal = null;
            // If the RegistrySubKey doesn't exist, null is returned
            if (sk1 != null)
            {
                // A missing value also gives null, but a stored value that is not a string fails
                // the cast and throws to the caller.
                try
                {
                    // If the RegistryKey exists read.
                    retVal = (string)sk1.GetValue(KeyName);
                }
                catch (Exception e)
                {
                    throw e;
                }
                finally
                {
                    // Runs on success and on failure, so the subkey handle is released either way.
                    sk1.Close();
                }
            }
            return retVal;
        }

        public bool Write(string KeyName, object Value)
        {
            return Write("", KeyName, Value);
        }

        public bool Write(string path, string KeyName, object Value)
        {
            bool success = true;
            try
            {
                RegistryKey rk = baseRegistryKey;

                string keyPath = root + "\\" + path;

                // Setting

                using (RegistryKey sk1 = rk.CreateSubKey(keyPath))
                {
                    // Save the value
                    sk1.SetValue(KeyName, Value);
                }
            }
            catch (Exception e)
            {
                // Errors go to standard error instead of being thrown, so callers must check the
                // result.
                success = false;
                this.ShowErrorMessage(e, "Writing registry " + KeyName);
            }
            return success;
        }

        private void ShowErrorMessage(Exception e, string Title)
        {
            Console.Error.WriteLine(Title + ": " + e.Message);
        }

        public string Encrypt(string clearText)
        {
            string encryptedText = null;
            try
            {
                byte[] clearData = Encoding.Unicode.GetBytes(clearText);
                using (Aes aes = Aes.Create())
                {
                    // The key comes first and the IV second from the same derived byte stream:
                    // with the default 256-bit key and 128-bit block, that is 32 bytes and then
                    // the next 16. Decrypt must read them in the same order.
                    Rfc2898DeriveBytes generateBytes = new Rfc2898DeriveBytes(encryptPass, encryptSalt);
                    aes.Key = generateBytes.GetBytes(aes.KeySize / 8);
                    aes.IV = generateBytes.GetBytes(aes.BlockSize / 8);

                    using (MemoryStream ms = new MemoryStream())
                    {
                        using (CryptoStream cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
                        {
                            cs.Write(clearData, 0, clearData.Length);
                            // Closing the stream writes the last padded block into the memory
                            // stream; reading the buffer before this drops it. For example, 5
                            // characters give 10 bytes, padded to 16, which becomes 24 Base64
                            // characters.
                            cs.Close();
                        }
                        encryptedText = Convert.ToBase64String(ms.ToArray());
                    }
                }
            }
            catch (Exception)
            {
                // Any failure, including a null input, gives null instead of an exception.
                return null;
            }
            return encryptedText;
        }

        public string Decrypt(string cipherText)
        {
            string decryptedText = null;
            try
            {
                byte[] encryptedData = Convert.FromBase64String(cipherText);
                using (Aes aes = Aes.Create())
                {
                    Rfc2898DeriveBytes generateBytes = new Rfc2898DeriveBytes(encryptPass, encryptSalt);
                    aes.Key = generateBytes.GetBytes(aes.KeySize / 8);
                    aes.IV = generateBytes.GetBytes(aes.BlockSize / 8);


                    using (MemoryStream ms = new MemoryStream())
                    {
                        using (CryptoStream cs = new CryptoStream(ms, aes.CreateDecryptor(), CryptoStreamMode.Write))
                        {
                            cs.Write(encryptedData, 0, encryptedData.Length);
                            cs.Close();
                        }
                        decryptedText = Encoding.Unicode.GetString(ms.ToArray());
                    }
                }
            }
            catch (Exception)
            {
                // Bad Base64, a wrong length or bad padding all end here and give null.
                return null;
            }
            return decryptedText;
        }
    }
}
