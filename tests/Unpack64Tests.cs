using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Program;
using Xunit;

public class Unpack64Tests : IDisposable
{
    private static readonly string Output = AppDomain.CurrentDomain.BaseDirectory;
    private readonly string root = Path.Combine(Path.GetTempPath(), "unpack64-" + Guid.NewGuid());

    public Unpack64Tests()
    {
        Directory.CreateDirectory(root);
    }

    public void Dispose()
    {
        Directory.Delete(root, true);
    }

    private string Write(string name, int length)
    {
        var data = new byte[length];
        new Random(length).NextBytes(data);
        File.WriteAllBytes(Path.Combine(root, name), data);
        return Path.Combine(root, name);
    }

    // Copies Unpack64.exe and its .config into DIR/install, as the installer lays them out.
    private string Lay()
    {
        Directory.CreateDirectory(Path.Combine(root, "install"));
        foreach (var name in new[] { "Unpack64.exe", "Unpack64.exe.config" })
        {
            File.Copy(Path.Combine(Output, name), Path.Combine(root, "install", name));
        }
        return Path.Combine(root, "install", "Unpack64.exe");
    }

    // Starts Unpack64.exe the way the installer does, and gives its exit code.
    private static int Run(string exe, params string[] args)
    {
        var info = new ProcessStartInfo(exe, string.Join(" ", args.Select(a => "\"" + a + "\""))) { UseShellExecute = false };
        info.EnvironmentVariables["MONO_IOMAP"] = "all";
        using (var p = Process.Start(info))
        {
            p.WaitForExit();
            return p.ExitCode;
        }
    }

    [Fact]
    public void PackageCommandWritesTheDecodedPackageAndUndoesItself()
    {
        var exe = Path.Combine(Output, "Unpack64.exe");
        var original = Write("file", 300);
        var target = Write("target", 1000);

        Assert.Equal(0, Run(exe, original, target));
        Assert.Equal(Installer.Unpack(original), File.ReadAllBytes(target));
        Assert.Equal(0, Run(exe, target, Path.Combine(root, "again")));
        Assert.Equal(File.ReadAllBytes(original), File.ReadAllBytes(Path.Combine(root, "again")));
        Assert.Equal(2, Run(exe, original));
    }

    [Fact]
    public void UninstallAndNoArgumentDoNothing()
    {
        var exe = Lay();

        Assert.Equal(0, Run(exe, "uninstall"));
        Assert.Equal(0, Run(exe));
        Assert.Equal(2, Directory.GetFiles(root, "*", SearchOption.AllDirectories).Length);
    }

    [Fact]
    public void UnpackSwapsTheEndsXoredAndWritesNothing()
    {
        var path = Write("package", 300);
        var data = File.ReadAllBytes(path);

        var decoded = Installer.Unpack(path);

        for (int i = 0; i < 128; i++)
        {
            Assert.Equal((byte)(data[172 + i] ^ 245), decoded[i]);
            Assert.Equal((byte)(data[i] ^ 245), decoded[172 + i]);
        }
        Assert.Equal(data.Skip(128).Take(44), decoded.Skip(128).Take(44));
        Assert.Single(Directory.GetFiles(root));
        Assert.ThrowsAny<Exception>(() => Installer.Unpack(Write("short", 127)));
    }

    [Fact]
    public void InstallUnpacksEveryPackageIntoTheProgramFolder()
    {
        var exe = Lay();
        Directory.CreateDirectory(Path.Combine(root, "components"));
        Write("CursorNode.exe", 400);
        var bits = IntPtr.Size == 4 ? "" : "64";
        var targets = new[]
        {
            new[] { "CursorNodeExt", "CursorNodeExt.exe" }, new[] { "CursorNodeExt2", "CursorNodeExt2.exe" },
            new[] { "Interface1", "components/Interface.1" }, new[] { "Interface2", "components/Interface.2" },
            new[] { "Interface3", "components/Interface.3" }, new[] { "Interface4", "components/Interface.4" },
            new[] { "Interface5", "components/Interface.5" }, new[] { "Interface6", "components/Interface.6" },
            new[] { "CursorNode" + bits, "CursorNode.exe" }, new[] { "Starter" + bits, "components/Starter.exe" },
        };
        var sources = new string[targets.Length];
        for (int i = 0; i < targets.Length; i++)
        {
            sources[i] = targets[i][0] == "CursorNodeExt" ? Path.Combine(Output, "CursorNodeExt.exe")
                : targets[i][0] == "Interface2" ? Path.Combine(Output, "Interface.2") : Write(targets[i][0], 256 + i);
            File.WriteAllBytes(Path.Combine(root, "install", targets[i][0] + ".pkg"), Installer.Unpack(sources[i]));
        }

        Assert.Equal(0, Run(exe, "install"));
        for (int i = 0; i < targets.Length; i++)
        {
            Assert.Equal(File.ReadAllBytes(sources[i]), File.ReadAllBytes(Path.Combine(root, targets[i][1])));
        }
        Assert.Empty(Directory.GetFiles(root, "*.old", SearchOption.AllDirectories));
    }
}
