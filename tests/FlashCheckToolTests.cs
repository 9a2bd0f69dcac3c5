/*
 * Integration tests that run FlashCheckTool.tryFix and checkBackFlash against files served over
 * HTTPS from a temporary folder, using a fresh Flash folder for each test, and check both the
 * files and the message box texts. The tool blocks in modal message boxes. A WinForms timer on the
 * STA thread, whose ticks still run inside those modal loops, records every box and answers it No.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using NUnit.Framework;
using WebGameShellNet;

// Runs the two jobs as Program starts them, against the update server stand-in (stubs/flashpublish.py
// served by stubs/httpsserve.py on 127.0.0.1:443, host names in the hosts file), with stubs/ on PATH for cmd.exe.
[TestFixture, Apartment(ApartmentState.STA)]
public class FlashCheckToolTests
{
    /// <summary>
    /// Served root shared by every test. SetUp deletes its files but keeps its folders.
    /// </summary>
    static string www = Path.Combine(Path.GetTempPath(), "flashwww" + Guid.NewGuid());
    /// <summary>
    /// Reply file for the update check. PublishLocal deletes it, and BrokenServerAnswer fills it
    /// with bad text.
    /// </summary>
    static string answer = Path.Combine(www, "gameres/loginshell/updatecheck/flashocx.html");
    Process server;
    string flash;
    List<string> said = new List<string>();
    System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
    /// <summary>
    /// Run once, from inside the first new message box, then cleared.
    /// </summary>
    Action whileBusy;

    static Process Run(string file, string args)
    {
        return Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false });
    }

    [OneTimeSetUp]
    public void StartServer()
    {
        Directory.CreateDirectory(www);
        server = Run("httpsserve.py", www);
        // Polls the port up to 50 times, 100 ms apart, so about 5 seconds. If it never connects,
        // the tests still run.
        for (int i = 0; i < 50; i++)
        {
            try { new TcpClient("127.0.0.1", 443).Close(); break; }
            catch (SocketException) { Thread.Sleep(100); }
        }
    }

    [OneTimeTearDown]
    public void StopServer()
    {
        server.Kill();
    }

    [SetUp]
    public void SetUp()
    {
        // Only files are removed, so no answer file or flash.dat from an earlier test is served.
        foreach (string f in Directory.GetFiles(www, "*", SearchOption.AllDirectories)) File.Delete(f);
        string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        flash = Path.Combine(root, "Macromed/Flash");
        Directory.CreateDirectory(flash);
        File.WriteAllText(Path.Combine(flash, "Flash32_x.ocx"), "old32");
        File.WriteAllText(Path.Combine(flash, "Flash64_x.ocx"), "old64");
        Environment.CurrentDirectory = root;
        Program.appPath = Directory.CreateDirectory(Path.Combine(root, "app")).FullName;
        //回答所有消息框：记下内容，询问时选“否”
        said.Clear();
        timer.Interval = 50;
        // Removed again in TearDown because the fixture instance and its timer are reused, and
        // handlers would otherwise pile up.
        timer.Tick += Answer;
        timer.Start();
    }

    [TearDown]
    public void TearDown()
    {
        timer.Stop();
        timer.Tick -= Answer;
    }

    void Answer(object sender, EventArgs e)
    {
        // Message boxes appear as forms whose type is named MessageBoxForm. ToArray snapshots them
        // so closing boxes cannot change the collection mid-loop.
        foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToArray())
        {
            // Tag marks a box as recorded, so later ticks on the same box add nothing.
            if (f.Tag == null)
            {
                f.Tag = said.Count;
                said.Add((string)f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f));
                if (whileBusy != null)
                {
                    // BeginInvoke queues the action on this box's message loop while the box stays
                    // open, so the tool is called again before the first call returns. The next
                    // tick answers this box No.
                    f.BeginInvoke(whileBusy);
                    whileBusy = null;
                    continue;
                }
            }
            f.DialogResult = DialogResult.No;
        }
    }

    void Publish(string data32, string data64)
    {
        File.WriteAllText(www + "/a32", data32);
        File.WriteAllText(www + "/a64", data64);
        // Waits for the script, which writes flash.dat and the answer file into www from a32 and
        // a64, before the tool runs.
        Run("flashpublish.py", www + "/a32 " + www + "/a64 " + www).WaitForExit();
    }

    void PublishLocal(string data32, string data64)
    {
        Publish(data32, data64);
        // With a local copy and no answer file, the tool is expected to succeed without any server
        // reply.
        File.Copy(www + "/flash.dat", Path.Combine(Program.appPath, "flash.dat"));
        File.Delete(answer);
    }

    string Ocx(string name)
    {
        return File.ReadAllText(Path.Combine(flash, name));
    }

    void AssertUntouched()
    {
        Assert.AreEqual("old32", Ocx("Flash32_x.ocx"));
        Assert.AreEqual("old64", Ocx("Flash64_x.ocx"));
        Assert.IsEmpty(Directory.GetFiles(flash, "*.pback"));
    }

    [Test]
    public void SmartFixDownloadsFlashDatAndReplacesControls()
    {
        Publish("new32", "new64");
        FlashCheckTool.tryFix(null);
        // The download must match the served flash.dat byte for byte, the originals must survive
        // as .pback files, and only the restart question is shown.
        FileAssert.AreEqual(www + "/flash.dat", Path.Combine(Program.appPath, "flash.dat"));
        Assert.AreEqual("new32", Ocx("Flash32_x.ocx"));
        Assert.AreEqual("new64", Ocx("Flash64_x.ocx"));
        Assert.AreEqual("old32", Ocx("Flash32_x.ocx.pback"));
        Assert.AreEqual("old64", Ocx("Flash64_x.ocx.pback"));
        CollectionAssert.AreEqual(new[] { "优化成功，重启程序后即可生效！是否立即重启？" }, said);
    }

    [Test]
    public void SmartFixFromLocalFileThenAlreadyFixed()
    {
        PublishLocal("new32", "new64");
        FlashCheckTool.tryFix(null);
        Assert.AreEqual("new32", Ocx("Flash32_x.ocx"));
        Assert.AreEqual("new64", Ocx("Flash64_x.ocx"));
        // A second run must report the fix as done and must not overwrite the .pback that holds
        // the original.
        FlashCheckTool.tryFix(null);
        Assert.AreEqual("已经优化，无需再进行优化", said.Last());
        Assert.AreEqual("old32", Ocx("Flash32_x.ocx.pback"));
        Assert.AreEqual("new32", Ocx("Flash32_x.ocx"));
    }

    [Test]
    public void RestorePutsBackupsBackThenNothingToRestore()
    {
        PublishLocal("new32", "new64");
        FlashCheckTool.tryFix(null);
        // A stray .pdel file, which the listing below expects restore to remove along with the
        // .pback files.
        File.WriteAllText(Path.Combine(flash, "Flash32_y.ocx.pdel"), "");
        FlashCheckTool.checkBackFlash();
        Assert.AreEqual("已成功还原！", said.Last());
        Assert.AreEqual("old32", Ocx("Flash32_x.ocx"));
        Assert.AreEqual("old64", Ocx("Flash64_x.ocx"));
        CollectionAssert.AreEquivalent(new[] { "Flash32_x.ocx", "Flash64_x.ocx" }, Directory.GetFiles(flash).Select(Path.GetFileName));
        FlashCheckTool.checkBackFlash();
        Assert.AreEqual("当前无需还原", said.Last());
    }

    [Test]
    public void NoFlashDatAndNoServer()
    {
        FlashCheckTool.tryFix(null);
        CollectionAssert.AreEqual(new[] { "没有找到下载文件，优化失败" }, said);
        AssertUntouched();
    }

    /// <summary>
    /// The valid lengths are 3 and 2. Here 100 overruns abc, 100 overruns de, x leaves one byte
    /// over, and -1 is negative.
    /// </summary>
    [TestCase(100, 2, "", "下载文件数据长度错误32，优化失败")]
    [TestCase(3, 100, "", "下载文件数据长度错误64，优化失败")]
    [TestCase(3, 2, "x", "下载文件数据长度错误，优化失败")]
    [TestCase(-1, 2, "", "下载文件数据错误，优化失败")]
    public void FlashDatWithWrongLengths(int length32, int length64, string extra, string message)
    {
        // Layout: a 4-byte length, abc, a 4-byte length, then de followed by extra.
        MemoryStream raw = new MemoryStream();
        raw.Write(BitConverter.GetBytes(length32), 0, 4);
        raw.Write(Encoding.ASCII.GetBytes("abc"), 0, 3);
        raw.Write(BitConverter.GetBytes(length64), 0, 4);
        raw.Write(Encoding.ASCII.GetBytes("de" + extra), 0, 2 + extra.Length);
        MemoryStream zlib = new MemoryStream();
        zlib.Write(new byte[] { 0x78, 0x9C }, 0, 2);
        // leaveOpen keeps zlib usable after the DeflateStream is disposed, which flushes the
        // compressed bytes into it.
        using (var deflate = new System.IO.Compression.DeflateStream(zlib, System.IO.Compression.CompressionMode.Compress, true))
        {
            raw.WriteTo(deflate);
        }
        File.WriteAllBytes(Path.Combine(Program.appPath, "flash.dat"), zlib.ToArray());
        FlashCheckTool.tryFix(null);
        CollectionAssert.AreEqual(new[] { message }, said);
        AssertUntouched();
    }

    [TestCase("abc", "更新版本数据长度错误")]
    [TestCase("|x", "更新版本数据内容错误")]
    public void BrokenServerAnswer(string text, string message)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(answer));
        File.WriteAllText(answer, text);
        FlashCheckTool.tryFix(null);
        Assert.AreEqual(message, said.First());
        AssertUntouched();
    }

    [TestCase("junk", "文件MD5校验失败")]
    [TestCase(null, "下载失败")]
    public void DownloadFails(string served, string reason)
    {
        Publish("new32", "new64");
        // junk fails the MD5 check in FormFlashDownload, and a missing file makes the download
        // itself fail.
        if (served == null) File.Delete(www + "/flash.dat");
        else File.WriteAllText(www + "/flash.dat", served);
        FlashCheckTool.tryFix(null);
        Assert.AreEqual(1, said.Count);
        StringAssert.StartsWith("优化下载失败！" + Environment.NewLine, said[0]);
        // reason matches the ErrString texts that FormFlashDownload records. No flash.dat appears
        // because it saves only after the hash matches.
        StringAssert.Contains(reason, said[0]);
        Assert.IsFalse(File.Exists(Path.Combine(Program.appPath, "flash.dat")));
        AssertUntouched();
    }

    [Test]
    public void CallWhileRunningIsRefused()
    {
        PublishLocal("new32", "new64");
        // Both nested calls must be refused with the busy text, and the backup must still hold the
        // original.
        whileBusy = () => { FlashCheckTool.tryFix(null); FlashCheckTool.checkBackFlash(); };
        FlashCheckTool.tryFix(null);
        CollectionAssert.AreEqual(new[] { "优化成功，重启程序后即可生效！是否立即重启？", "程序繁忙，请稍后重试", "程序繁忙，请稍后重试" }, said);
        Assert.AreEqual("old32", Ocx("Flash32_x.ocx.pback"));
    }
}
