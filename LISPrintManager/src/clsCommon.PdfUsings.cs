using System.Windows.Forms;

using iTextSharp.text;
using iTextSharp.text.pdf;

using Aspose.Pdf;

namespace LISPrintManager
{
    partial class clsCommon
    {
    }
}
