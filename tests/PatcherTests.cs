/*
 * Tests the patcher form end to end by loading its assembly by name, creating the internal form,
 * pointing its private target and backup fields at a fresh temporary folder holding the stub
 * driver file, and then clicking its private buttons and reading its log box. Each test starts
 * from the unpatched stub and compares files byte for byte against the stub and payload copies on
 * disk.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows.Forms;
using Xunit;

// Drives the real form: Patcher is internal, so its fields and Main are reached by reflection.
public class PatcherTests : IDisposable
{
    const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
    /// <summary>
    /// Four levels up from the test output folder, where the stubs and src/payload folders are
    /// expected to be.
    /// </summary>
    static readonly string Root = AppDomain.CurrentDomain.BaseDirectory + "/../../../../";
    static readonly Type Patcher = Assembly.Load("Patcher").GetType("Patcher");
    static readonly byte[] Original = File.ReadAllBytes(Root + "stubs/E1YVIFBQJ.VIF");
    static readonly byte[] Patched = File.ReadAllBytes(Root + "src/payload/E1YVIFBQJ.VIF");
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own random folder.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    readonly string target, backup, vif;
    readonly Form form = (Form)Activator.CreateInstance(Patcher, true);

    public PatcherTests()
    {
        target = Path.Combine(dir, "target");
        backup = Path.Combine(dir, "backup");
        vif = Path.Combine(target, "E1YVIFBQJ.VIF");
        Directory.CreateDirectory(target);
        File.WriteAllBytes(vif, Original);
        // The form is shown before any clicks because PerformClick raises Click only for a
        // visible, enabled button.
        form.Show();
        Patcher.GetField("target", Private).SetValue(form, target);
        Patcher.GetField("backup", Private).SetValue(form, backup);
    }

    public void Dispose() { form.Dispose(); Directory.Delete(dir, true); }

    /// <summary>
    /// Returns the whole log text as it stands after the click.
    /// </summary>
    string Click(string button)
    {
        ((Button)Patcher.GetField(button, Private).GetValue(form)).PerformClick();
        return ((TextBox)Patcher.GetField("log", Private).GetValue(form)).Text;
    }

    [Fact]
    public void InspectListsThePayload()
    {
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(output);
        // Main is static, so the instance is null; console output is captured and then restored
        // even when the assertion fails.
        try { Assert.Equal(0, Patcher.GetMethod("Main", Private).Invoke(null, new object[] { new[] { "/inspect" } })); }
        finally { Console.SetOut(console); }
        string hash;
        // BitConverter gives dashed uppercase pairs such as "AB-01", and removing the dashes gives
        // "AB01".
        using (var sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(Patched)).Replace("-", "");
        Assert.Contains("Payload files: 2", output.ToString());
        Assert.Contains("E1YVIFBQJ.VIF " + Patched.Length + " " + hash, output.ToString());
    }

    [Fact]
    public void AddBacksUpOnceAndWritesThePayload()
    {
        Assert.StartsWith("한국어 추가 파일을 적용했어.", Click("add"));
        Assert.Equal(Patched, File.ReadAllBytes(vif));
        Assert.Equal(new[] { "present|E1YVIFBQJ.VIF" }, File.ReadAllLines(Path.Combine(backup, "files.txt")));
        Assert.False(File.Exists(Path.Combine(target, "original.sha256")));
        // A second add must leave the first backup alone, so the backup still holds the stub
        // rather than the payload.
        Assert.StartsWith("한국어 추가 파일을 적용했어.", Click("add"));
        Assert.Equal(Original, File.ReadAllBytes(Path.Combine(backup, "E1YVIFBQJ.VIF")));
    }

    [Fact]
    public void RestorePutsBackTheOriginalAndFollowsTheList()
    {
        Click("add");
        Assert.StartsWith("원래 드라이버 파일로 복원했어.", Click("restore"));
        Assert.Equal(Original, File.ReadAllBytes(vif));

        var added = Path.Combine(target, "added.dat");
        File.WriteAllText(added, "");
        // An "absent" entry makes restore delete that file from the target.
        File.WriteAllText(Path.Combine(backup, "files.txt"), "absent|added.dat");
        Click("restore");
        Assert.False(File.Exists(added));

        // An entry that points into a subfolder makes the whole list invalid.
        File.WriteAllText(Path.Combine(backup, "files.txt"), "present|sub/E1YVIFBQJ.VIF");
        Assert.StartsWith("백업 목록이 잘못되었습니다.", Click("restore"));

        Directory.Delete(backup, true);
        Assert.StartsWith("이 PC에 저장된 원본 백업이 없습니다.", Click("restore"));
    }

    [Fact]
    public void AddRefusesAnotherDriver()
    {
        // Any content other than the stub is refused before anything is written or backed up.
        File.WriteAllText(vif, "other driver");
        Assert.Contains("전용입니다", Click("add"));
        Assert.Equal("other driver", File.ReadAllText(vif));
        Assert.False(Directory.Exists(backup));

        File.Delete(vif);
        Assert.Contains("먼저 설치해 주세요", Click("add"));
    }
}
