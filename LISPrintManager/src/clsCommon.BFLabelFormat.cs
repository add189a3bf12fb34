/*
 * Formats up to three sets of work date, request number and patient name, then writes them as one
 * raw control-code stream to an open serial port. PrintBFLabelRaw first normalizes the values,
 * then writes setup commands, nine field records and a closing command, in that order.
 */
using System;
using System.IO.Ports;

namespace LISPrintManager
{
    partial class clsCommon
    {
        private string FormatBFDate(string workDate)
        {
            // Non-digits are dropped and null becomes empty, so "12345678" becomes "345678" and is
            // returned as "34/56/78"; any digit count other than 6 or 8 gives "".
            string cleanDate = System.Text.RegularExpressions.Regex.Replace(workDate ?? "", @"[^0-9]", "");
            if (cleanDate.Length == 8) cleanDate = cleanDate.Substring(2, 6);
            if (cleanDate.Length != 6) return "";
            return cleanDate.Substring(0, 2) + "/" + cleanDate.Substring(2, 2) + "/" + cleanDate.Substring(4, 2);
        }
        private string FormatBFReqNo(string reqNo)
        {
            string cleanReqNo = System.Text.RegularExpressions.Regex.Replace(reqNo ?? "", @"[^0-9]", "");
            // Only exactly 12 digits are regrouped 4-3-5, e.g. "123456789012" becomes
            // "1234-567-89012"; otherwise the input is returned unchanged, not digit-stripped.
            if (cleanReqNo.Length == 12) return System.Text.RegularExpressions.Regex.Replace(cleanReqNo, @"(\d{4})(\d{3})(\d{5})", @"$1-$2-$3");
            return reqNo ?? "";
        }
        private void PrintBFLabelRaw(SerialPort serialPort1, string workDate1, string patName1, string reqNo1,
                              string workDate2, string patName2, string reqNo2,
                              string workDate3, string patName3, string reqNo3)
        {
            // Setup commands are framed STX…CR, while field records start with "1" and ESC and end
            // with CR.
            char stx = (char)0x02; char esc = (char)0x1B; char cr = (char)0x0D;
            string r1 = FormatBFReqNo(reqNo1);
            string r2 = FormatBFReqNo(reqNo2);
            string r3 = FormatBFReqNo(reqNo3);
            string d1 = FormatBFDate(workDate1);
            string d2 = FormatBFDate(workDate2);
            string d3 = FormatBFDate(workDate3);

            serialPort1.Write(stx.ToString() + "m" + cr.ToString());
            serialPort1.Write(stx.ToString() + "M" + "1500" + cr.ToString());
            serialPort1.Write(stx.ToString() + "L" + cr.ToString());
            serialPort1.Write("LD" + "11" + "m" + "H20" + "P4" + "S8" + cr.ToString());

            // Records are grouped by field: dates, then request numbers, then names. Within a
            // group, the three slots differ only in the number before "KR24".
            serialPort1.Write("1" + esc.ToString() + "1" + "1000" + "001" + "00020" + "KR24" + d1 + cr.ToString());
            serialPort1.Write("1" + esc.ToString() + "1" + "1000" + "001" + "00300" + "KR24" + d2 + cr.ToString());
            serialPort1.Write("1" + esc.ToString() + "1" + "1000" + "001" + "00590" + "KR24" + d3 + cr.ToString());

            serialPort1.Write("1" + esc.ToString() + "1" + "1000" + "006" + "00020" + "KR24" + r1 + cr.ToString());
            serialPort1.Write("1" + esc.ToString() + "1" + "1000" + "006" + "00300" + "KR24" + r2 + cr.ToString());
            serialPort1.Write("1" + esc.ToString() + "1" + "1000" + "006" + "00590" + "KR24" + r3 + cr.ToString());

            // Names are sent unformatted; a null name concatenates as an empty string.
            serialPort1.Write("1" + esc.ToString() + "1" + "2000" + "010" + "00020" + "KR24" + patName1 + cr.ToString());
            serialPort1.Write("1" + esc.ToString() + "1" + "2000" + "010" + "00300" + "KR24" + patName2 + cr.ToString());
            serialPort1.Write("1" + esc.ToString() + "1" + "2000" + "010" + "00590" + "KR24" + patName3 + cr.ToString());

            // Sent last, after all nine records.
            serialPort1.Write("E" + cr.ToString());
        }
    }
}
