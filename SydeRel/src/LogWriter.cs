/*
 * Appends timestamped, categorised lines to a log file and optionally echoes each entry to the
 * console. Once the file grows past MaxFileSize, it is rotated to a single ".old" copy. File
 * errors are swallowed, so logging never throws to the caller.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Reflection;

class LogWriter
{
    public string FileName { get; set; }
    public string FilePath { get; set; }
    public bool Verbose { get; set; } = false;

    /// <summary>
    /// Limit in bytes, checked before each write, so the file can exceed it by one entry.
    /// </summary>
    public int MaxFileSize = 20000000;

    // use the .exe name, opens the log file in the current folder
    public LogWriter()
    {
        Verbose = false;

        FileName = Assembly.GetEntryAssembly().ManifestModule.Name;
        // Drops the last four characters as the extension, so "Agent.exe" becomes "Agent.log".
        FileName = FileName.Substring(0, FileName.Length - 4) + ".log";
        try
        {
            FilePath = Environment.CurrentDirectory;
        }
        catch
        {
            FilePath = Path.GetTempPath();
        }
    }

    // specified name, opens the log file in the current folder
    public LogWriter(string _FileName)
    {
        Verbose = false;

        FileName = _FileName;
        try
        {
            FilePath = Environment.CurrentDirectory;
        }
        catch
        {
            FilePath = Path.GetTempPath();
        }
    }
    
    public void Info(string Message)
    {
        WriteToFile(Message, "Information");
    }
    public void Warning(string Message)
    {
        WriteToFile(Message, "Warning");
    }
    public void Error(string Message)
    {
        WriteToFile(Message, "Error");
    }
    public void Debug(string Message)
    {
        WriteToFile(Message, "Debug");
    }

    private void WriteToFile(string Message, string Category)
    {
        try
        {
            FileInfo Info = new FileInfo(FilePath + @"\" + FileName);
            // FileInfo.Length throws when the file does not exist yet; the empty catch lets the
            // following write create it.
            if (Info.Length > MaxFileSize)
            {
                // move to old
                if (File.Exists(FilePath + @"\" + FileName + ".old"))
                {
                    File.Delete(FilePath + @"\" + FileName + ".old");
                }
                File.Move(FilePath + @"\" + FileName, FilePath + @"\" + FileName + ".old");
            }
        }
        catch
        {
        }

        try
        {
            using (StreamWriter sw = new StreamWriter(FilePath + @"\" + FileName, true))
            {
                // The 24-character timestamp plus the 13-character category put the message at
                // column 37, which is why continuation rows are padded with 37 spaces.
                string Line = DateTime.Now.ToString("yyyy.MM.dd-HH:mm:ss:fff").PadRight(24);
                Line += Category.PadRight(13);
                Line += Message;


                string Pad = "";
                foreach (string Row in Line.Split('\n'))
                {
                    sw.WriteLine(Pad + Row);
                    Pad = "".PadRight(37);
                }

                if (Verbose)
                {
                    // "\n".PadRight(47) is a newline plus 46 spaces: 9 for "Verbose: " plus 37,
                    // keeping console continuation rows aligned.
                    Line = Line.Replace("\n", "\n".PadRight(47));
                    Console.WriteLine("Verbose: " + Line);
                }

            }
        }
        catch
        {
        }
    }
}
