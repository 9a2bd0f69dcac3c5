/*
 * Entry point: the argument back runs FlashCheckTool.checkBackFlash, and anything else runs tryFix
 * with null.
 */
using System;
using System.Windows.Forms;

namespace WebGameShellNet
{
    public static class Program
    {
        /// <summary>
        /// Assignable, so tests can point it at a temporary folder.
        /// </summary>
        public static string appPath = Application.StartupPath;//程序所在目录，flash.dat存放于此

        //无参数：智能修复；参数back：还原备份
        [STAThread]
        static void Main(string[] args)
        {
            if (args.Length > 0 && args[0] == "back")
            {
                FlashCheckTool.checkBackFlash();
            }
            else
            {
                FlashCheckTool.tryFix(null);
            }
        }
    }
}
