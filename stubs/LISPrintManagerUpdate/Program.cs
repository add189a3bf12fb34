// Plain stand-in for LISPrintManagerUpdate.exe, the updater, another program that is not rebuilt
// here: it records the update list it was started with in LISPrintManagerUpdate.log beside itself
// and exits.
using System;
using System.IO;

static class Program
{
    static void Main(string[] args)
    {
        string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LISPrintManagerUpdate.log");
        File.AppendAllText(log, string.Join(" ", args) + Environment.NewLine);
    }
}
