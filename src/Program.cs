/*
 * Deletes the files listed in an embedded killlist.txt resource from the folder that holds the
 * running executable, then edits DNF.toml in that same folder. Main finds the folder, stops unless
 * DNF.exe is there, and reads the manifest. It then filters each entry so that only relative paths
 * under the AllowedDirs prefixes can be deleted. The counts of deleted, already-absent, skipped
 * and failed entries drive the summary and the exit code. Pause runs before every return so the
 * console window stays open.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;

// solbevo 客户端修复工具（独立可执行，无依赖）
// 做的事：
//  1) 删除客户端多出来的「覆盖包」(清单 killlist.txt 内的文件)。
//  2) 开启一键拾取 + 连发(X键)。
// 只删除 imagepacks2 / music / soundpacks / video 下的文件。
internal class Program
{
    /// <summary>
    /// Prefixes are lowercase and end with a slash, because entries are lowercased and
    /// slash-normalised before matching; the slash stops "musicx/a" from passing as "music/".
    /// </summary>
    private static readonly string[] AllowedDirs =
    {
        "imagepacks2/", "music/", "soundpacks/", "video/"
    };

    private static int Main()
    {
        // These setters can throw when there is no console or output is redirected, and they only
        // affect display, so any failure is ignored.
        try { Console.OutputEncoding = Encoding.UTF8; } catch { }
        try { Console.Title = "solbevo 客户端修复工具"; } catch { }

        Console.WriteLine("=========================================");
        Console.WriteLine("      solbevo 客户端修复工具");
        Console.WriteLine("  (清理多余覆盖包，修复装备/地图不显示)");
        Console.WriteLine("=========================================\n");

        // If ProcessPath is null, or has no directory, the code falls back to
        // AppContext.BaseDirectory with its trailing separator trimmed.
        string exe = Environment.ProcessPath ?? "";
        string dir = (!string.IsNullOrEmpty(exe) ? Path.GetDirectoryName(exe) : null)
            ?? AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);

        Console.WriteLine("目标目录：" + dir + "\n");

        if (!File.Exists(Path.Combine(dir, "DNF.exe")))
        {
            Console.WriteLine("✗ 这个目录里没有 DNF.exe。");
            Console.WriteLine("  请把本工具放到【游戏目录】(有 DNF.exe 的那个文件夹)里再运行。");
            Pause();
            // Exit code 1 marks a setup error, 2 marks failed deletions, and 0 marks success.
            return 1;
        }

        string[] manifest;
        try
        {
            var asm = Assembly.GetExecutingAssembly();
            // Resource names carry a namespace prefix, so the code matches the suffix
            // case-insensitively, and the first match wins.
            string? entry = Array.Find(asm.GetManifestResourceNames(),
                n => n.EndsWith("killlist.txt", StringComparison.OrdinalIgnoreCase));
            if (entry == null)
            {
                Console.WriteLine("✗ 找不到内嵌清单资源。");
                Pause();
                return 1;
            }
            using var stm = asm.GetManifestResourceStream(entry)!;
            using var r = new StreamReader(stm, Encoding.UTF8);
            // Removing every "\r" and splitting on "\n" handles both CRLF and LF; blank lines are
            // dropped in the loop.
            manifest = r.ReadToEnd().Replace("\r", "").Split('\n');
        }
        catch (Exception ex)
        {
            Console.WriteLine("✗ 读取清单失败：" + ex.Message);
            Pause();
            return 1;
        }

        int deleted = 0, alreadyMissing = 0, skipped = 0, failed = 0;

        foreach (var rawLine in manifest)
        {
            string line = rawLine.Trim();
            if (line.Length == 0) continue;

            string rel = line.Replace('\\', '/');
            // Any ".." substring rejects the entry, even a name like "a..b", and the entry counts
            // as skipped.
            if (rel.Contains("..")) { skipped++; continue; }

            string lower = rel.ToLowerInvariant();
            bool safe = false;
            foreach (var d in AllowedDirs)
                if (lower.StartsWith(d)) { safe = true; break; }
            if (!safe) { skipped++; continue; }

            // For example, "music/a.ogg" resolves to dir\music\a.ogg on Windows.
            string full = Path.Combine(dir, rel.Replace('/', Path.DirectorySeparatorChar));
            // Files that are already gone count separately, so a rerun reports them as clean, not
            // as failures.
            if (!File.Exists(full))
            {
                alreadyMissing++;
                continue;
            }

            try
            {
                File.Delete(full);
                deleted++;
            }
            catch (Exception ex)
            {
                // One failed delete does not stop the loop; the remaining entries are still
                // processed.
                failed++;
                Console.WriteLine("  ! 删除失败(可能游戏正开着占用)：" + line + "  — " + ex.Message);
            }
        }

        // Runs even when deletions failed; its own errors never change the exit code.
        FixDnfToml(dir);

        Console.WriteLine();
        Console.WriteLine("-----------------------------------------");
        Console.WriteLine($"  已删除多余包：{deleted} 个");
        Console.WriteLine($"  已是干净(无需删)：{alreadyMissing} 个");
        if (failed > 0)
        {
            Console.WriteLine($"  删除失败：{failed} 个  ← 请先【完全关闭游戏】再重新运行本工具");
            Console.WriteLine("-----------------------------------------");
            Console.WriteLine("\n⚠ 有文件删除失败，多半是游戏正在运行占用。关掉游戏后再跑一次即可。");
        }
        else
        {
            Console.WriteLine("-----------------------------------------");
            Console.WriteLine("\n✓ 修复完成！现在重新进游戏，装备和地图应正常显示。");
        }
        Pause();
        // Skipped entries do not affect the exit code.
        return failed > 0 ? 2 : 0;
    }

    // 把 DNF.toml 里的「便利功能」开起来：一键拾取 + 连发(X键)
    // 只改这两行，其他配置保持不变。带 BOM 也安全读写。
    private static void FixDnfToml(string dir)
    {
        try
        {
            string f = Path.Combine(dir, "DNF.toml");
            if (!File.Exists(f)) return;

            byte[] b = File.ReadAllBytes(f);
            bool bom = b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF;
            // A UTF-8 BOM is stripped before decoding and written back later, so the file keeps
            // its original encoding form.
            string s = new UTF8Encoding(false).GetString(bom ? b[3..] : b);

            string orig = s;
            // These are exact text matches, so they take effect only with this spacing; every
            // occurrence is replaced.
            s = s.Replace("\"拾取模式\" = 0", "\"拾取模式\" = 1");
            s = s.Replace("\"连发按键组\" = []", "\"连发按键组\" = [\"X\"]");

            // The file is written only when a replacement happened, so a second run leaves it
            // untouched.
            if (s != orig)
            {
                // FileMode.Create truncates the existing file before the new bytes are written.
                using (var fs = new FileStream(f, FileMode.Create, FileAccess.Write))
                {
                    if (bom) fs.Write(new byte[] { 0xEF, 0xBB, 0xBF }, 0, 3);
                    byte[] outb = new UTF8Encoding(false).GetBytes(s);
                    fs.Write(outb, 0, outb.Length);
                    Console.WriteLine("  已开启：一键拾取 + 连发(X键)");
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("  (DNF.toml 便利功能设置跳过：" + ex.Message + ")");
        }
    }

    private static void Pause()
    {
        Console.WriteLine("\n按任意键关闭…");
        // ReadKey throws when input is redirected; the error is ignored so the tool can still
        // exit.
        try { Console.ReadKey(); } catch { }
    }
}
