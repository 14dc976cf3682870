/*
 * Checks start-up paths of the app: the dock built from saved prefs, the login-item switch handled
 * by Main, and a full selftest run as a separate mono process whose report must end with zero
 * failures.
 */
using System.Diagnostics;

namespace ElveFen.Tests;

public class StartTests
{
    [Fact]
    public void The_dock_has_a_tile_for_each_kept_entry() => Ui.Run(() =>
    {
        var dir = Ui.Folder("a.txt", "sub/");
        // Mixes a folder, a file, a separator and a group entry; the group entry needs its data
        // under key g in Groups, set next.
        Prefs.S.Kept.AddRange([Path.Combine(dir, "sub"), Path.Combine(dir, "a.txt"), "separator:1", "group:g"]);
        Prefs.S.Groups["g"] = new GroupData { Name = "G", Items = [dir] };
        Prefs.Save(false);
        // Saving then loading makes the dock read the prefs back from disk rather than use the
        // objects built above.
        Prefs.Load();
        L.Init(Prefs.S.Lang);
        using var dock = new DockForm(null);
        Assert.Equal(Prefs.S.Kept, dock.TileRects().Select(t => t.Item1));
    });

    [Fact]
    public void Remove_login_item_takes_the_entry_away() => Ui.Run(() =>
    {
        Login.Set(true);
        Assert.True(Login.IsOn);
        var main = typeof(Program).GetMethod("Main", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)!;
        Assert.Equal(0, main.Invoke(null, [new[] { "--remove-login-item" }]));
        Assert.False(Login.IsOn);
    });

    [Fact]
    public void The_selftest_passes()
    {
        var dir = Path.Combine(Ui.Home, "selftest");
        var psi = new ProcessStartInfo("mono", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ElveFen.exe")}\" --selftest \"{dir}\"") { UseShellExecute = false };
        psi.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(dir, "data");
        using var p = Process.Start(psi)!;
        // Waits at most 180 000 ms, three minutes.
        Assert.True(p.WaitForExit(180_000), "the selftest did not end");
        var report = File.ReadAllLines(Path.Combine(dir, "selftest-report.txt"));
        Assert.True(report.Last() == "RESULT: 0 FAIL", string.Join("\n", report));
        Assert.Equal(0, p.ExitCode);
    }
}
