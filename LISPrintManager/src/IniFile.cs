/*
 * Reads and writes values in one INI file through the Win32 profile-string functions, passing the
 * path given to the constructor on every call. The two-argument read forwards an empty default to
 * the three-argument one.
 */
using System.Text;
using System.Runtime.InteropServices;

namespace LISPrintManager
{
    public class IniFile
    {
        private string _iniFile;

        [DllImport("kernel32.dll", EntryPoint = "GetPrivateProfileString")]
        private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

        [DllImport("Kernel32.dll", EntryPoint = "WritePrivateProfileString")]
        private static extern long WritePrivateProfileString(string section, string key, string val, string filePath);       //기록
        public IniFile(string iniFile)
        {
            _iniFile = iniFile;
        }

        /// <summary>Writes a value that belongs to a specific Section and Key.</summary>
        /// Dll 호출방식으로 입력. 
        /// 호출Dll - kernel32 -> KERNEL32.DLL 파일을 호출하여 입력하는 방식
        /// WritePrivateProfileString – > Writes a string into an INI file.
        public void IniWriteValue(string section, string key, string val)
        {
            WritePrivateProfileString(section, key, val, _iniFile);
        }

        public string IniReadValue(string section, string key)
        {
            return IniReadValue(section, key, "");
        }

        /// <summary>Looks up a specific Key value under the given Section.</summary>
        public string IniReadValue(string section, string key, string def)
        {
            // The buffer holds 2048 characters, so longer values come back truncated. A missing
            // section or key yields def, and the count returned by the call is ignored.
            StringBuilder temp = new StringBuilder(2048);
            GetPrivateProfileString(section, key, def, temp, 2048, _iniFile);
            return temp.ToString();
        }

    }
}
