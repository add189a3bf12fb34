/*
 * Expands a JSON barcode print request for a Zebra printer. When btype is "61", the first
 * printData entry serves as a template, and the whole printData array is replaced with one entry
 * per serial in a computed range, each added several times for copies. Any other request is
 * returned parsed but unchanged. The same text is parsed twice: once dynamically, for reading
 * fields, and once as the JObject that is edited and returned.
 */
#pragma warning disable 1591, 1573

using System;


using Oracle.ManagedDataAccess.Client;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using System.Configuration.Install;

namespace LISPrintManager
{
    internal partial class clsCommon
    {
        private JObject PrepareZebraBarcodePrintData(string pData)
        {
            dynamic printInfo = JsonConvert.DeserializeObject(pData);

            JObject info = JObject.Parse(pData);

            JArray dataArray = (JArray)info["printData"];

            if (printInfo.btype == "61")
            {
                string pPrintDiv = printInfo.printData[0].printDiv;
                string pDeptGubn = printInfo.printData[0].deptGubn; 
                string pPaperKind = printInfo.printData[0].paperKind;
                string pBarcode = printInfo.printData[0].barcode;
                string pReqDate = printInfo.printData[0].reqDate;
                string pBrcName = printInfo.printData[0].brcName;
                string pPatName = printInfo.printData[0].patName;
                string pCustName = printInfo.printData[0].custName;
                string pSampleName1 = printInfo.printData[0].sampleName1;
                string pSampleName2 = printInfo.printData[0].sampleName2;
                string pPrintCount1 = printInfo.printData[0].printCount1;
                string pPrintCount2 = printInfo.printData[0].printCount2;
                string pPrintCopy = printInfo.printData[0].printCopy;

                // Splits the barcode into a 4-character code, a 3-character receipt part and a
                // 5-digit serial; a barcode shorter than 12 characters makes Substring throw.
                string strCode = pBarcode.Substring(0, 4);
                string strJubsuNo = pBarcode.Substring(4, 3);
                string strIdx = pBarcode.Substring(7, 5);

                // A non-blank customer name is trimmed, cut by GetCutString and given one leading
                // space; a blank name is kept as it is.
                if (pCustName.Trim() != "")
                    pCustName = " " + GetCutString(pCustName.Trim(), 10);

                int startIdx = int.Parse(strIdx);
                int printCount1 = int.Parse(pPrintCount1);
                int printCount2 = int.Parse(pPrintCount2);
                int printCopy = int.Parse(pPrintCopy);
                int posIdx = 0;
                int posStartIdx = 0;

                // printDiv sets the half-open range [posStartIdx, posIdx), which only decides how
                // many labels are made. For example, "03" with counts 2 and 4 gives three labels.
                // Any other value leaves posIdx at 0, so the array stays untouched.
                if (pPrintDiv == "01")
                {
                    posIdx = printCount1;
                }
                else if (pPrintDiv == "02")
                {
                    posIdx = 1;
                }
                else if (pPrintDiv == "03")
                {
                    posStartIdx = printCount1;
                    posIdx = printCount2 + 1;
                }

                if (posIdx > 0)
                {
                    // The template fields are already copied into locals, so the original entries
                    // can be cleared before the array is refilled.
                    dataArray.RemoveAll();

                    for (int i = posStartIdx; i < posIdx; i++)
                    {
                        string strCodeValue = strCode + strJubsuNo + startIdx.ToString().PadLeft(5, '0');

                        JObject info2 = new JObject();

                        info2["barcode"] = strCodeValue;
                        info2["reqDate"] = pReqDate;
                        info2["brcName"] = pBrcName.Trim();
                        info2["patName"] = pPatName;
                        info2["custName"] = pCustName;
                        info2["paperKind"] = pPaperKind;
                        info2["printDiv"] = pPrintDiv;
                        info2["sampleName1"] = pSampleName1;
                        info2["sampleName2"] = pSampleName2;
                        info2["deptGubn"] = pDeptGubn;                        

                        // Copies per label are printCopy/2 + 0.1 rounded, so 1→1, 2→1, 3→2 and
                        // 4→2.
                        for (int i2 = 0; i2 < (int)Math.Round(Convert.ToDecimal((double)printCopy / 2 + 0.1)); i2++)
                        {
                            dataArray.Add(info2);
                        }

                        startIdx += 1;
                    }
                }
            }

            return info;
        }
    }
}
