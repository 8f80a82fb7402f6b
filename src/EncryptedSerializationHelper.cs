/*
 * Writes a [Serializable] object to a file as AES-encrypted BinaryFormatter output and reads it
 * back, using one fixed key and IV kept as Base64 text in static fields. The static constructor
 * copies that text into two SecureStrings. Serialize turns the SecureStrings back into text
 * through a BSTR and decodes them, while Deserialize decodes the plain fields directly, so both
 * paths get the same key and IV bytes. A file written by Serialize can be read back only by
 * Deserialize with these same values.
 */
using System;
using System.IO;
using System.Security;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Runtime.Serialization.Formatters.Binary;

namespace ElreRia.UpgradePackage
{
    public static class EncryptedSerializationHelper
    {
        /// <summary>
        /// Static field initializers run before this body, so _iv and _key are already set when
        /// their characters are copied one by one into the SecureStrings.
        /// </summary>
        static EncryptedSerializationHelper()
        {
            _ssIV = new SecureString();
            for (int i = 0; i < _iv.Length; i++)
            {
                _ssIV.AppendChar(_iv[i]);
            }

            _ssKey = new SecureString();
            for (int i = 0; i < _key.Length; i++)
            {
                _ssKey.AppendChar(_key[i]);
            }
        }

        /// <summary>
        /// Copies the SecureString into an unmanaged BSTR and builds a managed string from it. The
        /// finally block zeroes and frees the BSTR whether or not the copy succeeded.
        /// </summary>
        public static string GetStringFromSecureString(SecureString obj)
        {
            IntPtr unmanagedString = IntPtr.Zero;

            try
            {
                unmanagedString = Marshal.SecureStringToBSTR(obj);
                return Marshal.PtrToStringBSTR(unmanagedString);
            }
            finally
            {
                Marshal.ZeroFreeBSTR(unmanagedString);
            }
        }

        public static void Serialize(object obj, string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
                throw new ArgumentNullException();

            bool isSerializable = false;
            // Only attributes declared directly on the runtime type count, because inherit is
            // false. A null obj throws NullReferenceException here, before any file is created.
            for (int i = 0; i < obj.GetType().GetCustomAttributes(false).Length; i++)
            {
                if (obj.GetType().GetCustomAttributes(false)[i] is SerializableAttribute)
                {
                    isSerializable = true;
                    break;
                }
            }

            if (!isSerializable)
                throw new ArgumentException("Serialization is not supported");

            RijndaelManaged aes = new RijndaelManaged();
            aes.IV = Convert.FromBase64String(
                EncryptedSerializationHelper.GetStringFromSecureString(_ssIV));
            aes.Key = Convert.FromBase64String(
                EncryptedSerializationHelper.GetStringFromSecureString(_ssKey));

            // FileMode.Create replaces any existing file at this path.
            FileStream FS = new FileStream(fileName, FileMode.Create);

            CryptoStream CS = new CryptoStream(FS,
                aes.CreateEncryptor(), CryptoStreamMode.Write);

            try
            {
                BinaryFormatter bf = new BinaryFormatter();
                bf.Serialize(CS, obj);
            }
            finally
            {
                // Closing the CryptoStream writes the final padded block, so it must happen before
                // the file stream is closed.
                CS.Flush();
                CS.Close();
                FS.Close();
            }
        }

        public static object Deserialize(string fileName)
        {
            // A null path, an empty path and a missing file all give the same ArgumentException.
            if (string.IsNullOrEmpty(fileName) || !File.Exists(fileName))
                throw new ArgumentException(
                    "File dose not exist!");

            RijndaelManaged aes = new RijndaelManaged();
            // This reads the plain fields. Serialize reads the SecureStrings filled from them.
            aes.IV = Convert.FromBase64String(_iv);
            aes.Key = Convert.FromBase64String(_key);

            FileStream FS = File.Open(fileName, FileMode.Open);
            CryptoStream CS = new CryptoStream(FS,
                aes.CreateDecryptor(), CryptoStreamMode.Read);

            try
            {
                BinaryFormatter BF = new BinaryFormatter();
                // Returns the object graph exactly as Serialize wrote it, typed as object, so
                // callers must cast it.
                return BF.Deserialize(CS);
            }
            finally
            {
                CS.Close();
                FS.Close();
            }
        }

        static SecureString _ssIV;
        static SecureString _ssKey;
        /// <summary>
        /// Base64 text for the IV and the key. Both Serialize and Deserialize decode it into the
        /// cipher's byte arrays.
        /// </summary>
        static string _iv = "irRWMPG5BGAIjkFDLxPfow==";
        static string _key = "vri74qh0HwbUwwlqjV4BmFjaqir8ifpczVAFk2owIDc=";
    }
}
