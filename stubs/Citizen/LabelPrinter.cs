// Stand-in for the Citizen label printer SDK (com.citizen.sdk.LabelPrint), a device that is not
// rebuilt here. CITIZEN_PRINTER names the attached printer as "<port type>:<device name>"
// (COM4 or USB, e.g. "USB:CL-S521"); CITIZEN_OUTPUT is the file each printed label is appended to.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace com.citizen.sdk.LabelPrint
{
    public static class ProtType
    {
        public const int PROT_TYPE_COM4 = 4;
        public const int PROT_TYPE_USB = 1;
    }

    public class CitizenPrinterInfo
    {
        public string deviceName;
    }

    public class LabelDesign
    {
        internal readonly List<string> Texts = new List<string>();

        public int DrawTextPtrFont(string data, int language, int font, int hExpansion, int vExpansion, int rotation, int alignment, int x, int y)
        {
            Texts.Add(string.Format("text font={0}/{1} size={2}x{3} rotation={4} align={5} x={6} y={7}: {8}", language, font, hExpansion, vExpansion, rotation, alignment, x, y, data));
            return 0;
        }
    }

    public class LabelPrinter
    {
        private const int ErrorNotConnected = 1001;
        private const int ErrorNoPrinter = 1002;

        private string connectedDevice;
        private int darkness = 10;
        private int speed = 10;
        private int unit;
        private string serial = "";

        private static bool TryGetAttached(out int portType, out string deviceName)
        {
            portType = -1;
            deviceName = null;
            string[] attached = (Environment.GetEnvironmentVariable("CITIZEN_PRINTER") ?? "").Split(new[] { ':' }, 2);
            if (attached.Length != 2 || attached[1] == "")
                return false;
            portType = attached[0].Equals("USB", StringComparison.OrdinalIgnoreCase) ? ProtType.PROT_TYPE_USB
                : attached[0].Equals("COM4", StringComparison.OrdinalIgnoreCase) ? ProtType.PROT_TYPE_COM4 : -1;
            deviceName = attached[1];
            return portType != -1;
        }

        /// <summary>
        /// The timeout is ignored here: the stub answers at once from CITIZEN_PRINTER and does not
        /// search the port for that long.
        /// </summary>
        public CitizenPrinterInfo[] SearchCitizenPrinter(int portType, int timeout, out int result)
        {
            int attachedPort;
            string deviceName;
            if (TryGetAttached(out attachedPort, out deviceName) && attachedPort == portType)
            {
                result = 0;
                return new[] { new CitizenPrinterInfo { deviceName = deviceName } };
            }
            result = ErrorNoPrinter;
            return new CitizenPrinterInfo[0];
        }

        public void SetCommProperties(int baudRate, int parity, int stopBits)
        {
            serial = string.Format("{0},{1},{2}", baudRate, parity, stopBits);
        }

        public int Connect(int portType, string deviceName)
        {
            int attachedPort;
            string attachedName;
            if (!TryGetAttached(out attachedPort, out attachedName) || attachedPort != portType || attachedName != deviceName)
                return ErrorNoPrinter;
            connectedDevice = deviceName;
            return 0;
        }

        public int GetPrintDarkness() { return darkness; }
        public void SetPrintDarkness(int value) { darkness = value; }
        public void SetPrintSpeed(int value) { speed = value; }
        public void SetMeasurementUnit(int value) { unit = value; }

        public int Print(LabelDesign design, int copies)
        {
            if (connectedDevice == null)
                return ErrorNotConnected;
            StringBuilder label = new StringBuilder();
            label.AppendFormat("label device={0} darkness={1} speed={2} unit={3} serial={4} copies={5}", connectedDevice, darkness, speed, unit, serial, copies).AppendLine();
            foreach (string text in design.Texts)
                label.AppendLine(text);
            File.AppendAllText(Environment.GetEnvironmentVariable("CITIZEN_OUTPUT") ?? "citizen-labels.txt", label.ToString());
            return 0;
        }

        public int Disconnect()
        {
            connectedDevice = null;
            return 0;
        }
    }
}
