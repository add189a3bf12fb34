// Stand-in for the BIXOLON label printer SDK (BXLLApi), a device that is not rebuilt here.
// BIXOLON_PORT names the port of the attached printer (e.g. USB001); BIXOLON_OUTPUT is the file
// each printed label is appended to.
using System;
using System.IO;
using System.Text;

public static class BXLLApi
{
    private const int ErrCodeNoError = 0;
    private const int ErrCodeConnect = 71;

    private static string connectedPort;
    private static readonly StringBuilder label = new StringBuilder();

    /// <summary>
    /// Only the port name is checked against BIXOLON_PORT; method, baud rate, data bits, stop bits
    /// and parity are ignored here, whereas the SDK opens the connection with them.
    /// </summary>
    public static int ConnectPrinterEx(int method, string port, int baudRate, int dataBits, int stopBits, int parity)
    {
        string attached = Environment.GetEnvironmentVariable("BIXOLON_PORT");
        if (string.IsNullOrEmpty(attached) || (port != "" && !port.Equals(attached, StringComparison.OrdinalIgnoreCase)))
            return ErrCodeConnect;
        connectedPort = attached;
        label.Clear();
        return ErrCodeNoError;
    }

    public static void DisconnectPrinter()
    {
        connectedPort = null;
        label.Clear();
    }

    /// <summary>
    /// A fixed 203 in this stub, whatever printer is attached; the SDK reports the connected
    /// printer's resolution.
    /// </summary>
    public static int GetPrinterDPI()
    {
        return 203;
    }

    public static void SetConfigOfPrinter(int offset, int speed, int density, bool sensorType, int copies, bool autoCut)
    {
        label.AppendFormat("config speed={0} density={1} copies={2}", speed, density, copies).AppendLine();
    }

    public static void ClearBuffer()
    {
        label.Clear();
    }

    public static void PrintDirect(string command, bool addCrLf)
    {
        label.AppendLine("direct " + command);
    }

    public static void SetPaper(int horizontalMargin, int verticalMargin, int width, int height, int direction, int mediaType, int gap)
    {
        label.AppendFormat("paper width={0} height={1} direction={2} gap={3}", width, height, direction, gap).AppendLine();
    }

    public static void PrintTrueFont(int x, int y, string fontName, int fontSize, int rotation, bool italic, bool bold, bool underline, string data, bool compress)
    {
        label.AppendFormat("text x={0} y={1} size={2} rotation={3} bold={4}: {5}", x, y, fontSize, rotation, bold, data).AppendLine();
    }

    public static void Print1DBarcode(int x, int y, int type, int narrowBar, int wideBar, int height, int rotation, int hri, string data)
    {
        label.AppendFormat("barcode x={0} y={1} type={2} height={3}: {4}", x, y, type, height, data).AppendLine();
    }

    public static void PrintQRCode(int x, int y, int model, int eccLevel, int size, int rotation, string data)
    {
        label.AppendFormat("qrcode x={0} y={1} size={2}: {3}", x, y, size, data.Replace("\n", "\\n")).AppendLine();
    }

    public static bool Prints(int labelSet, int copiesOfSet)
    {
        if (connectedPort == null)
            return false;
        File.AppendAllText(Environment.GetEnvironmentVariable("BIXOLON_OUTPUT") ?? "bixolon-labels.txt",
            string.Format("label port={0} copies={1}{2}{3}", connectedPort, labelSet * copiesOfSet, Environment.NewLine, label));
        // The page's objects are printed; the settings stay for the next label.
        string[] lines = label.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
        label.Clear();
        foreach (string line in lines)
            if (line.StartsWith("config") || line.StartsWith("direct") || line.StartsWith("paper"))
                label.AppendLine(line);
        return true;
    }
}
