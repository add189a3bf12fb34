/*
 * Parses a JSON print request and sends BF labels through the COM1 serial port. Each entry of the
 * request's printData array supplies three date, request number and patient name triples, which
 * are passed to PrintBFLabelRaw on the one open port. The port is closed whether printing succeeds
 * or fails.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Drawing.Printing;
using System.IO.Ports;
using System.Text;

namespace LISPrintManager
{
    internal partial class clsCommon
    {
        public void fbarcodePrintBF(string pData)
        {
            Logger.WriteLog("INFO", string.Format("BF 라벨프린터 호출, fbarcodePrintBF: {0}", pData));
            // Parsing happens before the try, so malformed JSON escapes without the error log
            // below.
            dynamic printData = JsonConvert.DeserializeObject(pData);

            System.IO.Ports.SerialPort ser = new System.IO.Ports.SerialPort("COM1", 9600, Parity.None, 8, StopBits.One);
            ser.RtsEnable = true;
            ser.Encoding = System.Text.Encoding.Default;
            try
            {
                ser.Open();

                foreach (var pd in printData.printData)
                {

                    // A missing field becomes an empty string, and appending "" turns the JSON
                    // value into text.
                    string workDate1 = (pd.workDate1 != null) ? pd.workDate1 + "" : "";
                    string reqNo1 = (pd.reqNo1 != null) ? pd.reqNo1 + "" : "";
                    string patName1 = (pd.patName1 != null) ? pd.patName1 + "" : "";

                    string workDate2 = (pd.workDate2 != null) ? pd.workDate2 + "" : "";
                    string reqNo2 = (pd.reqNo2 != null) ? pd.reqNo2 + "" : "";
                    string patName2 = (pd.patName2 != null) ? pd.patName2 + "" : "";

                    string workDate3 = (pd.workDate3 != null) ? pd.workDate3 + "" : "";
                    string reqNo3 = (pd.reqNo3 != null) ? pd.reqNo3 + "" : "";
                    string patName3 = (pd.patName3 != null) ? pd.patName3 + "" : "";


                    // Every entry reuses the port opened once above.
                    this.PrintBFLabelRaw(ser, workDate1, patName1, reqNo1, workDate2, patName2, reqNo2, workDate3, patName3, reqNo3);
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLog("ERROR", string.Format("BF 라벨 출력 오류 발생(fbarcodePrintBF): {0}", ex.Message + ex.StackTrace));
                // A bare throw keeps the original stack trace for the caller.
                throw;
            }
            finally
            {
                // Open may have failed, leaving the port closed, so Close runs only when it is
                // open.
                if (ser.IsOpen)
                {
                    ser.Close();
                }


            }


        }
    }
}
