// Stand-in for the Crystal Reports viewer (CrystalDecisions.Windows.Forms): shows the report's
// rendered page as text.
using System.Windows.Forms;
using CrystalDecisions.CrystalReports.Engine;

namespace CrystalDecisions.Windows.Forms
{
    public enum ToolPanelViewType { None }

    public class CrystalReportViewer : UserControl
    {
        private readonly TextBox page = new TextBox { Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Both };
        private object reportSource;

        public CrystalReportViewer()
        {
            Controls.Add(page);
        }

        /// <summary>
        /// These four settings are only stored in this stub; in the real viewer they change what it
        /// shows.
        /// </summary>
        public int ActiveViewIndex { get; set; }
        public bool ShowCloseButton { get; set; }
        public bool ShowLogo { get; set; }
        public ToolPanelViewType ToolPanelView { get; set; }

        public object ReportSource
        {
            get { return reportSource; }
            set
            {
                reportSource = value;
                ReportDocument report = value as ReportDocument;
                page.Lines = report == null ? new string[0] : report.RenderPage();
            }
        }
    }
}
