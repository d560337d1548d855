/*
 * Shared static helpers: 3DES encryption of strings under a 32-character key with Base64
 * transport, Base64 and MD5 conversions, an append-only text log and lenient integer parsing. The
 * byte-level 3DES methods report failure by returning null and leaving a message in a per-thread
 * error field. The string-level wrappers turn that null into a CryptographicException carrying the
 * message.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Principal;

namespace ActiveDirectoryProxy
{
    public class Utils
    {
        public const string ALLOWED_IP = "192.168.1.3 ";
        public const bool DEBUG_MODE = true;

        public static string logFilePath = "";

        /// <summary>
        /// ThreadStatic gives each thread its own copy, so getError returns only failures from the
        /// calling thread and clearError resets only that copy.
        /// </summary>
        [ThreadStatic]
        private static String _error;
        public static String getError()
        {
            return _error;
        }

        public static void clearError()
        {
            _error = "";
        }

        /// <summary>
        /// Key characters 0 to 23 become the 24-byte 3DES key and characters 24 to 31 the 8-byte
        /// IV, each through ASCII encoding, so characters past 31 are ignored. The UTF-8 plaintext
        /// is encrypted and returned as Base64.
        /// </summary>
        public static string EncodeTo3DES(string data, string key)
        {
            if (key == null || key.Length < 32)
            {
                throw new CryptographicException("The key must have at least 32 characters.");
            }

            byte[] _out = Utils.EncodeTo3DES(System.Text.Encoding.UTF8.GetBytes(data), System.Text.Encoding.ASCII.GetBytes(key.Substring(0, 24)), System.Text.Encoding.ASCII.GetBytes(key.Substring(24, 8)));
            if (_out == null)
                throw new CryptographicException(_error);
            return Utils.EncodeToBase64(_out);
        }
        public static string DecodeFrom3DES(string data, string key)
        {
            if (key == null || key.Length < 32)
            {                
                throw new CryptographicException("The key must have at least 32 characters.");
            }
            // Data that is not valid Base64 throws a FormatException here, which this method does
            // not catch.
            string _out = Utils.DecodeFrom3DES(DecodeFromBase64toBytes(data), System.Text.Encoding.ASCII.GetBytes(key.Substring(0, 24)), System.Text.Encoding.ASCII.GetBytes(key.Substring(24, 8)));
            if (_out == null)
                throw new CryptographicException(_error);

            // Zero padding leaves trailing NUL characters after decryption, so they are trimmed
            // here.
            _out = _out.Trim('\0');
            _out = _out.Trim((char) 1);
            // The trims of characters 1 and 2 each strip only that character from both ends, in
            // this order. The text is then cut right after the first "</request>" when that tag is
            // not at position 0, so "<request>a</request>xx" becomes "<request>a</request>".
            _out = _out.Trim((char) 2);

            //Fix the end of the bits            
            if (_out.IndexOf("</request>") > 0)
                _out =_out.Substring(0, _out.IndexOf("</request>")) + "</request>";
            
            return _out;
        }

        public static string EncodeToBase64(string toEncode)
        {

            return EncodeToBase64(System.Text.Encoding.UTF8.GetBytes(toEncode));
        }

        public static string EncodeToBase64(byte[] toEncodeAsBytes)
        {
            // A null array yields "" instead of throwing.
            if (toEncodeAsBytes == null) return "";
            return System.Convert.ToBase64String(toEncodeAsBytes);
        }

        public static string DecodeFromBase64(string encodedData)
        {
            // The decoded bytes are read as UTF-8; invalid Base64 throws a FormatException.
            return System.Text.Encoding.UTF8.GetString(DecodeFromBase64toBytes(encodedData));
        }

        private static byte[] DecodeFromBase64toBytes(string encodedData)
        {
            return System.Convert.FromBase64String(encodedData);
        }
        /// <summary>
        /// Returns the 32-character lowercase hex MD5 of the text encoded with the system default
        /// encoding, so non-ASCII input can hash differently on machines whose default encodings
        /// differ.
        /// </summary>
        public static string EncodeToMd5(string toEncode)
        {
            // Create a new instance of the MD5CryptoServiceProvider object.
            MD5CryptoServiceProvider md5Hasher = new MD5CryptoServiceProvider();

            // Convert the input string to a byte array and compute the hash.
            byte[] data = md5Hasher.ComputeHash(System.Text.Encoding.Default.GetBytes(toEncode));

            // Create a new Stringbuilder to collect the bytes
            // and create a string.
            System.Text.StringBuilder sBuilder = new System.Text.StringBuilder();

            // Loop through each byte of the hashed data 
            // and format each one as a hexadecimal string.
            for (int i = 0; i < data.Length; i++)
            {
                sBuilder.Append(data[i].ToString("x2"));
            }

            // Return the hexadecimal string.
            return sBuilder.ToString();
        }

        public static byte[] EncodeTo3DES(byte[] toEncrypt, byte[] Key, byte[] IV)
        {
            try
            {
                TripleDES des = TripleDES.Create();

                des.IV = IV;
                // An invalid or weak key throws CryptographicException here, which the catch turns
                // into a null result.
                des.Key = Key;
                des.Mode = CipherMode.CBC;
                // Zero padding fills the input with zero bytes up to a multiple of 8, so 5 bytes
                // give one 8-byte block, while input already a multiple of 8 gets no extra block.
                des.Padding = PaddingMode.Zeros;

                ICryptoTransform ic = des.CreateEncryptor();
                byte[] fromEncrypt = ic.TransformFinalBlock(toEncrypt, 0, toEncrypt.Length);
                return fromEncrypt;
            }
            catch (CryptographicException ce)
            {
                _error = "A Cryptographic error occurred: " + ce.Message;
            }
            return null;
        }

        public static String DecodeFrom3DES(byte[] toDecrypt, byte[] Key, byte[] IV)
        {
            try
            {
                TripleDES des = TripleDES.Create();

                des.IV = IV;
                des.Key = Key;
                des.Mode = CipherMode.CBC;
                des.Padding = PaddingMode.Zeros;

                ICryptoTransform ic = des.CreateDecryptor();
                byte[] fromEncrypt = ic.TransformFinalBlock(toDecrypt, 0, toDecrypt.Length);

                // Padding bytes survive decryption as NUL characters, which the string wrapper
                // removes.
                return System.Text.Encoding.UTF8.GetString(fromEncrypt);
            }
            catch (CryptographicException ce)
            {
                _error = "A Cryptographic error occurred: " + ce.Message;
                return null;
            }
        }

        public static void logIt(String data)
        {
            logIt(data, 0);
        }
        /// <summary>
        /// mode is not used; each entry is followed by a blank line. logFilePath is joined to
        /// "logit.txt" without a separator, so it must end with one, or be empty to write to the
        /// working directory.
        /// </summary>
        public static void logIt(String data, int mode)
        {
            // The lock makes appends from different threads of this process happen one at a time.
            lock (Utils.ALLOWED_IP)
            {
                string filename = logFilePath + "logit.txt";
                File.AppendAllText(filename, data + "\r\n\r\n");
            }
        }

        /// <summary>
        /// Null, non-numeric and out-of-range text all give 0, so a result of 0 does not show
        /// whether parsing failed or the text was "0".
        /// </summary>
        public static int parseInt(String strInt)
        {
            int result = 0;
            try
            {
                result = int.Parse(strInt);
            }
            catch (Exception)
            {
                result = 0;
            }
            return result;
        }
    }
}
