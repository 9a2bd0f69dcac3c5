using System;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Windows.Forms;

namespace WebGameShellNet
{
    public class FlashCheckTool
    {
        static private bool PROCESSING = false;
        static private FormFlashDownload formProgress = new FormFlashDownload();
        public static string[] UPDATE_FLASH_URLS = null;//服务器地址
        public static string UPDATE_FLASH_MD5 = null;//服务器MD5
        public const string BACK_EXT = ".pback";
        public const string DEL_EXT = ".pdel";
        public const string FLASHDAT_FILE_NAME = "flash.dat";

        //智能修复方法
        public static void tryFix(Form parent)
        {
            if (PROCESSING)
            {
                MessageBox.Show("程序繁忙，请稍后重试");
                return;
            }
            PROCESSING = true;
            try
            {
                int ret = CheckDownload();
                if (ret == 1)
                {
                    if (formProgress.ShowDialog(parent) == DialogResult.Yes)
                    {
                        checkFixFlash();
                    }
                    else
                    {
                        MessageBox.Show("优化下载失败！" + Environment.NewLine + formProgress.ErrString);
                    }
                }
                else if (ret == 2)
                {
                    MessageBox.Show("优化下载出现严重错误！");
                }
                else
                {
                    checkFixFlash();
                }
            }
            catch (Exception)
            {
                MessageBox.Show("优化下载出错！");
            }
            finally
            {
                PROCESSING = false;
            }
        }
        //修复Flash关键方法
        static private void checkFixFlash()
        {
            try
            {
                //加载本地文件
                string dataFilePath = Path.Combine(Program.appPath, FLASHDAT_FILE_NAME);
                if (File.Exists(dataFilePath) == false)
                {
                    MessageBox.Show("没有找到下载文件，优化失败");
                    return;
                }
                byte[] fileRawData = Zlib.decompressZlibData(File.ReadAllBytes(dataFilePath));
                byte[] fileData32 = null;
                byte[] fileData64 = null;
                MemoryStream memStream = null;
                try
                {
                    memStream = new MemoryStream(fileRawData);
                    byte[] bytes = new byte[4];
                    memStream.Read(bytes, 0, 4);
                    int length = System.BitConverter.ToInt32(bytes, 0);
                    fileData32 = new byte[length];
                    if (memStream.Read(fileData32, 0, length) != length)
                    {
                        MessageBox.Show("下载文件数据长度错误32，优化失败");
                        return;
                    }
                    bytes = new byte[4];
                    memStream.Read(bytes, 0, 4);
                    length = System.BitConverter.ToInt32(bytes, 0);
                    fileData64 = new byte[length];
                    if (memStream.Read(fileData64, 0, length) != length)
                    {
                        MessageBox.Show("下载文件数据长度错误64，优化失败");
                        return;
                    }
                    if (fileRawData.Length != 8 + (fileData32.Length + fileData64.Length))
                    {
                        MessageBox.Show("下载文件数据长度错误，优化失败");
                        return;
                    }
                }
                catch (Exception)
                {
                    fileData32 = null;
                    fileData64 = null;
                    MessageBox.Show("下载文件数据错误，优化失败");
                    return;
                }
                finally
                {
                    if (memStream != null)
                    {
                        memStream.Close();
                        memStream = null;
                    }
                }
                //System32
                int retFix = FixDir(Path.Combine(
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "Macromed"), "Flash"),
                    fileData32, fileData64);
                if (retFix == 0)
                {
                    MessageBox.Show("已经优化，无需再进行优化");
                    return;
                }
                if (retFix == 1)
                {
                    if (MessageBox.Show("优化成功，重启程序后即可生效！是否立即重启？", "询问", MessageBoxButtons.YesNo) == DialogResult.Yes)
                    {
                        Application.Restart();
                    }
                    return;
                }
                MessageBox.Show("因为系统原因，优化失败");
            }
            catch (Exception ex)
            {
                MessageBox.Show("优化出错：" + ex.ToString());
            }
        }
        //备份还原Flash
        static public void checkBackFlash()
        {
            if (PROCESSING)
            {
                MessageBox.Show("程序繁忙，请稍后重试");
                return;
            }
            PROCESSING = true;
            try
            {
                //System32
                int retBack = BackDir(Path.Combine(
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "Macromed"), "Flash"));
                if (retBack == 0)
                {
                    MessageBox.Show("当前无需还原");
                    return;
                }
                if (retBack == 1)
                {
                    MessageBox.Show("已成功还原！");
                    return;
                }
                MessageBox.Show("还原失败");
                
            }
            catch (Exception ex)
            {
                MessageBox.Show("还原出错：" + ex.ToString());
            }
            finally
            {
                PROCESSING = false;
            }
        }
        //备份还原Flash
        static private int BackDir(String dir)
        {
            int result = -1;
            try
			{
                string[] files = Directory.GetFiles(dir, "*" + BACK_EXT);
                if (files.Length == 0)
                {
                    result = 0;
                    return result;
                }
                foreach (string file in files)
                {
                    if (Path.GetFileName(file).StartsWith("Flash"))
                    {
                        string backFile = file.Replace(BACK_EXT, "");
                        if (backFile.EndsWith("ocx"))
                        {
                            try
                            {
                                using (System.Diagnostics.Process process = new System.Diagnostics.Process())
                                {
                                    process.StartInfo.FileName = "cmd.exe";
                                    process.StartInfo.WorkingDirectory = Path.GetDirectoryName(backFile);
                                    process.StartInfo.Arguments = "/C ren \"" + Path.GetFileName(backFile) + "\" \"" + Path.GetFileName(backFile) + Path.GetRandomFileName() + DEL_EXT + "\"";
                                    process.StartInfo.UseShellExecute = false;
                                    process.StartInfo.CreateNoWindow = true;
                                    process.Start();
                                    process.WaitForExit();
                                }
                            }
                            catch (Exception)
                            {
                            }
                            File.Move(file, backFile);
                            result = 1;
                        }
                    }
                }
                tryClearDel(dir);
            }
            catch (Exception)
            {
            }
            return result;
        }
        //备份并修复Flash
        static private int FixDir(String dir, byte[] fileData32, byte[] fileData64)
        {
            int result = -1;
            try
            {
                foreach (string file in Directory.GetFiles(dir, "*.ocx"))
                {
                    string fileName = Path.GetFileName(file);
                    if(fileName.StartsWith("Flash") && (fileName.EndsWith(BACK_EXT) == false))
                    {
                        byte[] writeFileData = null;
                        if (fileName.StartsWith("Flash32"))
                        {
                            writeFileData = fileData32;
                        }
                        else if (fileName.StartsWith("Flash64"))
                        {
                            writeFileData = fileData64;
                        }
                        else
                        {
                            continue;
                        }
                        string fileMD5 = Tool.GetMemMD5(writeFileData);
                        //这里比较MD5
                        if (Tool.GetFileMD5(file).ToLower().Equals(fileMD5.ToLower()))
                        {
                            result = Math.Max(result, 0);
                            continue;
                        }
                        try
                        {
                            using (System.Diagnostics.Process process = new System.Diagnostics.Process())
                            {
                                process.StartInfo.FileName = "cmd.exe";
                                process.StartInfo.WorkingDirectory = Path.GetDirectoryName(file);
                                process.StartInfo.Arguments = "/C ren \"" + Path.GetFileName(file) + "\" \"" + Path.GetFileName(file) + BACK_EXT + "\"";
                                process.StartInfo.UseShellExecute = false;
                                process.StartInfo.CreateNoWindow = true;
                                process.Start();
                                process.WaitForExit();
                            }
                        }
                        catch (Exception)
                        {
                        }
                        File.WriteAllBytes(file, writeFileData);
                        result = 1;
                        
                    }
                }
                tryClearDel(dir);
            }
            catch (Exception)
            {
                result = -1;
            }
            return result;
        }

        static private void tryClearDel(String dir)
        {
            try
            {
                foreach (string file in Directory.GetFiles(dir, "*" + DEL_EXT))
                {
                    try
                    {
                        File.Delete(file);
                    }
                    catch (Exception)
                    {
                    }
                }
                
            }
            catch (Exception)
            {
            }
        }
        static public void DebugShow()
		{
		}
        /// <summary>
        /// 下载检测
        /// 返回0禁用下载还原
        /// 返回1下载
        /// 返回2错误
        /// </summary>
        /// <returns></returns>
        static private int CheckDownload()
        {
            try
            {
                string url = "https://{0}.resupdate.update-host.example/{1}res/loginshell/updatecheck/flashocx.html";
                string url2 = "https://res.{0}.game-res.example/{1}res/loginshell/updatecheck/flashocx.html";
                url = String.Format(url, AllConfig.GAMENAMESIMPLE, AllConfig.GAMENAMESIMPLE);
                url2 = String.Format(url2, AllConfig.GAMENAMESIMPLEAGENT, AllConfig.GAMENAMESIMPLE);
                string serverString = null;
                string localMD5 = null;
                UPDATE_FLASH_MD5 = null;
                WebRequest.DefaultWebProxy = null;
                try
                {
                    using (WebClient client = new WebClient())
                    {
                        client.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
                        client.Proxy = null;
                        serverString = client.DownloadString(url2);//获取服务器网络下载路径
                    }
                }
                catch (Exception)
                {
                    serverString = null;
                }
                if (serverString == null)
                {
                    try
                    {
                        using (WebClient client = new WebClient())
                        {
                            client.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
                            client.Proxy = null;
                            serverString = client.DownloadString(url);//获取服务器网络下载路径
                        }
                    }
                    catch (Exception)
                    {
                        serverString = null;
                        return 0;
                    }
                }
                try
                {
                    string[] arr = serverString.Split('|');
                    if (arr.Length < 2)
                    {
                        MessageBox.Show("更新版本数据长度错误");
                        return 0;
                    }
                    UPDATE_FLASH_MD5 = arr[0];
                    UPDATE_FLASH_URLS = arr[1].Split('#');
                    //处理地址
                    if (String.IsNullOrEmpty(UPDATE_FLASH_MD5) || UPDATE_FLASH_URLS == null || UPDATE_FLASH_URLS.Length == 0)
                    {
                        MessageBox.Show("更新版本数据内容错误");
                        return 0;
                    }
                    for(int i = 0;i < UPDATE_FLASH_URLS.Length;i++)
                    {
                        UPDATE_FLASH_URLS[i] = System.Web.HttpUtility.UrlDecode(UPDATE_FLASH_URLS[i]);
                    }
                    UPDATE_FLASH_MD5 = UPDATE_FLASH_MD5.ToLower();
                }
                catch (Exception)
                {
                    MessageBox.Show("获取远程文件MD5失败" + serverString);
                    return 0;
                }
                localMD5 = "no";
                try
                {
                    string localFileString = Path.Combine(Program.appPath, FLASHDAT_FILE_NAME);
                    if (File.Exists(localFileString))
                    {
                        localMD5 = Tool.GetFileMD5(localFileString).ToLower();
                        if (UPDATE_FLASH_MD5 != localMD5)
                        {
                            return 1;
                        }
                        return 0;
                    }
                    return 1;
                }
                catch (Exception)
                {
                    return 0;
                }
            }
            catch (Exception)
            {
                return 2;
            }
        }
    }
}
