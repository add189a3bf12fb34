// Stand-in for the Crystal Reports engine (CrystalDecisions.CrystalReports.Engine), a renderer
// that is not rebuilt here. A report file is plain text, one report object a line,
// "<Kind> <Name>" with Kind Picture, Field, Text, Parameter or Subreport. The rendered page is
// plain text: the report file name, the parameters, the report objects and the main table's rows.
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Text;
using CrystalDecisions.Shared;

namespace CrystalDecisions.CrystalReports.Engine
{
    public class ReportDocument : IDisposable
    {
        private DataTable table;

        public string Name { get; private set; }
        public string FileName { get; private set; }
        public ReportDefinition ReportDefinition { get; } = new ReportDefinition();
        public List<ReportDocument> Subreports { get; } = new List<ReportDocument>();
        public List<ParameterField> ParameterFields { get; } = new List<ParameterField>();
        public PrintOptions PrintOptions { get; } = new PrintOptions();

        public void Load(string filename)
        {
            if (!File.Exists(filename))
                throw new FileNotFoundException("Load report failed.", filename);
            FileName = filename;
            foreach (string line in File.ReadAllLines(filename))
            {
                string[] parts = line.Trim().Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 2)
                    continue;
                string name = parts[1].Trim();
                switch (parts[0])
                {
                    case "Picture": ReportDefinition.ReportObjects.Add(new PictureObject { Name = name }); break;
                    case "Field": ReportDefinition.ReportObjects.Add(new FieldObject { Name = name }); break;
                    case "Text": ReportDefinition.ReportObjects.Add(new TextObject { Name = name }); break;
                    case "Parameter": ParameterFields.Add(new ParameterField { Name = name }); break;
                    case "Subreport": Subreports.Add(new ReportDocument { Name = name }); break;
                    default: throw new InvalidDataException("Unknown report object kind: " + parts[0]);
                }
            }
        }

        /// <summary>
        /// This stub has an empty body, so the logon is applied to no table; Crystal Reports uses
        /// it to reach the report's database.
        /// </summary>
        public void SetDatabaseLogon(string user, string password)
        {
        }

        public void SetDataSource(DataTable dataTable)
        {
            table = dataTable;
        }

        public void SetParameterValue(string name, object value)
        {
            ParameterField field = ParameterFields.FirstOrDefault(p => p.Name == name);
            if (field == null)
                throw new ArgumentException("Invalid parameter field name: " + name);
            field.CurrentValue = value;
        }

        /// <summary>The report rendered as the lines of its one page.</summary>
        public string[] RenderPage()
        {
            List<string> lines = new List<string> { "Report: " + Path.GetFileName(FileName) };
            foreach (ParameterField p in ParameterFields)
                lines.Add(string.Format("Parameter {0} = {1}", p.Name, p.CurrentValue));
            foreach (ReportObject o in ReportDefinition.ReportObjects)
                lines.Add(string.Format("{0} {1} left={2} top={3} width={4} height={5}{6}", o.Kind, o.Name, o.Left, o.Top, o.Width, o.Height,
                    o.ObjectFormat.EnableSuppress ? " suppressed" : ""));
            if (table != null)
            {
                lines.Add(string.Join(" | ", table.Columns.Cast<DataColumn>().Select(c => c.ColumnName)));
                foreach (DataRow row in table.Rows)
                    lines.Add(string.Join(" | ", row.ItemArray.Select(v => Convert.ToString(v))));
            }
            foreach (ReportDocument sub in Subreports)
                lines.Add(string.Format("Subreport {0}: {1} rows", sub.Name, sub.table == null ? 0 : sub.table.Rows.Count));
            return lines.ToArray();
        }

        /// <summary>
        /// The collated flag and the page range are ignored here, and PrintOptions.PrinterDuplex is
        /// never applied; Crystal Reports honours them when printing.
        /// </summary>
        public void PrintToPrinter(int nCopies, bool collated, int startPageN, int endPageN)
        {
            string[] page = RenderPage();
            for (int i = 0; i < nCopies; i++)
            {
                using (PrintDocument document = new PrintDocument())
                {
                    document.DocumentName = Path.GetFileName(FileName);
                    document.PrinterSettings.PrinterName = PrintOptions.PrinterName;
                    if (!document.PrinterSettings.IsValid)
                        throw new InvalidPrinterException(document.PrinterSettings);
                    document.PrintPage += (sender, e) =>
                    {
                        using (Font font = new Font(FontFamily.GenericMonospace, 9))
                            e.Graphics.DrawString(string.Join(Environment.NewLine, page), font, Brushes.Black, e.MarginBounds);
                    };
                    document.Print();
                }
            }
        }

        /// <summary>
        /// Only PDF is produced here, and any other format throws NotSupportedException; Crystal
        /// Reports exports to several formats.
        /// </summary>
        public void ExportToDisk(ExportFormatType formatType, string fileName)
        {
            if (formatType != ExportFormatType.PortableDocFormat)
                throw new NotSupportedException(formatType.ToString());
            using (FileStream stream = new FileStream(fileName, FileMode.Create))
            {
                iTextSharp.text.Document document = new iTextSharp.text.Document();
                iTextSharp.text.pdf.PdfWriter.GetInstance(document, stream);
                document.Open();
                // Debian's fonts-nanum: iTextSharp's default font has no Hangul glyphs.
                iTextSharp.text.Font font = new iTextSharp.text.Font(iTextSharp.text.pdf.BaseFont.CreateFont(
                    "/usr/share/fonts/truetype/nanum/NanumGothic.ttf", iTextSharp.text.pdf.BaseFont.IDENTITY_H, iTextSharp.text.pdf.BaseFont.EMBEDDED), 10);
                foreach (string line in RenderPage())
                    document.Add(new iTextSharp.text.Paragraph(line, font));
                document.Close();
            }
        }

        public void Close()
        {
            table = null;
        }

        public void Dispose()
        {
            Close();
        }
    }

    public class ReportDefinition
    {
        public ReportObjects ReportObjects { get; } = new ReportObjects();
    }

    public class ReportObjects : List<ReportObject>
    {
        public ReportObject this[string name]
        {
            get
            {
                ReportObject found = this.FirstOrDefault(o => o.Name == name);
                if (found == null)
                    throw new IndexOutOfRangeException("Invalid report object name: " + name);
                return found;
            }
        }
    }

    public class ObjectFormat
    {
        /// <summary>
        /// This property is never read in this stub, so an object never grows; Crystal Reports lets
        /// such an object grow to fit its content.
        /// </summary>
        public bool EnableCanGrow { get; set; }
        public bool EnableSuppress { get; set; }
    }

    public abstract class ReportObject
    {
        public string Name { get; set; }
        /// <summary>
        /// Position and size are only listed in the rendered page and are not used for layout here.
        /// </summary>
        public int Top { get; set; }
        public int Left { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public ObjectFormat ObjectFormat { get; } = new ObjectFormat();
        internal abstract string Kind { get; }
    }

    public class PictureObject : ReportObject { internal override string Kind => "Picture"; }
    public class FieldObject : ReportObject { internal override string Kind => "Field"; }
    public class TextObject : ReportObject { internal override string Kind => "Text"; }

    public class PrintOptions
    {
        public string PrinterName { get; set; }
        public PrinterDuplex PrinterDuplex { get; set; }
    }
}

namespace CrystalDecisions.Shared
{
    public class ParameterField
    {
        public string Name { get; set; }
        public object CurrentValue { get; set; }
    }

    public enum ExportFormatType { PortableDocFormat }

    public enum PrinterDuplex { Default, Simplex, Horizontal, Vertical }
}
