/*
 * Truncates a string to at most len bytes under the system default encoding, counting one
 * character at a time so no multi-byte character is split.
 */
using System.Text;

namespace LISPrintManager
{
    partial class clsCommon
    {
        private string GetCutString(string str, int len)
        {
            // Shorter strings return unchanged; an exact byte match falls through, but the loop
            // still keeps every character.
            if (System.Text.Encoding.Default.GetBytes(str).Length < len)
            {
                return str;
            }
            else
            {
                string strResult = "";
                string strNext = "";
                int intTotalLength = 0;

                for (int i = 0; i < str.Length; i++)
                {
                    strNext = str.Substring(i, 1);
                    intTotalLength += System.Text.Encoding.Default.GetBytes(strNext).Length;

                    // A character that would push the total past len is dropped whole; e.g. len 5
                    // with three 2-byte characters keeps two, 4 bytes.
                    if (len < intTotalLength)
                        break;
                    else
                        strResult += strNext;

                }

                return strResult;
            }
        }
    }    
}
