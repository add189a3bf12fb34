/*
 * Adds to clsCommon an integer print-port type field and a private nested class holding a name and
 * a port string.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Dynamic;
using System.IO.Ports;
using CrystalDecisions.CrystalReports.Engine;
using System.Windows.Forms;
using iTextSharp.text;

namespace LISPrintManager
{
    partial class clsCommon
    {
        /// <summary>
        /// Starts at -1 until other clsCommon code assigns a value.
        /// </summary>
        private int _printPortType = -1;

        private sealed class BixolonUsbTarget
        {
            public string Name;
            public string Port;
        }
    }
}
