/*
 * Connects to a Bixolon label printer through the BXLLApi SDK and sets it up for a label type
 * code. For type "51", ConnectPrinter calls GetBixolonUsbTarget. That method scans installed
 * Windows printers and their registry entries to pick exactly one Bixolon printer on a USBnnn
 * port, optionally narrowed by the BixolonPrinterName and BixolonUsbPort app settings. Other types
 * connect over USB with an empty port name. SDK result codes are turned into text by GetStatusMsg
 * for errors and message boxes. SendPrinterSettingCommand then sends speed, density and paper size
 * through the same SDK.
 */
using Microsoft.Win32;
using Oracle.ManagedDataAccess.Client;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Drawing.Printing;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace LISPrintManager
{
    internal partial class clsCommon
    {
        /// <summary>
        /// Maps an SDK result code to a short English message; any value not listed among these
        /// SLCS_ERROR_CODE cases yields "Unknown error".
        /// </summary>
        private string GetStatusMsg(int nStatus)
        {
            string retVal = "";

            switch (nStatus)
            {
                case (int)SLCS_ERROR_CODE.ERR_CODE_NO_ERROR:
                    retVal = "No Error";
                    break;
                case (int)SLCS_ERROR_CODE.ERR_CODE_NO_PAPER:
                    retVal = "Paper Empty";
                    break;
                case (int)SLCS_ERROR_CODE.ERR_CODE_COVER_OPEN:
                    retVal = "Cover Open";
                    break;
                case (int)SLCS_ERROR_CODE.ERR_CODE_CUTTER_JAM:
                    retVal = "Cutter jammed";
                    break;
                case (int)SLCS_ERROR_CODE.ERR_CODE_TPH_OVER_HEAT:
                    retVal = "TPH overheat";
                    break;
                case (int)SLCS_ERROR_CODE.ERR_CODE_AUTO_SENSING:
                    retVal = "Gap detection Error (Auto-sensing failure)";
                    break;
                case (int)SLCS_ERROR_CODE.ERR_CODE_NO_RIBBON:
                    retVal = "Ribbon End";
                    break;
                case (int)SLCS_ERROR_CODE.ERR_CODE_LABEL_PAUSED:
                    retVal = "Label Pause in peeler unit";
                    break;
                case (int)SLCS_ERROR_CODE.ERR_CODE_CONNECT:
                    retVal = "Port open error";
                    break;
                case (int)SLCS_ERROR_CODE.ERR_CODE_GETNAME:
                    retVal = "Unknown (or Not supported) printer name";
                    break;
                default:
                    retVal = "Unknown error";
                    break;
            }

            return retVal;
        }

        /// <summary>
        /// Returns the single printer eligible for a USB connection. A printer qualifies when its
        /// name or registry driver name contains BIXOLON in any case, when it matches the
        /// configured name and port (each check applies only if its setting is non-empty), and when
        /// its port is USB followed by at least three digits. For example, USB001 passes, while
        /// USB1 or LPT1: is skipped. Zero or several matches throw, so with two Bixolon USB
        /// printers installed, BixolonPrinterName must be set.
        /// </summary>
        private static BixolonUsbTarget GetBixolonUsbTarget()
        {
            // A missing setting becomes an empty string, which turns off that filter below.
            string configuredPrinterName = (ConfigurationManager.AppSettings["BixolonPrinterName"] ?? "").Trim();
            string configuredUsbPort = (ConfigurationManager.AppSettings["BixolonUsbPort"] ?? "").Trim();
            List<BixolonUsbTarget> list = new List<BixolonUsbTarget>();

            foreach (string str in PrinterSettings.InstalledPrinters)
            {
                // The print registry key is opened per installed printer to read its Printer
                // Driver and Port values; a printer with no key or a blank port is skipped.
                using (RegistryKey printersKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Print\Printers"))
                using (RegistryKey printerKey = printersKey == null ? null : printersKey.OpenSubKey(str))
                {
                    if (printerKey == null)
                        continue;

                    string driverName = Convert.ToString(printerKey.GetValue("Printer Driver") ?? "");
                    string portName = Convert.ToString(printerKey.GetValue("Port") ?? "").Trim();
                    if (string.IsNullOrWhiteSpace(portName))
                        continue;

                    bool isBixolon = str.IndexOf("BIXOLON", StringComparison.OrdinalIgnoreCase) >= 0
                        || driverName.IndexOf("BIXOLON", StringComparison.OrdinalIgnoreCase) >= 0;
                    if (!isBixolon)
                        continue;

                    if (configuredPrinterName.Length > 0 && !str.Equals(configuredPrinterName, StringComparison.OrdinalIgnoreCase))
                        continue;

                    if (configuredUsbPort.Length > 0 && !portName.Equals(configuredUsbPort, StringComparison.OrdinalIgnoreCase))
                        continue;

                    // The pattern is case-insensitive, so usb001 also matches; network, file and
                    // COM ports fall out here.
                    if (!Regex.IsMatch(portName, "^USB[0-9]{3,}$", RegexOptions.IgnoreCase))
                        continue;

                    list.Add(new BixolonUsbTarget { Name = str, Port = portName });
                }
            }

            if (list.Count == 0)
                throw new InvalidOperationException("Windows에 등록된 BIXOLON USB 프린터를 찾지 못했습니다. 프린터 이름/포트와 LISPrintManager 설정을 확인하세요.");
            if (list.Count > 1)
                throw new InvalidOperationException("BIXOLON USB 프린터가 여러 개입니다. LISPrintManager.exe.config의 BixolonPrinterName을 설정하세요.");

            return list[0];
        }

        /// <summary>
        /// Opens the SDK connection. For btype "51" it resolves the exact USB port and disconnects
        /// any earlier session first. On failure there it throws with the printer, port and SDK
        /// code, so that branch returns only true. Other types report failure with a message box
        /// and a false return instead.
        /// </summary>
        private bool ConnectPrinter(string btype)
        {
            if (btype == "51")
            {
                BixolonUsbTarget target = GetBixolonUsbTarget();
                const int SLCS_METHOD_USB = 2;
                const int baudRate = 115200;
                const int dataBits = 8;
                const int stopBits = 0;
                const int parity = 0;

                Logger.WriteLog("INFO", string.Format("BIXOLON USB 연결 시도: printer={0}, port={1}", target.Name, target.Port), "", false);
                int connectResult;
                try
                {
                    BXLLApi.DisconnectPrinter();
                    // The baud, data, stop and parity values are the same as in the path for other
                    // types; only the port name differs.
                    connectResult = BXLLApi.ConnectPrinterEx(SLCS_METHOD_USB, target.Port, baudRate, dataBits, stopBits, parity);
                }
                catch (Exception ex)
                {
                    Logger.WriteLog("ERROR", string.Format("BIXOLON USB 연결 예외: printer={0}, port={1}, error={2}", target.Name, target.Port, ex.Message), "", false);
                    throw new InvalidOperationException("BIXOLON USB 연결 실패: " + target.Name + " (" + target.Port + ")", ex);
                }

                // DisconnectPrinter runs before throwing, so the next attempt starts from a
                // disconnected state.
                if (connectResult != (int)SLCS_ERROR_CODE.ERR_CODE_NO_ERROR)
                {
                    BXLLApi.DisconnectPrinter();
                    Logger.WriteLog("ERROR", string.Format("BIXOLON USB 연결 실패: printer={0}, port={1}, result={2}",
                        target.Name, target.Port, connectResult), "", false);
                    throw new InvalidOperationException(string.Format(
                        "BIXOLON USB 연결 실패: {0} ({1}), SDK 코드 {2} ({3}). SDK의 USB 포트 지정 지원 여부도 확인하세요.",
                        target.Name, target.Port, connectResult, GetStatusMsg(connectResult)));
                }

                Logger.WriteLog("INFO", string.Format("BIXOLON USB 연결 성공: printer={0}, port={1}", target.Name, target.Port), "", false);
                return true;
            }

            // Unlike the "51" path, no disconnect precedes this call, and the port name is empty.
            int nResult = BXLLApi.ConnectPrinterEx(2, "", 115200, 8, 0, 0);

            if (nResult != (int)SLCS_ERROR_CODE.ERR_CODE_NO_ERROR)
            {
                BXLLApi.DisconnectPrinter();
                MessageBox.Show(GetStatusMsg(nResult));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Sets speed 10 for types 51 to 53 and 18 otherwise, and density 0 for 52 and 53 and 1
        /// otherwise. Paper size is set only for 51, 52 and 53; any other type gets just the
        /// configuration, buffer clear and raw command.
        /// </summary>
        private void SendPrinterSettingCommand(string btype)
        {
            BXLLApi.GetPrinterDPI();
            // Converts dots per inch to dots per millimetre. For example, 203 / 25.4 ≈ 7.99 rounds
            // to 8, so a 102 mm width becomes 816 dots.
            float fMmDot = BXLLApi.GetPrinterDPI() / 25.4f;

            int nDot = (int)Math.Round(fMmDot);

            int wide = 0;
            int height = 0;
            int offset = -1;
            int speed = btype == "51" || btype == "52" || btype == "53" ? 10 : 18;
            int density = btype == "52" || btype == "53" ? 0 : 1;
            int direction = 0;
            int copies = 1;



            // These three calls run for every btype and always before the paper size is set.
            BXLLApi.SetConfigOfPrinter(offset, speed, density, false, copies, true);
            BXLLApi.ClearBuffer();
            BXLLApi.PrintDirect("STd", true);

            if (btype == "51")
            {
                wide = 102 * nDot; //102mm
                height = 45 * nDot;//45mm
                // The last argument is 2 mm in dots, e.g. 16 at 8 dots/mm; a 45 mm height gives
                // 360 dots.
                BXLLApi.SetPaper(0, 0, wide, height, direction, 0, 2 * nDot);
            }
            else if (btype == "52")
            {
                wide = 40 * nDot; //40mm
                height = 20 * nDot;//20mm
                BXLLApi.SetPaper(0, 0, wide, height, direction, 0, 2 * nDot);
            }
            else if (btype == "53")
            {
                wide = 70 * nDot; //70mm
                height = 20 * nDot;//20mm
                // Only type 53 changes direction from 0, rotating its 70 by 20 mm label by 180
                // degrees.
                direction = (int)SLCS_ROTATION.ROTATE_180;
                BXLLApi.SetPaper(0, 0, wide, height, direction, 0, 2 * nDot);
            }
        }
    }
}
