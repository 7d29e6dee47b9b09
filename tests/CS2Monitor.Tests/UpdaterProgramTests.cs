using System.Diagnostics;

namespace CS2Monitor.Tests;

/// <summary>Runs the built updater as its own process, with the argument lists UpdaterService passes.</summary>
public sealed class UpdaterProgramTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("cs2m-upd-").FullName;
    private string P(string name) => Path.Combine(_root, name);

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private static (int Code, string Output) Run(params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        // The updater DLL must sit in the test output folder, and it is run through the dotnet
        // host.
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "CS2Monitor.Updater.dll"));
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        // Both pipes are drained before waiting, so a child that fills one output buffer cannot
        // stall and hit the timeout.
        var stdout = p.StandardOutput.ReadToEndAsync();
        var stderr = p.StandardError.ReadToEndAsync();
        // A hung updater fails the test after 60 seconds instead of blocking the test run.
        Assert.True(p.WaitForExit(60_000));
        return (p.ExitCode, stdout.Result + stderr.Result);
    }

    private void Write(string relative, string text)
    {
        var path = P(relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    /// <summary>
    /// Order: verb, staged folder, install folder, main exe name, rollback folder, status file.
    /// </summary>
    private string[] ApplyArgs() =>
        ["apply", P("staged"), P("bin"), "CS2Monitor.exe", P("rollback"), P("status.txt")];

    [Fact]
    public void Apply_copies_payload_keeps_old_files_for_rollback_and_skips_the_updater()
    {
        Write("bin/CS2Monitor.exe", "old");
        Write("bin/old-only.dll", "old");
        // The updater inside bin is the running process, so the payload's copy must not replace
        // it.
        Write("bin/CS2Monitor.Updater.exe", "running updater");
        Write("staged/CS2Monitor.exe", "new");
        Write("staged/CS2Monitor.Updater.exe", "updater from payload");

        var (code, _) = Run(ApplyArgs());

        Assert.Equal(0, code);
        Assert.Equal("APPLIED", File.ReadAllText(P("status.txt")).Trim());
        Assert.Equal("new", File.ReadAllText(P("bin/CS2Monitor.exe")));
        // Apply replaces bin as a whole: files missing from the payload go away but stay in
        // rollback.
        Assert.False(File.Exists(P("bin/old-only.dll")));
        Assert.Equal("running updater", File.ReadAllText(P("bin/CS2Monitor.Updater.exe")));
        Assert.Equal("old", File.ReadAllText(P("rollback/CS2Monitor.exe")));
        Assert.Equal("old", File.ReadAllText(P("rollback/old-only.dll")));
        // The skipped updater is not saved for rollback either.
        Assert.False(File.Exists(P("rollback/CS2Monitor.Updater.exe")));
    }

    [Fact]
    public void Apply_refuses_a_payload_without_the_main_exe_and_leaves_bin_alone()
    {
        Write("bin/CS2Monitor.exe", "old");
        Write("staged/readme.txt", "no app here");

        var (code, _) = Run(ApplyArgs());

        // Exit code 2 marks a payload without the main exe; bin must stay untouched.
        Assert.Equal(2, code);
        Assert.StartsWith("INVALID_PAYLOAD", File.ReadAllText(P("status.txt")));
        Assert.Equal("old", File.ReadAllText(P("bin/CS2Monitor.exe")));
    }

    [Fact]
    public void Apply_unwraps_a_payload_held_in_one_folder()
    {
        Write("bin/CS2Monitor.exe", "old");
        // A payload wrapped in a single top-level folder is unwrapped, so its contents land
        // directly in bin.
        Write("staged/Release/CS2Monitor.exe", "new");
        Write("staged/Release/lib/extra.dll", "lib");

        var (code, _) = Run(ApplyArgs());

        Assert.Equal(0, code);
        Assert.Equal("new", File.ReadAllText(P("bin/CS2Monitor.exe")));
        Assert.Equal("lib", File.ReadAllText(P("bin/lib/extra.dll")));
        Assert.False(Directory.Exists(P("bin/Release")));
    }

    [Fact]
    public void Rollback_restores_the_saved_files()
    {
        Write("bin/CS2Monitor.exe", "new");
        Write("bin/new-only.dll", "new");
        Write("rollback/CS2Monitor.exe", "old");

        // Rollback takes only the install folder, rollback folder and status file.
        var (code, _) = Run("rollback", P("bin"), P("rollback"), P("status.txt"));

        Assert.Equal(0, code);
        Assert.Equal("ROLLED_BACK", File.ReadAllText(P("status.txt")).Trim());
        Assert.Equal("old", File.ReadAllText(P("bin/CS2Monitor.exe")));
        // Files added by the update are removed, not just overwritten.
        Assert.False(File.Exists(P("bin/new-only.dll")));
    }

    [Theory]
    [InlineData()]
    [InlineData("update")]
    [InlineData("apply", "only", "three")]
    [InlineData("rollback", "bin")]
    public void Missing_or_bad_arguments_print_the_usage_and_exit_99(params string[] args)
    {
        var (code, output) = Run(args);

        Assert.Equal(99, code);
        Assert.Contains("Usage:", output);
    }
}
