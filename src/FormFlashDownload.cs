/*
 * Shows a small dialog that fetches the file named by FlashCheckTool.FLASHDAT_FILE_NAME, trying
 * each address in FlashCheckTool.UPDATE_FLASH_URLS in turn. Showing the form starts the chain.
 * downloadNext starts one asynchronous download. Its completion handler either saves a
 * hash-checked result into Program.appPath and sets DialogResult to Yes, or records the error and
 * calls downloadNext again. When no address is left, DialogResult becomes No and ErrString keeps
 * only the last failure, because each failure overwrites it.
 */
using System;
using System.IO;
using System.Net;
using System.Windows.Forms;

namespace WebGameShellNet
{
    //下载flash.dat的进度窗口
    public class FormFlashDownload : Form
    {
        public string ErrString = "";
        private ProgressBar progressBar = new ProgressBar();
        private Label labelInfo = new Label();
        private int urlIndex = 0;

        public FormFlashDownload()
        {
            Text = "下载优化文件";
            ClientSize = new System.Drawing.Size(360, 60);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            labelInfo.SetBounds(10, 8, 340, 20);
            progressBar.SetBounds(10, 30, 340, 20);
            Controls.Add(labelInfo);
            Controls.Add(progressBar);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Reset on every showing, so a reused form starts again at the first address with no
            // stale error.
            ErrString = "";
            urlIndex = 0;
            downloadNext();
        }

        //依次尝试每个下载地址
        private void downloadNext()
        {
            if (urlIndex >= FlashCheckTool.UPDATE_FLASH_URLS.Length)
            {
                DialogResult = DialogResult.No;
                return;
            }
            string url = FlashCheckTool.UPDATE_FLASH_URLS[urlIndex++];
            labelInfo.Text = "正在下载：" + url;
            progressBar.Value = 0;
            WebClient client = new WebClient();
            // With no proxy, each request goes straight to its address.
            client.Proxy = null;
            client.DownloadProgressChanged += (s, ev) => progressBar.Value = ev.ProgressPercentage;
            // Each attempt gets a new client, which is disposed when it completes, and captures
            // its own url for the message.
            client.DownloadDataCompleted += (s, ev) => { client.Dispose(); downloadCompleted(url, ev); };
            client.DownloadDataAsync(new Uri(url));
        }

        private void downloadCompleted(string url, DownloadDataCompletedEventArgs ev)
        {
            // A failure only records its text and falls through to the next address. The hash is
            // lowercased because GetMemMD5 returns uppercase hex.
            if (ev.Error != null)
            {
                ErrString = url + " 下载失败：" + ev.Error.Message;
            }
            else if (Tool.GetMemMD5(ev.Result).ToLower() != FlashCheckTool.UPDATE_FLASH_MD5)
            {
                ErrString = url + " 文件MD5校验失败";
            }
            else
            {
                File.WriteAllBytes(Path.Combine(Program.appPath, FlashCheckTool.FLASHDAT_FILE_NAME), ev.Result);
                DialogResult = DialogResult.Yes;
                return;
            }
            downloadNext();
        }
    }
}
