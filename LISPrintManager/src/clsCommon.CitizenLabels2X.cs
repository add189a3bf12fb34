/*
 * Prints text labels on a Citizen label printer from a JSON request, placing two or three records
 * side by side on each label. fbarcodePrint2X connects and configures the printer, regroups the
 * request's printData records into one row per label with column-numbered fields, then draws and
 * prints one label per row. Disconnect runs in the finally block on every path, including the
 * early return after a failed connect.
 */
using com.citizen.sdk.LabelPrint;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Windows.Forms;

namespace LISPrintManager
{
	internal partial class clsCommon
	{
		/// <summary>
		/// pData is expected to be JSON with labelType (a numeric string giving columns per label),
		/// btype, and a printData array of records holding bbName, reqNO, rackSampSeq and patNM.
		/// </summary>
		public void fbarcodePrint2X(string pData, int pDarkness, int pSpeed)
		{
			Logger.WriteLog("INFO", string.Format("바코드프린터 호출, fbarcodePrint2X: {0}", pData), "", false);
			// This copy is parsed separately from root below, so its records stay readable after
			// root's printData array is cleared.
			dynamic request = JsonConvert.DeserializeObject(pData);
			int result = 0;
			// A result of 0 means connected; any other value is shown as the connect error code.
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
					// Returning inside try still runs the finally block, so Disconnect is called.
					return;
				}
				JObject root = JObject.Parse(pData);
				JArray rows = (JArray)root["printData"];
				string labelType = (string)request.labelType;
				// A non-numeric labelType throws here, and the catch block reports it.
				int columnCount = int.Parse(labelType);
				int column = 1;
				// Only root's array is emptied, so it can be refilled with grouped rows while
				// request still holds the original records.
				rows.RemoveAll();
				int index = 0;
				while (index < request.printData.Count)
				{
					JObject row = new JObject();
					row["bbName" + column] = request.printData[index].bbName;
					row["reqNO" + column] = request.printData[index].reqNO;
					row["rackSampSeq" + column] = request.printData[index].rackSampSeq;
					row["patNM" + column] = request.printData[index].patNM;
					// With btype "22" on two-column labels, each record fills both columns, giving
					// one label per record.
					if (request.btype == "22" && labelType == "2")
					{
						column++;
						row["bbName" + column] = request.printData[index].bbName;
						row["reqNO" + column] = request.printData[index].reqNO;
						row["rackSampSeq" + column] = request.printData[index].rackSampSeq;
						row["patNM" + column] = request.printData[index].patNM;
					}
					else
					{
						// Otherwise each row takes columnCount records; for example, 5 records
						// with labelType "3" give rows of records 0,1,2 and 3,4, and the second
						// row has no third-column fields.
						for (int i = 1; i < columnCount; i++)
						{
							index++;
							column++;
							if (index < request.printData.Count)
							{
								row["bbName" + column] = request.printData[index].bbName;
								row["reqNO" + column] = request.printData[index].reqNO;
								row["rackSampSeq" + column] = request.printData[index].rackSampSeq;
								row["patNM" + column] = request.printData[index].patNM;
							}
						}
					}
					// Reset so that the next row starts again at suffix 1.
					column = 1;
					rows.Add(row);
					index++;
				}
				// From here on, the grouped rows are read instead of the original records.
				request = root;
				foreach (dynamic item in request.printData)
				{
					LabelDesign design = new LabelDesign();
					// Fields missing from a partial row come out as null.
					string bbName1 = (string)item.bbName1;
					string reqNO1 = (string)item.reqNO1;
					string rackSampSeq1 = (string)item.rackSampSeq1;
					string patNM1 = (string)item.patNM1;
					string bbName2 = (string)item.bbName2;
					string reqNO2 = (string)item.reqNO2;
					string rackSampSeq2 = (string)item.rackSampSeq2;
					string patNM2 = (string)item.patNM2;
					string bbName3 = (string)item.bbName3;
					string reqNO3 = (string)item.reqNO3;
					string rackSampSeq3 = (string)item.rackSampSeq3;
					string patNM3 = (string)item.patNM3;
					if (request.labelType == "2")
					{
						// The second-to-last argument separates the two columns (30 and 450), and
						// the last one stacks the four fields within each column.
						design.DrawTextPtrFont(bbName1, 3, 11, 1, 1, 1, 102, 30, 170);
						design.DrawTextPtrFont(reqNO1, 3, 11, 1, 1, 1, 101, 30, 120);
						design.DrawTextPtrFont(rackSampSeq1, 3, 11, 1, 1, 1, 101, 30, 80);
						design.DrawTextPtrFont(patNM1, 3, 11, 1, 1, 1, 102, 30, 20);
						design.DrawTextPtrFont(bbName2, 3, 11, 1, 1, 1, 102, 450, 170);
						design.DrawTextPtrFont(reqNO2, 3, 11, 1, 1, 1, 101, 450, 120);
						design.DrawTextPtrFont(rackSampSeq2, 3, 11, 1, 1, 1, 101, 450, 80);
						design.DrawTextPtrFont(patNM2, 3, 11, 1, 1, 1, 102, 450, 20);
					}
					else if (request.labelType == "3")
					{
						// Three columns at 30, 310 and 590, with the four fields spaced closer
						// together than on two-column labels.
						design.DrawTextPtrFont(bbName1, 3, 11, 1, 1, 1, 101, 30, 120);
						design.DrawTextPtrFont(reqNO1, 3, 11, 1, 1, 1, 101, 30, 85);
						design.DrawTextPtrFont(rackSampSeq1, 3, 11, 1, 1, 1, 101, 30, 45);
						design.DrawTextPtrFont(patNM1, 3, 11, 1, 1, 1, 102, 30, 1);
						design.DrawTextPtrFont(bbName2, 3, 11, 1, 1, 1, 101, 310, 120);
						design.DrawTextPtrFont(reqNO2, 3, 11, 1, 1, 1, 101, 310, 85);
						design.DrawTextPtrFont(rackSampSeq2, 3, 11, 1, 1, 1, 101, 310, 45);
						design.DrawTextPtrFont(patNM2, 3, 11, 1, 1, 1, 102, 310, 1);
						design.DrawTextPtrFont(bbName3, 3, 11, 1, 1, 1, 101, 590, 120);
						design.DrawTextPtrFont(reqNO3, 3, 11, 1, 1, 1, 101, 590, 85);
						design.DrawTextPtrFont(rackSampSeq3, 3, 11, 1, 1, 1, 101, 590, 45);
						design.DrawTextPtrFont(patNM3, 3, 11, 1, 1, 1, 102, 590, 1);
					}
					result = labelPrinter.Print(design, 1);
					if (result != 0)
					{
						MessageBox.Show("Print Error : " + result, "Citizen_Label_sample", MessageBoxButtons.OK, MessageBoxIcon.Hand);
						// Stops at the first failed label; labels printed before it stay printed.
						break;
					}
				}
			}
			catch (Exception ex)
			{
				// Exceptions raised after connecting are shown and logged, not rethrown.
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
