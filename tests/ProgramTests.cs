/*
 * Runs the built program as a separate process in a fresh temporary folder, then checks its exit
 * code, its output and the files it leaves behind. NewFolder copies the program in and may add an
 * empty DNF.exe, WriteFile seeds files, and Run starts the program with its input closed. The list
 * of files expected to be deleted is read once from killlist.txt beside the tests.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

// Each test copies the built program into a new folder that stands in for the game folder and
// runs it there as a player would.
public class ProgramTests
{
    /// <summary>
    /// Blank lines are dropped and backslashes become slashes, so each entry works as a relative
    /// path with Path.Combine on any platform.
    /// </summary>
    private static readonly string[] Listed = File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "killlist.txt"))
        .Where(l => l.Trim().Length > 0).Select(l => l.Trim().Replace('\\', '/')).ToArray();

    private static readonly byte[] Bom = { 0xEF, 0xBB, 0xBF };

    private static string NewFolder(bool withGame)
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        foreach (var f in Directory.GetFiles(AppContext.BaseDirectory, "Program*"))
            File.Copy(f, Path.Combine(dir, Path.GetFileName(f)));
        if (withGame) File.WriteAllBytes(Path.Combine(dir, "DNF.exe"), Array.Empty<byte>());
        return dir;
    }

    private static void WriteFile(string dir, string rel, byte[] content)
    {
        string full = Path.Combine(dir, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.WriteAllBytes(full, content);
    }

    private static (int Code, string Output) Run(string dir)
    {
        var psi = new ProcessStartInfo(Path.Combine(dir, OperatingSystem.IsWindows() ? "Program.exe" : "Program"))
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            StandardOutputEncoding = Encoding.UTF8,
        };
        using var p = Process.Start(psi)!;
        // Closing input makes any read by the program see end of input, so a prompt cannot block
        // the test.
        p.StandardInput.Close();
        // Output is read to the end before WaitForExit, so a full output pipe cannot stall the
        // program while the test waits.
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, output);
    }

    [Fact]
    public void CleanUpDeletesListedFilesOnly()
    {
        string dir = NewFolder(true);
        foreach (var rel in Listed) WriteFile(dir, rel, new byte[] { 1 });
        WriteFile(dir, "Music/keep.ogg", new byte[] { 1 });

        var (code, output) = Run(dir);
        Assert.Equal(0, code);
        Assert.All(Listed, rel => Assert.False(File.Exists(Path.Combine(dir, rel))));
        Assert.True(File.Exists(Path.Combine(dir, "Music/keep.ogg")));
        Assert.Contains($"已删除多余包：{Listed.Length} 个", output);

        (code, output) = Run(dir);
        // The second run finds no listed file left and must count every one as already clean.
        Assert.Equal(0, code);
        Assert.Contains($"已是干净(无需删)：{Listed.Length} 个", output);
    }

    [Fact]
    public void SettingsTurnOnPickupAndRapidFireOnlyWithExactSpacing()
    {
        string dir = NewFolder(true);
        string toml = Path.Combine(dir, "DNF.toml");
        // The byte order mark and the unchanged "其他" line check that only the two settings change
        // and every other byte stays.
        File.WriteAllBytes(toml, Bom.Concat(Encoding.UTF8.GetBytes("\"拾取模式\" = 0\n\"其他\" = 5\n\"连发按键组\" = []\n")).ToArray());
        Assert.Equal(0, Run(dir).Code);
        Assert.Equal(Bom.Concat(Encoding.UTF8.GetBytes("\"拾取模式\" = 1\n\"其他\" = 5\n\"连发按键组\" = [\"X\"]\n")), File.ReadAllBytes(toml));

        // With no spaces around the equals sign, the program must leave the file byte for byte as
        // it was.
        byte[] unspaced = Encoding.UTF8.GetBytes("\"拾取模式\"=0\n\"连发按键组\"=[]\n");
        File.WriteAllBytes(toml, unspaced);
        Assert.Equal(0, Run(dir).Code);
        Assert.Equal(unspaced, File.ReadAllBytes(toml));
    }

    [Fact]
    public void StartGuardStopsOutsideGameFolder()
    {
        string dir = NewFolder(false);
        foreach (var rel in Listed) WriteFile(dir, rel, new byte[] { 1 });
        byte[] settings = Encoding.UTF8.GetBytes("\"拾取模式\" = 0\n");
        WriteFile(dir, "DNF.toml", settings);

        var (code, output) = Run(dir);
        // Exit code 1 with no file touched shows the program stops before deleting or editing
        // anything when DNF.exe is missing.
        Assert.Equal(1, code);
        Assert.Contains("DNF.exe", output);
        Assert.All(Listed, rel => Assert.True(File.Exists(Path.Combine(dir, rel))));
        Assert.Equal(settings, File.ReadAllBytes(Path.Combine(dir, "DNF.toml")));
    }
}
