/*
 * Implements the RC4 stream cipher. The constructor runs the key schedule on a seed to permute a
 * 256-byte state. Cipher XORs input with keystream bytes and advances that state, and FileCipher
 * streams a file through one instance block by block. The keystream depends only on the seed and
 * on how many bytes came before, so running the same seed over the output restores the input,
 * which TestOnly relies on.
 */
using System;
using System.IO;
using PublicUtil;

namespace EncryptUtil
{
    /// <summary>
    /// 生成RC4 加密算法
    /// </summary>
    public class RC4
    {
        //
        // byte[] seed  种子密码
        // byte[] input  明文
        // return byte[] 密文
        //   
        uint _i;
        /// <summary>
        /// _i and _j are the keystream indices kept between Cipher calls; both stay in 0..255.
        /// </summary>
        uint _j;
        /// <summary>
        /// _s is the 256-entry permutation; it changes with every keystream byte, so one instance
        /// serves one stream, in order.
        /// </summary>
        byte[] _s;

        public static void TestOnly(String folder = "C:\\Crypto") //only for test
        {
            // Forward slashes become backslashes, and a trailing backslash is added so file names
            // can be appended directly.
            var winFolder = folder.Replace("/", "\\");
            if (!Directory.Exists(winFolder))
                Directory.CreateDirectory(winFolder);
            if (!winFolder.EndsWith("\\"))
                winFolder += "\\";

            byte[] seed = System.Text.Encoding.ASCII.GetBytes("0123456789012345");

            String src = winFolder + "rlog.log";
            String dst = winFolder + "wlog.bin";

            FileCipher(seed, src, dst);

            // A second pass with the same seed decrypts wlog.bin back to plaintext in wlog.log.
            FileCipher(seed, dst, winFolder + "wlog.log");
        }

        public RC4(byte[] seed)
        {
            _s = new byte[256];

            _i = 0;
            _j = 0;

            // The state starts as the identity permutation 0..255.
            for (int k = 0; k < 256; k++)
            {
                _s[k] = (byte)k;
            }
            int t = 0;
            for (int k = 0; k < 256; k++)
            {
                // Key scheduling: t walks the permutation, mixed with seed bytes that repeat every
                // seed.Length, e.g. a 16-byte seed is cycled 16 times over 256 steps. An empty
                // seed throws DivideByZeroException on k % 0.
                t = (t  + _s[k] + seed[k % seed.Length]) % 256;

                byte tmp = _s[k];
                _s[k] = _s[t];
                _s[t] = tmp;
            }
        }

        public byte[] Cipher(byte[] input,int offset, int size)
        {
            byte tmp;
            byte[] ret = new byte[size];

            // The indices are copied and written back after the loop so the next call continues
            // the same keystream; calls with sizes 3 then 5 give the same bytes as one call of 8.
            uint i = _i, j = _j;

            for (int k = 0; k < size; k++)
            {
                i = (i + 1) % 256;
                j = (j + _s[i]) % 256;
                // s[i] <=> s[j]
                tmp = _s[i];
                _s[i] = _s[j];
                _s[j] = tmp;
                // Reads input[offset..offset+size-1]; a range past the array end throws
                // IndexOutOfRangeException.
                ret[k] = (byte)(input[k+offset] ^ _s[(_s[i] + _s[j]) % 256]);
            }

            _i = i;
            _j = j;

            return ret;
        }

        /// <summary>
        /// File Cipher :: File By File
        /// </summary>
        /// <param name="inputFile"></param>
        /// <param name="outputFile"></param>
        /// <returns></returns>
        public static bool FileCipher(byte[] seed, String inputFile, String outputFile)
        {
            try
            {
                RC4 encrypt = new RC4(seed);

                using (BinaryReader br = new BinaryReader(File.Open(inputFile, FileMode.Open)))
                {
                    using (BinaryWriter bw = new BinaryWriter(File.Open(outputFile, FileMode.Create)))
                    {
                        int iLen ; //block size sometime read less;

                        // Block size comes from Common.WriteBlockSize; every block continues the
                        // same keystream.
                        byte[] inBytes = new byte[Common.WriteBlockSize];
                        do
                        {
                            // A short read ends the loop; when the file length is an exact
                            // multiple of the block size, one extra read returns 0 and writes an
                            // empty block.
                            iLen = br.Read(inBytes,0,inBytes.Length);
                            var enc = encrypt.Cipher(inBytes, 0, iLen);
                            bw.Write(enc);
                        }while(iLen >= inBytes.Length); // EOF

                        bw.Close();
                        bw.Dispose();
                    }
                    br.Close();
                    br.Dispose();
                }
                return true;
            }
            catch (Exception e)
            {
                // Any failure is logged and reported as false; an output file created before the
                // failure stays on disk.
                MessageCenter.WriteLog("FileCipher: " + e.Message, MessageCenter.LOGLEVEL_ERROR);
            }
            return false;
        }
    }
}
