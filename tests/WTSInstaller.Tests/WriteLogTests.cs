/*
 * Runs each test in a fresh temporary folder made the current directory, so WriteLog's trace.log
 * lands at a known path, and Dispose restores the old directory and deletes the folder. LineHere
 * returns its caller's line number, so the expected log text can name the exact line.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

public class WriteLogTests : IDisposable
{
    readonly string previousDirectory = Directory.GetCurrentDirectory();
    readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    readonly string logPath;

    public WriteLogTests()
    {
        Directory.CreateDirectory(folder);
        Directory.SetCurrentDirectory(folder);
        logPath = Directory.GetCurrentDirectory() + @"\trace.log";
    }

    public void Dispose()
    {
        Directory.SetCurrentDirectory(previousDirectory);
        File.Delete(logPath);
        Directory.Delete(folder, true);
    }

    static int LineHere([CallerLineNumber] int line = 0)
    {
        return line;
    }

    [Fact]
    public void WriteLogsStartsTheFileOnceThenAddsOneLinePerCall()
    {
        // LineHere sits on the same line as the call, so its number equals the line WriteLog
        // records for this call.
        WriteLog.WriteLogs("first message"); int firstLine = LineHere();
        WriteLog.WriteLogs("second message"); int secondLine = LineHere();

        string[] lines = File.ReadAllLines(logPath);

        // One Begin header plus one line per call, so two calls give three lines.
        Assert.Equal(3, lines.Length);
        Assert.Equal(" ---------- Begin ------------", lines[0]);
        Assert.EndsWith(" - On WriteLogTests.cs In WriteLogsStartsTheFileOnceThenAddsOneLinePerCall At Line No. " + firstLine + " -> first message ", lines[1]);
        Assert.EndsWith(" - On WriteLogTests.cs In WriteLogsStartsTheFileOnceThenAddsOneLinePerCall At Line No. " + secondLine + " -> second message ", lines[2]);
    }

    [Fact]
    public void WriteLogsThrowsWhenTheLogFileIsHeld()
    {
        File.WriteAllText(logPath, "");
        // FileShare.None holds the file exclusively, so WriteLogs cannot open it and must throw.
        using (new FileStream(logPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        {
            Exception ex = Assert.Throws<Exception>(() => WriteLog.WriteLogs("blocked"));
            Assert.StartsWith("ERROR: write log:", ex.Message);
        }
    }

    [Fact]
    public void LogLocationNamesItsCaller()
    {
        string location = WriteLog.LogLocation(); int line = LineHere();

        Assert.Equal("WriteLogTests.cs -> LogLocationNamesItsCaller(" + line + ") -> ", location);
    }
}
