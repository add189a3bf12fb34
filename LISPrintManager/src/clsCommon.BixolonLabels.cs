/*
 * Turns one JSON print request into label printer commands sent through BXLLApi. flabelPrint
 * connects the printer for the request's btype and sends that type's setting command. It then
 * draws text, barcodes or QR codes and disconnects at the end. btype selects the layout: "51"
 * repeats each entry four times across the label width, "52" prints one QR label per
 * comma-separated item, and "53" prints up to three columns from numbered fields. For "51",
 * printDiv first rewrites the printData array, and the drawing loop then reads the rewritten
 * array.
 */
using System;
using System.Text.RegularExpressions;

namespace LISPrintManager
{
    internal partial class clsCommon
    {
        /// <summary>
        /// pData must be a JSON object with btype and a printData array, and "52" also needs an
        /// items string. Throws InvalidOperationException when the printer cannot be connected or
        /// when a "51" Prints call fails. Malformed JSON and short strings throw from Json.NET or
        /// Substring.
        /// </summary>
        public void flabelPrint(string pData)
        {
            // Deserialized without a target type, so the branches read fields by name through
            // dynamic binding. This tree feeds every branch unless "51" replaces it below.
            dynamic dData = Newtonsoft.Json.JsonConvert.DeserializeObject(pData);
            
            // The connection is tried first, and a failure stops the whole request before anything
            // is drawn.
            if (!ConnectPrinter(Convert.ToString(dData.btype)))
            {
                throw new InvalidOperationException("BIXOLON 프린터 연결 오류");
            }
            BXLLApi.GetPrinterDPI();

            string btype = dData.btype;
            // Settings are sent once per request, before any drawing, and are chosen by the same
            // btype that picks the layout below.
            SendPrinterSettingCommand(btype);

            if (dData.btype == "51")
            {
                // printDiv and printCopy are read from the first entry only and apply to the whole
                // array, so printData must hold at least one entry.
                string printDiv = (string)dData.printData[0].printDiv;

                if (printDiv == "01")
                {
                    int printCopy = int.Parse((string)dData.printData[0].printCopy);

                    // A second parse gives an independent tree. Clearing its array leaves
                    // dData.printData intact, and the loop below still reads dData.printData as
                    // its source.
                    Newtonsoft.Json.Linq.JObject obj = Newtonsoft.Json.Linq.JObject.Parse(pData);
                    Newtonsoft.Json.Linq.JArray jarr = (Newtonsoft.Json.Linq.JArray)obj["printData"];
                    jarr.RemoveAll();
                    foreach (dynamic printdata in dData.printData)
                    {
                        string LabelMsg = printdata.brcName;
                        string BarCode = printdata.barcode;
                        string ReqDate = printdata.reqDate;
                        // printCount1 is the number of consecutive serial numbers generated from
                        // this entry's barcode.
                        int printCount1 = (int)printdata.printCount1;
                        int printCount2 = (int)printdata.printCount2;

                        string labEncKey1 = BarCode.Substring(0, 4);                 // barcode에서 앞 4자리
                        string labEncKey2 = BarCode.Substring(4, 3);                 // barcode에서 다음 3자리(5~7)
                        int serialNo = int.Parse(BarCode.Substring(7, 5));            // barcode에서 다음 5자리 (8~12)

                        // Each pass makes one serial. For example, barcode "ABCD12300098" with
                        // printCount1 3 yields serials ending 00098, 00099 and 00100. A serial
                        // past 99999 gains a sixth digit, since PadLeft never truncates.
                        for (int i = 0; i < printCount1; i++)
                        {
                            string LabelCode = labEncKey1 + labEncKey2 + serialNo.ToString().PadLeft(5, '0');

                            Newtonsoft.Json.Linq.JObject newPrint = new Newtonsoft.Json.Linq.JObject();
                            newPrint["barcode"] = LabelCode;
                            // reqDate needs at least 8 characters. Characters 3-4, 5-6 and 7-8 get
                            // the Korean year, month and day suffixes, so an eight-digit
                            // year-month-day string keeps only the last two digits of the year.
                            newPrint["reqDate"] = ReqDate.Substring(2, 2) + "년" + ReqDate.Substring(4, 2) + "월" + ReqDate.Substring(6, 2) + "일";
                            // For example, "CBC ( A )" becomes "CBC(A)". The Replace removes only
                            // one space before ")", so "X(A  )" ends as "X(A )".
                            newPrint["brcName"] = System.Text.RegularExpressions.Regex.Replace(LabelMsg.Trim(), @"\s*\(\s*", "(").Replace(" )", ")");
                            // The other fields are blanked, because the drawing loop below reads
                            // only barcode, reqDate and brcName.
                            newPrint["patName"] = "";
                            newPrint["custName"] = "";
                            newPrint["paperKind"] = "";
                            newPrint["printDiv"] = "";
                            newPrint["sampleName1"] = "";
                            newPrint["sampleName2"] = "";
                            newPrint["deptGubn"] = "";

                            // Each generated label is appended printCopy times in a row. For
                            // example, printCopy 2 with serials 41 and 42 gives 41, 41, 42, 42.
                            for (int j = 0; j < printCopy; j++)
                            {
                                jarr.Add(newPrint);
                            }

                            serialNo = serialNo + 1;
                        }

                        // Reassigning dData here does not change the running foreach, whose
                        // collection was evaluated once from the first tree. After the loop, dData
                        // holds the rebuilt array.
                        dData = obj;
                    }
                }
                else if (printDiv == "02")
                {
                    Newtonsoft.Json.Linq.JObject obj = Newtonsoft.Json.Linq.JObject.Parse(pData);
                    Newtonsoft.Json.Linq.JArray jarr = (Newtonsoft.Json.Linq.JArray)obj["printData"];

                    // The snapshot keeps the entries once jarr is cleared, and each one is
                    // repeated in place. For example, entries A and B with printCopy 3 give A, A,
                    // A, B, B, B. Unlike "01", barcode and reqDate pass through unchanged.
                    Newtonsoft.Json.Linq.JArray srcJarr = (Newtonsoft.Json.Linq.JArray)jarr.DeepClone();
                    int printCopy = int.Parse((string)dData.printData[0].printCopy);

                    jarr.RemoveAll();
                    foreach (Newtonsoft.Json.Linq.JObject pushData in srcJarr)
                    {
                        for (int i = 0; i < printCopy; i++)
                        {
                            jarr.Add(pushData.DeepClone());
                        }
                    }

                    dData = obj;
                }
                else if (printDiv == "03")
                {
                    // Same expansion as "02". Any other printDiv leaves printData as received, and
                    // each entry prints once.
                    Newtonsoft.Json.Linq.JObject obj = Newtonsoft.Json.Linq.JObject.Parse(pData);
                    Newtonsoft.Json.Linq.JArray jarr = (Newtonsoft.Json.Linq.JArray)obj["printData"];

                    Newtonsoft.Json.Linq.JArray srcJarr = (Newtonsoft.Json.Linq.JArray)jarr.DeepClone();
                    int printCopy = int.Parse((string)dData.printData[0].printCopy);

                    jarr.RemoveAll();
                    foreach (Newtonsoft.Json.Linq.JObject pushData in srcJarr)
                    {
                        for (int i = 0; i < printCopy; i++)
                        {
                            jarr.Add(pushData.DeepClone());
                        }
                    }

                    dData = obj;
                }

                // Y positions of the barcode row and the date row, both shifted by the configured
                // offset. Every X position below adds LabelOffsetX the same way.
                int maxLine = 280 + CommonInfo.LabelOffsetY;
                int dataLine = 340 + CommonInfo.LabelOffsetY;


                // Draws the same entry four times across the label, in columns about 210 units
                // apart: message at 10, 215, 425, 635, barcode at 40, 250, 460, 670, number 90
                // units right of its barcode and date 140 units right of it.
                foreach(dynamic printData in dData.printData)
                {
                    string BarCode = printData.barcode;
                    string ReqDate = printData.reqDate;
                    // The ?? lets a null brcName print as empty. The same bracket cleanup runs
                    // here so that entries kept from "02", "03" or other printDiv values are
                    // normalized too.
                    string LabelMsg = System.Text.RegularExpressions.Regex.Replace(((string)printData.brcName ?? "").Trim(), @"\s*\(\s*", "(").Replace(" )", ")");

                    string LabelNumber1 = BarCode.Substring(0, 4);                 // barcode에서 앞 4자리
                    string LabelNumber2 = BarCode.Substring(4, 3);                 // barcode에서 다음 3자리(5~7)
                    string LabelNumber3 = BarCode.Substring(7, 5);            // barcode에서 다음 5자리 (8~12)

                    // For example, "ABCD12300042" becomes "ABCD-123-00042". The barcode needs at
                    // least 12 characters or Substring throws.
                    string LabelNumber4 = LabelNumber1 + "-" + LabelNumber2 + "-" + LabelNumber3;

                    BXLLApi.PrintTrueFont(180 + CommonInfo.LabelOffsetX, dataLine, "굴림체", 20, 2, false, false, false, ReqDate, false);
                    BXLLApi.PrintTrueFont(10 + CommonInfo.LabelOffsetX, maxLine - 5, "굴림체", 20, 3, false, false, false, LabelMsg, false);
                    BXLLApi.Print1DBarcode(40 + CommonInfo.LabelOffsetX, maxLine, 2, 2, 5, 80, 3, 0, BarCode);
                    BXLLApi.PrintTrueFont(130 + CommonInfo.LabelOffsetX, maxLine, "굴림체", 20, 3, false, false, false, LabelNumber4, false);
                    BXLLApi.PrintTrueFont(380 + CommonInfo.LabelOffsetX, dataLine, "굴림체", 20, 2, false, false, false, ReqDate, false);
                    BXLLApi.PrintTrueFont(215 + CommonInfo.LabelOffsetX, maxLine - 5, "굴림체", 20, 3, false, false, false, LabelMsg, false);
                    BXLLApi.Print1DBarcode(250 + CommonInfo.LabelOffsetX, maxLine, 2, 2, 5, 80, 3, 0, BarCode);
                    BXLLApi.PrintTrueFont(340 + CommonInfo.LabelOffsetX, maxLine, "굴림체", 20, 3, false, false, false, LabelNumber4, false);
                    BXLLApi.PrintTrueFont(590 + CommonInfo.LabelOffsetX, dataLine, "굴림체", 20, 2, false, false, false, ReqDate, false);
                    BXLLApi.PrintTrueFont(425 + CommonInfo.LabelOffsetX, maxLine - 5, "굴림체", 20, 3, false, false, false, LabelMsg, false);
                    BXLLApi.Print1DBarcode(460 + CommonInfo.LabelOffsetX, maxLine, 2, 2, 5, 80, 3, 0, BarCode);
                    BXLLApi.PrintTrueFont(550 + CommonInfo.LabelOffsetX, maxLine, "굴림체", 20, 3, false, false, false, LabelNumber4, false);
                    BXLLApi.PrintTrueFont(800 + CommonInfo.LabelOffsetX, dataLine, "굴림체", 20, 2, false, false, false, ReqDate, false);
                    BXLLApi.PrintTrueFont(635 + CommonInfo.LabelOffsetX, maxLine - 5, "굴림체", 20, 3, false, false, false, LabelMsg, false);
                    BXLLApi.Print1DBarcode(670 + CommonInfo.LabelOffsetX, maxLine, 2, 2, 5, 80, 3, 0, BarCode);
                    BXLLApi.PrintTrueFont(760 + CommonInfo.LabelOffsetX, maxLine, "굴림체", 20, 3, false, false, false, LabelNumber4, false);

                    // One Prints call per entry outputs what was drawn. On failure the printer is
                    // disconnected before throwing, and the remaining entries are not printed.
                    if (!BXLLApi.Prints(1, 1))
                    {
                        BXLLApi.DisconnectPrinter();
                        throw new InvalidOperationException("BIXOLON 라벨 출력 명령 실패");
                    }
                    
                }
            }
            else if (dData.btype == "52")
            {
                // An empty items string still splits into one empty item, so each entry prints at
                // least one label.
                string[] items = ((string)dData.items).Split(',');

                int x_pos = 20 + CommonInfo.LabelOffsetX;
                int x_pos2 = 200 + CommonInfo.LabelOffsetX;
                int y_pos1 = 40 + CommonInfo.LabelOffsetY;
                int y_pos2 = 70 + CommonInfo.LabelOffsetY;
                int y_pos3 = 100 + CommonInfo.LabelOffsetY;

                // Labels printed equals entries times items. For example, 2 entries with items
                // "A,B,C" give 6.
                foreach (dynamic printData in dData.printData)
                {
                    string LabelMsg = printData.barcode;
                    string ReqDate = printData.reqDate;

                    for (int i = 0; i < items.Length; i++)
                    {
                        // The QR payload joins barcode, reqDate and item in that order. The text
                        // lines show barcode, item, then reqDate.
                        string printMsg = LabelMsg + "\n" + ReqDate + "\n" + items[i];

                        BXLLApi.PrintTrueFont(x_pos, y_pos1, "굴림체", 15, 0, false, true, false, LabelMsg, false);
                        BXLLApi.PrintTrueFont(x_pos, y_pos2, "굴림체", 15, 0, false, true, false, items[i], false);
                        BXLLApi.PrintTrueFont(x_pos, y_pos3, "굴림체", 15, 0, false, true, false, ReqDate, false);
                        BXLLApi.PrintQRCode(x_pos2, y_pos1, 2, 2, 3, 0, printMsg );
                        BXLLApi.Prints(1, 1);
                    }
                }
            }
            else if (dData.btype == "53")
            {
                // Declared outside the loop but reassigned for each entry before use. ReqDate1-3
                // and CustName1-3 are set only in the "517" branch, which is also their only
                // reader.
                string LabelMsg = "";
                string DeptCode = "";
                string DeptName = "";
                string PrintKind = "";
                string No1 = "";
                string PatName1 = "";
                string BlockCnt1 = "";
                string ReqDate1 = "";
                string CustName1 = "";
                string No2 = "";
                string PatName2 = "";
                string BlockCnt2 = "";
                string ReqDate2 = "";
                string CustName2 = "";
                string No3 = "";
                string PatName3 = "";
                string BlockCnt3 = "";
                string ReqDate3 = "";
                string CustName3 = "";

                // Column X positions are 10, 200 and 390. The second part of a split number is
                // drawn 80 units right of its column, at 90, 280 and 470.
                int x_pos = 10 + CommonInfo.LabelOffsetX, x_pos2 = 200 + CommonInfo.LabelOffsetX;
                int x_pos3 = 390 + CommonInfo.LabelOffsetX, x_pos3_1 = 90 + CommonInfo.LabelOffsetX;
                int x_pos4 = 280 + CommonInfo.LabelOffsetX, x_pos4_1 = 470 + CommonInfo.LabelOffsetX;

                foreach (dynamic printData in dData.printData)
                {
                    // Reset for every entry because the "517" branch shifts them down by 10.
                    // Declared outside the loop, that shift would accumulate.
                    int y_pos1 = 5 + CommonInfo.LabelOffsetY;
                    int y_pos2 = 35 + CommonInfo.LabelOffsetY;
                    int y_pos3 = 65 + CommonInfo.LabelOffsetY;
                    int y_pos4 = 95 + CommonInfo.LabelOffsetY;
                    int y_pos5 = 125 + CommonInfo.LabelOffsetY;
                    int y_pos2_1 = 30 + CommonInfo.LabelOffsetY;

                    LabelMsg = printData.labName;
                    DeptCode = printData.deptCode;
                    DeptName = printData.deptName;
                    PrintKind = printData.printKind;
                    No1 = printData.NO1;
                    // printKind must be present, since ToLower on null throws. The value "true",
                    // in any letter case, blanks all three patient names.
                    PatName1 = PrintKind.ToLower() == "true" ? "" : printData.PAT_NAME1;
                    BlockCnt1 = printData.BLOCK_CNT1;
                    No2 = printData.NO2;
                    PatName2 = PrintKind.ToLower() == "true" ? "" : printData.PAT_NAME2;
                    BlockCnt2 = printData.BLOCK_CNT2;
                    No3 = printData.NO3;
                    PatName3 = PrintKind.ToLower() == "true" ? "" : printData.PAT_NAME3;
                    BlockCnt3 = printData.BLOCK_CNT3;
                    
                    // Dept "517" prints date, number, patient name, customer name and lab name in
                    // each column, with no block count. Other departments print patient name, the
                    // split number, block count and lab name.
                    if (DeptCode == "517")
                    {
                        y_pos1 += 10;
                        y_pos2 += 10;
                        y_pos3 += 10;
                        y_pos4 += 10;
                        y_pos5 += 10;

                        ReqDate1 = printData.REQ_DATE1;
                        CustName1 = printData.CUST_NAME1;
                        ReqDate2 = printData.REQ_DATE2;
                        CustName2 = printData.CUST_NAME2;
                        ReqDate3 = printData.REQ_DATE3;
                        CustName3 = printData.CUST_NAME3;

                        BXLLApi.PrintTrueFont(x_pos, y_pos1, "굴림체", 15, 0, false, false, false, ReqDate1, false);
                        BXLLApi.PrintTrueFont(x_pos, y_pos2, "굴림체", 18, 0, false, false, false, No1, false);
                        BXLLApi.PrintTrueFont(x_pos, y_pos3, "굴림체", 18, 0, false, false, false, PatName1, false);
                        BXLLApi.PrintTrueFont(x_pos, y_pos4, "굴림체", 13, 0, false, true, false, CustName1, false);
                        BXLLApi.PrintTrueFont(x_pos, y_pos5, "굴림체", 18, 0, false, false, false, LabelMsg, false);

                        BXLLApi.PrintTrueFont(x_pos2, y_pos1, "굴림체", 15, 0, false, false, false, ReqDate2, false);
                        BXLLApi.PrintTrueFont(x_pos2, y_pos2, "굴림체", 18, 0, false, false, false, No2, false);
                        BXLLApi.PrintTrueFont(x_pos2, y_pos3, "굴림체", 18, 0, false, false, false, PatName2, false);
                        BXLLApi.PrintTrueFont(x_pos2, y_pos4, "굴림체", 13, 0, false, true, false, CustName2, false);
                        BXLLApi.PrintTrueFont(x_pos2, y_pos5, "굴림체", 18, 0, false, false, false, LabelMsg, false);

                        BXLLApi.PrintTrueFont(x_pos3, y_pos1, "굴림체", 15, 0, false, false, false, ReqDate3, false);
                        BXLLApi.PrintTrueFont(x_pos3, y_pos2, "굴림체", 18, 0, false, false, false, No3, false);
                        BXLLApi.PrintTrueFont(x_pos3, y_pos3, "굴림체", 18, 0, false, false, false, PatName3, false);
                        BXLLApi.PrintTrueFont(x_pos3, y_pos4, "굴림체", 13, 0, false, true, false, CustName3, false);
                        BXLLApi.PrintTrueFont(x_pos3, y_pos5, "굴림체", 18, 0, false, false, false, LabelMsg, false);
                    }
                    else
                    {
                        // NO1 must contain '-', or noParts1[1] is out of range. An empty NO2 or
                        // NO3 prints blanks in place of its two parts.
                        string[] noParts1 = No1.Split('-');
                        // A non-empty NO2 or NO3 without '-' splits into one part, so index 1
                        // throws. For example, "S-12" splits into "S" and "12", which are printed
                        // 80 units apart.
                        string[] noParts2 = No2 != "" ? No2.Split('-') : new string[] { " ", " " };
                        string[] noParts3 = No3 != "" ? No3.Split('-') : new string[] { " ", " " };

                        BXLLApi.PrintTrueFont(x_pos, y_pos2_1, "굴림체", 21, 0, false, false, false, PatName1, false);
                        BXLLApi.PrintTrueFont(x_pos, y_pos3, "굴림체", 16, 0, false, true, false, noParts1[0], false);
                        BXLLApi.PrintTrueFont(x_pos3_1, y_pos3, "굴림체", 20, 0, false, false, false, noParts1[1], false);
                        BXLLApi.PrintTrueFont(x_pos, y_pos4, "굴림체", 20, 0, false, false, false, BlockCnt1, false);
                        BXLLApi.PrintTrueFont(x_pos, y_pos5, "굴림체", 20, 0, false, false, false, LabelMsg, false);

                        BXLLApi.PrintTrueFont(x_pos2, y_pos2_1, "굴림체", 21, 0, false, false, false, PatName2, false);
                        BXLLApi.PrintTrueFont(x_pos2, y_pos3, "굴림체", 16, 0, false, true, false, noParts2[0], false);
                        BXLLApi.PrintTrueFont(x_pos4, y_pos3, "굴림체", 20, 0, false, false, false, noParts2[1], false);
                        BXLLApi.PrintTrueFont(x_pos2, y_pos4, "굴림체", 20, 0, false, false, false, BlockCnt2, false);
                        BXLLApi.PrintTrueFont(x_pos2, y_pos5, "굴림체", 20, 0, false, false, false, LabelMsg, false);

                        BXLLApi.PrintTrueFont(x_pos3, y_pos2_1, "굴림체", 21, 0, false, false, false, PatName3, false);
                        BXLLApi.PrintTrueFont(x_pos3, y_pos3, "굴림체", 16, 0, false, true, false, noParts3[0], false);
                        BXLLApi.PrintTrueFont(x_pos4_1, y_pos3, "굴림체", 20, 0, false, false, false, noParts3[1], false);
                        BXLLApi.PrintTrueFont(x_pos3, y_pos4, "굴림체", 20, 0, false, false, false, BlockCnt3, false);
                        BXLLApi.PrintTrueFont(x_pos3, y_pos5, "굴림체", 20, 0, false, false, false, LabelMsg, false);
                    }

                    // One label per entry, carrying its three columns.
                    BXLLApi.Prints(1, 1);
                }
            }

            // Reached only when nothing threw, and the "51" Prints failure disconnects on its own.
            // An unrecognised btype connects, sends settings and disconnects without drawing.
            BXLLApi.DisconnectPrinter();
        }
    }
}
