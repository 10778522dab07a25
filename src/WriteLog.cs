/*
 * Appends timestamped messages to trace.log in the current working directory, creating the file
 * with a Begin header on first use. The compiler fills in the caller's file, member and line
 * through caller-info attributes. LogLocation builds the same caller tag as a prefix string.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;

public class WriteLog
{
    public static void WriteLogs(string pMsg, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
    {
        string strFilePath = Directory.GetCurrentDirectory() + @"\trace.log";
        StreamWriter objLogWriter = null;
        // Create a file to write to.
        if (!File.Exists(strFilePath))
        {
            objLogWriter = File.CreateText(strFilePath);
            objLogWriter.WriteLine(@" ---------- Begin ------------");
            objLogWriter.Flush();
            objLogWriter.Close();
        }

        try
        {
            using (objLogWriter = File.AppendText(strFilePath))
            {
                // Placeholder order differs from argument order: {1}, the message, goes last,
                // giving "... - On MainWindow.xaml.cs In DownloadStart At Line No. N -> message".
                objLogWriter.WriteLine(string.Format("{0:dd-MMM-yyyy, hh:mm:ss tt} - On {2} In {3} At Line No. {4} -> {1} ", DateTime.Now, pMsg, Path.GetFileName(file), member, line));
                objLogWriter.Flush();
                objLogWriter.Close();
            }
        }
        catch (Exception ex)
        {
            // Append failures are rethrown wrapped, so a caller logging from its own catch block
            // receives a new exception.
            throw new Exception("ERROR: write log: " + ex.Message, ex);
        }
    }

    public static string LogLocation([CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
    {
        try
        {
            return string.Format("{0} -> {1}({2}) -> ", Path.GetFileName(file), member, line);
        }
        catch(Exception ex)
        {
            return ex.ToString();
        }
    }
}
