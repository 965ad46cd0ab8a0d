using System;
using System.Linq;
using System.Security.Cryptography;

namespace OneDriveClassifier
{
    public static class SysazoEncryption
    {
        public static string EncryptString(string input)
        {
            string strResult = string.Empty;
            // A null input or any conversion failure is caught, and whatever was built so far is
            // returned.
            try
            {
                // Example: 'A' (65) XOR 9000 gives 9065 (0x2369), and the byte cast keeps 0x69,
                // appended as "69". Only each character's low eight bits survive.
                for (int i = 0, n = input.Length; i < n; i++)
                {
                    int result = Convert.ToInt32(input[i]);
                    result = result ^ 9000;
                    Byte b = (byte)result;

                    strResult += b.ToString("X2");
                }
                // Reversing the whole hex string also flips digits within each pair, so "69"
                // becomes "96"; DecryptString reverses first to restore them.
                char[] charArray = strResult.Reverse().ToArray();
                strResult = new string(charArray);

            }
            catch
            { }

            return strResult;
        }
        public static string DecryptString(string input)
        {
            string strResult = "";
            try
            {
                char[] charArray = input.Reverse().ToArray();
                input = new string(charArray);
                for (int i = 0, n = input.Length; 0 < n;)
                {
                    // An odd-length input leaves one final digit, which is parsed on its own.
                    string str = input.Length > 1 ? input.Substring(0, 2) : input;
                    input = input.Length > 2 ? input.Substring(2) : "";

                    Byte result = Convert.ToByte(str, 16);

                    int b = result;
                    b = b ^ 9000;

                    Byte bResult = (byte)b;
                    strResult += (Char)bResult;
                    // The loop condition tests n, so the loop stops once input is used up.
                    n = input.Length;

                }
            }
            catch
            { }
            return strResult;
        }
    }
    #region SPError
    public class SPErrorDetail
    {
        /// <summary>
        /// An instance starts as a success with no message.
        /// </summary>
        public SPErrorDetail()
        {
            bIsSuccess = true;
            strErrorMessage = null;
        }
        public bool bIsSuccess
        {
            get;
            set;
        }
        public string strErrorMessage
        {
            get;
            set;
        }
    }
    #endregion

}
