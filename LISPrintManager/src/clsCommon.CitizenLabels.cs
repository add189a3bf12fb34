/*
 * Prints a batch of text labels on a label printer. The JSON request is parsed into a dynamic
 * object and one printer connection is opened. Darkness, speed and measurement unit are then set,
 * and each printData entry is drawn as four text lines and printed as one copy. A connection or
 * print error is shown in a message box and ends the batch. Disconnect runs in the finally block,
 * so it is reached after the loop, after a caught exception and after the early return.
 */
using com.citizen.sdk.LabelPrint;
using Newtonsoft.Json;
using System;
using System.Windows.Forms;

namespace LISPrintManager
{
	internal partial class clsCommon
	{
		/// <summary>
		/// Prints one label per printData entry, laid out as the first column of the two-column
		/// label of fbarcodePrint2X.
		/// </summary>
		public void fbarcodePrint(string pData, int pDarkness, int pSpeed)
		{
			Logger.WriteLog("INFO", string.Format("바코드프린터 호출, fbarcodePrint: {0}", pData), "", false);
			dynamic request = JsonConvert.DeserializeObject(pData);
			int result = 0;
			// ConnectLabelPrint reports its status through result, where zero means connected; the
			// same variable is reused below for each print status.
			LabelPrinter labelPrinter = ConnectLabelPrint(out result);
			try
			{
				if (result == 0)
				{
					labelPrinter.GetPrintDarkness();
					labelPrinter.SetPrintDarkness(pDarkness);
					labelPrinter.SetPrintSpeed(pSpeed);
					labelPrinter.SetMeasurementUnit(0);
				}
				else
				{
					MessageBox.Show("Connect Error : " + result, "Citizen_Label_sample", MessageBoxButtons.OK, MessageBoxIcon.Hand);
					return;
				}
				// Entries print in array order, and the first nonzero print status stops the loop,
				// so later entries are not printed.
				foreach (dynamic item in request.printData)
				{
					LabelDesign design = new LabelDesign();
					design.DrawTextPtrFont((string)item.bbName, 3, 11, 1, 1, 1, 102, 30, 170);
					design.DrawTextPtrFont((string)item.reqNO, 3, 11, 1, 1, 1, 101, 30, 120);
					design.DrawTextPtrFont((string)item.rackSampSeq, 3, 11, 1, 1, 1, 101, 30, 80);
					design.DrawTextPtrFont((string)item.patNM, 3, 11, 1, 1, 1, 102, 30, 20);
					result = labelPrinter.Print(design, 1);
					if (result != 0)
					{
						MessageBox.Show("Print Error : " + result, "Citizen_Label_sample", MessageBoxButtons.OK, MessageBoxIcon.Hand);
						break;
					}
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, "LISPrintManager", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
				Logger.WriteLog("ERROR", string.Format("바코드 출력 오류 발생(fbarcodePrint): {0}", ex.Message + ex.StackTrace), "", false);
			}
			finally
			{
				labelPrinter.Disconnect();
			}
		}
	}
}
