/*
 * Runs the companion Installer.exe, found next to this assembly, as an install custom action: with
 * no arguments after commit, and with "u" on uninstall. Each time it waits for that process to
 * exit. RunProcess starts it hidden and returns null if it cannot start, in which case the caller
 * does not wait.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.Collections;
using System.Diagnostics;
using System.Reflection;
using System.IO;

namespace InstallLib
{
    //使用 RunInstallerAttribute(true) 指示 .NET Framework 安装程序工具 (Installutil.exe) 在安装时调用此自定义操作。
    [RunInstaller(true)]
    public class InstallerLauncher : Installer
    {
        public InstallerLauncher()
        {
            // Subscribing in the constructor registers the handler before the install tool raises
            // the commit events.
            Committed += new InstallEventHandler(MyInstaller_Committed);
            Committing += new InstallEventHandler(MyInstaller_Committing);
        }

        private void MyInstaller_Committing(object sender, InstallEventArgs e)
        {
        }
        private void MyInstaller_Committed(object sender, InstallEventArgs e) {
            // The path comes from this assembly's location, so the result does not depend on the
            // current working directory.
            Process p = RunProcess(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\Installer.exe", "");
            if (p != null)
                p.WaitForExit();
        }

        #region 启动进程
        /// <summary>
        /// 启动进程
        /// </summary>
        /// <param name="fileName">启动进程的文件名</param>
        /// <param name="arguments">启动参数（多个参数以' '隔开）</param>
        /// <returns>如果进程没有启动，那么返回值为null，否则为启动进程</returns>
        public static Process RunProcess(string fileName, string arguments)
        {
            Process proc = null;
            try
            {
                proc = new Process();
                proc.StartInfo.FileName = fileName;
                proc.StartInfo.Arguments = arguments;
                proc.StartInfo.UseShellExecute = false;
                // CreateNoWindow only takes effect because UseShellExecute is false.
                proc.StartInfo.CreateNoWindow = true;

                proc.Start();
            }
            catch (Exception)
            {
                // Any start failure, such as a missing file, is swallowed and reported as null.
                proc = null;
            }
            return proc;
        }
        #endregion
        /// <summary>
        /// 卸载
        /// </summary>
        public override void Uninstall(IDictionary savedState)
        {
            // Installer.exe finishes before base.Uninstall runs, so its uninstall pass ends before
            // the base uninstall steps.
            Process p = RunProcess(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\Installer.exe", "u");
            if (p != null)
                p.WaitForExit();
            base.Uninstall(savedState);
        }
    }

}
