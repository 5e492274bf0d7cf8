/*
 * Copies files embedded as a zip resource into the 64-bit version-3 printer driver folder, but
 * only after checking the installed VIF file's SHA-256 against a hash shipped in that zip or
 * against the patched copy. Before the first apply it saves each target file that exists to a
 * backup folder and records every file as present or absent in a manifest, and Restore replays
 * that manifest. Main either lists the payload's names, sizes and hashes for /inspect or opens the
 * form, whose two buttons both go through Run. Run and Restore rely on the target and backup paths
 * set in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows.Forms;
class Patcher : Form
{
    string target, backup;
    /// <summary>
    /// Produces uppercase hex with the dashes removed, and Run compares these strings exactly, so
    /// the hash stored in original.sha256 must use the same uppercase form.
    /// </summary>
    static string Hash(byte[] bytes) { using (var s = SHA256.Create()) return BitConverter.ToString(s.ComputeHash(bytes)).Replace("-", ""); }
    static Dictionary<string, byte[]> Payload()
    {
        var files = new Dictionary<string, byte[]>();
        using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Read))
            foreach (var e in zip.Entries)
            {
                // Entries with any directory part are rejected, so every key is a bare file name
                // that Path.Combine keeps directly inside target or backup; a repeated name would
                // make Add throw.
                if (Path.GetFileName(e.FullName) != e.FullName) throw new Exception("잘못된 파일 경로입니다.");
                using (var s = e.Open()) using (var m = new MemoryStream()) { s.CopyTo(m); files.Add(e.FullName, m.ToArray()); }
            }
        return files;
    }
    TextBox log = new TextBox();
    Button add = new Button();
    Button restore = new Button();
    [STAThread]
    static int Main(string[] args)
    {
        if (args.Contains("/inspect"))
        {
            // Exit code 0 after listing the entries, 1 if reading the payload fails.
            try { var f = Payload(); Console.WriteLine("Payload files: " + f.Count); foreach (var x in f) Console.WriteLine(x.Key + " " + x.Value.Length + " " + Hash(x.Value)); return 0; }
            catch (Exception e) { Console.Error.WriteLine(e); return 1; }
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new Patcher());
        return 0;
    }
    Patcher()
    {
        Text = "EPSON PX-M887F 한국어 추가";
        Width = 590;
        Height = 340;
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("맑은 고딕", 9F);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        var label = new Label();
        label.Left = 20;
        label.Top = 18;
        label.Width = 540;
        label.Height = 62;
        label.Text = "PX-M887F 3.80.05 드라이버의 언어 목록에 한국어를 추가합니다.\r\n현재 드라이버가 설치된 PC용입니다. 영어와 일본어도 선택할 수 있습니다.\r\n적용 전 열려 있는 인쇄 설정 창을 닫아 주세요.";
        Controls.Add(label);
        add.Text = "한국어 추가";
        add.SetBounds(20, 95, 160, 36);
        add.Click += (s, e) => Run(false);
        Controls.Add(add);
        restore.Text = "원래 상태로 복원";
        restore.SetBounds(195, 95, 160, 36);
        restore.Click += (s, e) => Run(true);
        Controls.Add(restore);
        log.SetBounds(20, 148, 540, 130);
        log.Multiline = true;
        log.ReadOnly = true;
        log.ScrollBars = ScrollBars.Vertical;
        Controls.Add(log);
        target = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), @"System32\spool\DRIVERS\x64\3");
        backup = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"EpsonPX-M887F-Korean\Backup");
    }
    void Run(bool undo)
    {
        // Disabling both buttons stops a second Run from starting while one is in progress; the
        // finally block turns them back on.
        add.Enabled = restore.Enabled = false;
        try
        {
            if (!Environment.Is64BitOperatingSystem) throw new Exception("64비트 Windows가 필요합니다.");
            // Undo needs no payload or version check, only the saved manifest.
            if (undo) { Restore(); log.Text = "원래 드라이버 파일로 복원했어. 인쇄 기본 설정을 다시 열어 줘."; return; }
            var files = Payload();
            var vif = Path.Combine(target, "E1YVIFBQJ.VIF");
            if (!File.Exists(vif)) throw new Exception("PX-M887F 3.80.05 드라이버를 먼저 설치해 주세요.");
            // original.sha256 is a control entry, so it is removed before the loops that write
            // into the driver folder; if it is missing, the indexer throws and the outer catch
            // shows the message.
            var expected = System.Text.Encoding.ASCII.GetString(files["original.sha256"]).Trim();
            files.Remove("original.sha256");
            var current = Hash(File.ReadAllBytes(vif));
            // Accepting the patched file's own hash lets a second apply succeed on a driver that
            // was already patched.
            if (current != expected && current != Hash(files["E1YVIFBQJ.VIF"]))
                throw new Exception("이 파일은 PX-M887F 3.80.05 전용입니다. 설치된 드라이버 파일이 달라서 적용하지 않았습니다.");
            var manifest = Path.Combine(backup, "files.txt");
            // The manifest is written only once, so a later apply keeps the backup of the original
            // files instead of replacing it with patched copies.
            if (!File.Exists(manifest))
            {
                Directory.CreateDirectory(backup);
                var list = new List<string>();
                foreach (string name in files.Keys)
                {
                    var path = Path.Combine(target, name);
                    if (File.Exists(path)) { File.Copy(path, Path.Combine(backup, name), true); list.Add("present|" + name); }
                    else list.Add("absent|" + name);
                }
                File.WriteAllLines(manifest, list);
            }
            // If a write fails or a read-back hash differs, the files are rolled back from the
            // backup before the error reaches the outer catch.
            try
            {
                foreach (var file in files) File.WriteAllBytes(Path.Combine(target, file.Key), file.Value);
                foreach (var file in files)
                    if (Hash(File.ReadAllBytes(Path.Combine(target, file.Key))) != Hash(file.Value)) throw new Exception("파일 적용 검증에 실패했습니다.");
            }
            catch { Restore(); throw; }
            log.Text = "한국어 추가 파일을 적용했어.\r\n인쇄 기본 설정 → 유지보수 → 언어에서 한국어를 선택해 줘.\r\n자동 선택도 Windows가 한국어이면 한글로 표시돼.\r\n도움말과 별도로 실행되는 일부 유틸리티에는 영어가 남을 수 있어.";
        }
        catch (Exception e) { log.Text = e.Message + "\r\n인쇄 설정 창을 닫은 뒤 다시 시도해 주세요."; }
        finally { add.Enabled = restore.Enabled = true; }
    }
    void Restore()
    {
        var manifest = Path.Combine(backup, "files.txt");
        if (!File.Exists(manifest)) throw new Exception("이 PC에 저장된 원본 백업이 없습니다.");
        // Each line is "present|name" or "absent|name": present files are copied back, and absent
        // ones, which the apply created, are deleted. The manifest and backup are kept, so a
        // restore can be repeated.
        foreach (string line in File.ReadAllLines(manifest))
        {
            string[] p = line.Split('|');
            if (p.Length != 2 || Path.GetFileName(p[1]) != p[1]) throw new Exception("백업 목록이 잘못되었습니다.");
            var path = Path.Combine(target, p[1]);
            if (p[0] == "present") File.Copy(Path.Combine(backup, p[1]), path, true);
            else if (p[0] == "absent" && File.Exists(path)) File.Delete(path);
        }
    }
}
