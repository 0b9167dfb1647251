// Stand-in for the Exec setup program that the updater starts: it records its command line
// (e.g. /S "/dir=<folder>" /nolaunch) by printing it and appending it to installer.log in the
// folder /dir= names, then exits 0. It installs nothing.
using System;
using System.IO;

static class Setup
{
    static int Main(string[] args)
    {
        string line = string.Join(" ", args);
        Console.WriteLine("Exec-Setup " + line);
        foreach (string a in args)
            if (a.StartsWith("/dir="))
                File.AppendAllText(Path.Combine(a.Substring(5), "installer.log"), line + Environment.NewLine);
        return 0;
    }
}
