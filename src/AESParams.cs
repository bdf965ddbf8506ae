/*
 * Holds AES key material: a 32-byte key derived from a password and a random salt, plus the IV
 * taken from a Rijndael instance. GetIVandKey and FromIVandKeyBuffer pack and unpack these as one
 * buffer, IV first.
 */
using System;
using System.Text;
using System.Security.Cryptography;

namespace QDNet
{
    public class AESParams
    {
        public byte[] Salt = new byte[32];
        public byte[] IV = new byte[16];
        public string PWD = "";
        public byte[] Key = new byte[32];

        public static AESParams FromIVandKeyBuffer(byte[] InBuffer)
        {
            AESParams P = new AESParams();
            Array.Copy(InBuffer, P.IV, 16);
            Array.Copy(InBuffer, 16, P.Key, 0, 32);
            return P;
        }

        public AESParams() // for copy construction only
        {
        }

        public byte[] GetIVandKey()
        {
            // The buffer is sized from the actual arrays, but FromIVandKeyBuffer reads back a
            // fixed 16 + 32 = 48 bytes.
            byte[] PB = new byte[ Key.Length + IV.Length];
            Array.Copy(IV, PB, IV.Length);
            Array.Copy(Key, 0, PB, IV.Length, Key.Length);
            return PB;
        }

        /// <summary>
        /// Each call draws a new random salt, so the same password gives a different Key every
        /// time.
        /// </summary>
        public AESParams(string passwd, Rijndael rijndael)
        {
            PWD = passwd;
            IV = rijndael.IV;
            RNGCryptoServiceProvider R = new RNGCryptoServiceProvider();
            R.GetBytes(Salt);
            PasswordDeriveBytes PWD_Key = new PasswordDeriveBytes(PWD, Salt);
            Key = PWD_Key.GetBytes(32);
        }
    }
}
