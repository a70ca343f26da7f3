/*
 * Provides static helpers for byte encoding, salted hashing and RSA use. base64Encode turns bytes
 * into standard Base64 text with '=' padding. encodePassword uses that encoder to build an
 * OpenLDAP-style {SSHA} string from a password and a random 8-byte salt. getRandomBytes returns
 * cryptographic random bytes, and bytes4Code prints bytes as C# array-literal text. MainTest runs,
 * in one method, an RSA key export, an XML round trip of the public parameters, an encryption and
 * a decryption.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.IO;
using System.Xml.Serialization;

namespace EncryptUtil
{
    public class EncryptAPI
    {
        /// <summary>
        /// Index 0..63 maps each 6-bit group to its Base64 character; the array is public and
        /// mutable, so changing it alters every encoding.
        /// </summary>
        public static char[] BASE64_ALPHABET = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/".ToCharArray();

        /// <summary>
        /// Null input throws on rawData.Length; empty input skips both loops and returns an empty
        /// string.
        /// </summary>
        public static string base64Encode(byte[] rawData)
        {
            // Capacity is only a hint; padding can make the output longer, e.g. 1 input byte gives
            // 4 characters while 4*1/3 is 1.
            StringBuilder encodedBase64 = new StringBuilder((4 * rawData.Length / 3));

            int i, len;
            int index = 0;
            // Each pass packs three bytes into a 24-bit int and emits four 6-bit indices; e.g.
            // 'Man' (0x4D,0x61,0x6E) gives 0x4D616E and 'TWFu'.
            for (i = 0, len = rawData.Length / 3; i < len; ++i)
            {
                int temp = ((rawData[index++] & 0xff) << 16) |
                           ((rawData[index++] & 0xff) << 8) |
                            (rawData[index++] & 0xff);

                encodedBase64.Append(BASE64_ALPHABET[(temp >> 18) & 63]);
                encodedBase64.Append(BASE64_ALPHABET[(temp >> 12) & 63]);
                encodedBase64.Append(BASE64_ALPHABET[(temp >> 6) & 63]);
                encodedBase64.Append(BASE64_ALPHABET[temp & 63]);
            }

            // One or two leftover bytes are filled with zero bits on the right and padded: one
            // byte 0x4D gives indices 19 and 16, 'TQ=='; two bytes 0x4D,0x61 give 19, 22 and 4,
            // 'TWE='.
            switch (rawData.Length % 3)
            {
                case 1:
                    encodedBase64.Append(BASE64_ALPHABET[(rawData[index] >> 2) & 63]);
                    // Shifting left by 4 and masking keeps the low two bits as the top of the
                    // second index, with four zero bits below them.
                    encodedBase64.Append(BASE64_ALPHABET[(rawData[index] << 4) & 63]);
                    encodedBase64.Append("==");
                    break;
                case 2:
                    int temp = ((rawData[index++] & 0xff) << 8) |
                                (rawData[index] & 0xff);
                    encodedBase64.Append(BASE64_ALPHABET[(temp >> 10) & 63]);
                    encodedBase64.Append(BASE64_ALPHABET[(temp >> 4) & 63]);
                    encodedBase64.Append(BASE64_ALPHABET[(temp << 2) & 63]);
                    encodedBase64.Append("=");
                    break;
            }

            return (encodedBase64.ToString());
        }



        //
        //  OpenLdap Prefix: "{SSHA}"
        // 
        public static string encodePassword(byte[] clearPasswordBytes)
        {
            try
            {
                // A fresh random 8-byte salt per call means the same password gives a different
                // string each time; after decoding, the salt is the last 8 bytes.
                byte[] salt = new byte[8];
                RNGCryptoServiceProvider random = new RNGCryptoServiceProvider();
                random.GetBytes(salt);

                // Hash input is the password bytes followed by the salt.
                byte[] tmp = new byte[clearPasswordBytes.Length + salt.Length];
                clearPasswordBytes.CopyTo(tmp, 0);
                salt.CopyTo(tmp, clearPasswordBytes.Length);

                SHA1 sha = new SHA1CryptoServiceProvider();
                byte[] hashPassword = sha.ComputeHash(tmp);

                // The stored value is the 20-byte SHA-1 digest followed by the salt: 28 bytes
                // encode to 40 Base64 characters, so the result is 46 characters with the prefix.
                byte[] db = new byte[hashPassword.Length + salt.Length];
                hashPassword.CopyTo(db, 0);
                salt.CopyTo(db, hashPassword.Length);

                return "{SSHA}" + base64Encode(db);
            }
            catch { throw; }
        }


        /// <summary>
        /// Returns count bytes from the cryptographic random generator; count 0 yields an empty
        /// array.
        /// </summary>
        public static byte[] getRandomBytes(long min, long max, int count)
        {
            byte[] salt = new byte[count];
            RNGCryptoServiceProvider random = new RNGCryptoServiceProvider();
            random.GetBytes(salt);

            return salt;
        }

        /// <summary>
        /// Formats bytes as comma-separated '(byte)0xNN' entries, eight per line, each full line
        /// ending with ',\r\n'. For 9 bytes: eight entries, ',\r\n', then the ninth with no
        /// trailing comma. A null array throws inside the try, and the method returns null.
        /// </summary>
        public static StringBuilder bytes4Code(byte[] bytes)
        {
            try
            {
                int i = 0;
                StringBuilder sb = new StringBuilder();
                while (i < bytes.Length)
                {
                    // A comma goes before every entry except the first on a line, because the line
                    // break already brought one.
                    if (i % 8 != 0)
                        sb.Append(",");
                    String strMod = String.Format("(byte)0x{0:X2}", bytes[i]);
                    sb.Append(strMod);
                    i++;
                    if (i % 8 == 0)
                        sb.Append(",\r\n");
                }

                return sb;
            }
            catch (Exception e) { ; }
            return null;
        }

        public void CreateRSAKey4Code(int bits, ref byte[] publicKey, ref byte[] privateKey)
        {
            RSACryptoServiceProvider rsap = new RSACryptoServiceProvider(bits); //2048
            RSAParameters rkpub = rsap.ExportParameters(true);		// Get Public and Private Key, Refer .NET doc for details.
            RSAParameters rkpri = rsap.ExportParameters(false);	// Get Public Key
        }

        /// <summary>
        /// Round trip: the public-only parameters held in rkpri go through XmlSerializer to a
        /// string and back and are used to encrypt. Decryption uses a provider loaded with the full
        /// parameter set held in rkpub.
        /// </summary>
        static void MainTest()
        {
            RSACryptoServiceProvider rsap = new RSACryptoServiceProvider(2048);
            RSAParameters rkpub = rsap.ExportParameters(true);		// Get Public and Private Key
            RSAParameters rkpri = rsap.ExportParameters(false);	// Get Public Key

            string xmlstring;
            #region public key => create xmlstring
            StringWriter sw = new StringWriter();
            XmlSerializer xs = new XmlSerializer(typeof(RSAParameters));
            xs.Serialize(sw, rkpri);
            xmlstring = sw.ToString();
            #endregion

            StringReader sr = new StringReader(xmlstring);
            XmlSerializer xsRead = new XmlSerializer(typeof(RSAParameters));
            rkpri = (RSAParameters)xsRead.Deserialize(sr);

            // TEST IT!!!
            rsap = new RSACryptoServiceProvider();
            // receive key from network|etc...
            rsap.ImportParameters(rkpri);

            string str = "foobar";
            var buffer1 = Encoding.Unicode.GetBytes(str);     // Encoding If Need.

            // false selects PKCS#1 v1.5 padding; with a 2048-bit key the plaintext limit is 245
            // bytes, well above the 12 UTF-16 bytes of 'foobar'.
            byte[] buffer2 = rsap.Encrypt(buffer1, false);	// public key encrypt

            // receive encrypted content 
            string cipherhextext = Convert.ToBase64String(buffer2);
            // The Base64 text stands for the ciphertext as sent and received.
            buffer2 = Convert.FromBase64String(cipherhextext);

            // we saved the keys, so create new instance!
            rsap = new RSACryptoServiceProvider();
            // Importing the full parameter set gives this provider the private key that Decrypt
            // needs.
            rsap.ImportParameters(rkpub); // To Derypt, import private keys!
            byte[] buffer3 = rsap.Decrypt(buffer2, false);	// private key decrypt!

            // Decoding with Encoding.Unicode matches the encoding used before encryption and gives
            // back 'foobar'.
            str = Encoding.Unicode.GetString(buffer3);	// Convert if need.
        }
    }
}
