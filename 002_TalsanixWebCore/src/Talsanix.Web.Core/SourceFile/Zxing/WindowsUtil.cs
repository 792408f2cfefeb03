/*
 * Wraps Windows host tasks for a web application: it runs command scripts in a hidden cmd.exe,
 * registers and unregisters COM libraries with regsvr32, looks up and starts services, and reports
 * the OS, process bitness and installed .NET versions. It also deletes folders with retrying batch
 * scripts and reads MAC addresses in four ways. The cmd-based helpers (registration, Regest4net,
 * DelPathByCmd) build multi-line scripts and pass them to RunCmd, which adds an echo-off header
 * and a closing exit. The static showinfo event is the shared channel through which RunCmd reports
 * progress.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Runtime.InteropServices;
using System.IO;
using System.ServiceProcess;
using Microsoft.Win32;
using System.Diagnostics;
using System.Globalization;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using Talsanix.Web.Core.Util;
using System.Web;


namespace Talsanix.Web.Core.Util
{
    public static class WindowsUtil
    {
        /// <summary>
        /// Starts a command line without waiting for it; DelSelfPath passes 0 as the show flag, so
        /// the batch window stays hidden and the script keeps running on its own after the call
        /// returns.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern uint WinExec(string lpCmdLine, uint uCmdShow);


        /// <summary>
        /// 获取指定Windows服务是否存在
        /// </summary>
        /// <param name="tem">服务名称</param>
        /// <returns>bool</returns>
        public static bool ExistService(string tem)
        {
            // Every installed service is compared by exact, case-sensitive ServiceName; a match
            // sets the flag but the loop still runs to the end, so the result is true if any
            // service matches.
            bool result = false;
            ServiceController[] allServices = ServiceController.GetServices();
            for (int i = 0; i < allServices.Length; i++)
            {
                if (allServices[i].ServiceName.ToString() == tem)
                {
                    result = true;
                }
            }
            return result;
        }

        /// <param name="cmdExe">指定应用程序的完整路径</param>
        /// <param name="cmdStr">执行命令行参数</param>
        /// <param name="OnReadResultLine">获取每行返回值,如果返回true中断执行</param>
        /// <returns>true 成功 false 失败</returns>
        public static bool RunCmd(string cmdExe, string cmdStr, Func<string, bool> OnReadResultLine = null, bool waitforexit = false)
        {
            // Result stays false unless the whole run completes without an exception; the
            // command's own exit code is never read, so true only means the script was delivered
            // and its output was read.
            bool result = false;
            if (string.IsNullOrEmpty(cmdStr)) return false;
            try
            {
                if (showinfo != null) showinfo("开始执行命令...");
                using (Process myPro = new Process())
                {
                    // cmd.exe is always the program; cmdExe is not used as the executable but is
                    // written as its own script line ahead of cmdStr, so it runs as a separate
                    // command first.
                    myPro.StartInfo.FileName = "cmd.exe";
                    myPro.StartInfo.UseShellExecute = false;
                    myPro.StartInfo.RedirectStandardInput = true;
                    myPro.StartInfo.RedirectStandardOutput = true;
                    myPro.StartInfo.RedirectStandardError = true;
                    myPro.StartInfo.CreateNoWindow = true;
                    myPro.Start();
                    StringBuilder strb = new StringBuilder();
                    // The script is echo-off, an optional cmdExe line, cmdStr and exit, so
                    // RunCmd("", "dir") sends three lines. The trailing exit closes cmd, which
                    // lets standard output reach end of stream so the read loop below can finish.
                    strb.AppendLine("@echo off");
                    if (!string.IsNullOrEmpty(cmdExe))
                    {
                        strb.AppendLine(cmdExe);
                    }
                    strb.AppendLine(cmdStr);
                    strb.AppendLine("exit");

                    // The whole script goes to cmd's standard input in one write; a multi-line
                    // cmdStr from another method arrives here as separate commands.
                    myPro.StandardInput.WriteLine(strb.ToString());

                    myPro.StandardInput.AutoFlush = true;
                    StreamReader reader = myPro.StandardOutput;//截取输出流
                    string line = "";
                    //每次读取一行 	
                    reader.ReadLine();
                    // The first output line was already read and discarded; the counter i counts
                    // the non-empty lines after it, and blank lines are skipped before both the
                    // callback and the counter.
                    int i = 0;
                    while (!reader.EndOfStream)
                    {
                        line = reader.ReadLine();
                        if (string.IsNullOrEmpty(line)) continue;
                        if (OnReadResultLine != null)
                        {
                            // The callback sees every non-empty line after the first one;
                            // returning true stops reading at once, and the process is then
                            // closed.
                            bool flag = OnReadResultLine(line);
                            if (flag) break;
                        }
                        i++;
                        // Only the third and later counted lines reach showinfo. If the lines
                        // after the discarded one are A, B, C and D, all four go to the callback,
                        // and only C and D are also shown.
                        if (i > 2)
                        {
                            if (showinfo != null) showinfo(line);
                        }
                    }
                    // Without waiting, Close releases the process handle as soon as reading stops,
                    // which after an early callback break can come before cmd has finished.
                    if (waitforexit) myPro.WaitForExit();
                    myPro.Close();
                    result = true;
                }
            }
            catch { }
            return result;
        }

        /// <summary>
        /// 注册某文件夹下的dll ocx文件 如果失败返回false
        /// </summary>
        /// <param name="folderpath"></param>
        /// <returns></returns>
        public static bool RegFolderByCmd(string folderpath)
        {
            // Returns the initial true whether or not the folder exists and whatever each
            // RegsvrByCmd call returns. Only top-level files are visited, and RegsvrByCmd skips
            // anything not ending in .dll or .ocx.
            bool result = true;
            if (Directory.Exists(folderpath))
            {
                string[] dllfiles = Directory.GetFiles(folderpath);
                foreach (var file in dllfiles)
                {
                    RegsvrByCmd(file);
                }
            }
            return result;
        }

        public static bool RegsvrByCmd(string filepath)
        {
            bool result = false;
            if (File.Exists(filepath))
            {
                // The extension test ignores case, so "A.DLL" and "b.Ocx" qualify; other files and
                // missing paths return false without starting cmd.
                if (filepath.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) || filepath.EndsWith(".ocx", StringComparison.OrdinalIgnoreCase))
                {
                    StringBuilder strb = new StringBuilder();
                    // Silently unregisters and then re-registers the same file, both inside one
                    // cmd session and in that order; the quotes keep paths with spaces intact.
                    strb.AppendFormat("regsvr32.exe -u -s \"{0}\"", filepath);
                    strb.AppendLine();
                    strb.AppendFormat("regsvr32.exe -s \"{0}\"", filepath);
                    result = RunCmd("", strb.ToString());
                }
            }
            return result;
        }

        /// <summary>
        /// 卸载指定文件夹上的dll ocx文件信息
        /// </summary>
        /// <param name="folderpath">文件夹路径</param>
        /// <returns>成功返回true</returns>
        public static bool UnRegsvrFolderByCmd(string folderpath)
        {
            // Walks the folder like RegFolderByCmd but only unregisters, and returns true whatever
            // happens to each file.
            bool result = true;
            if (Directory.Exists(folderpath))
            {
                string[] dllfiles = Directory.GetFiles(folderpath);
                foreach (var file in dllfiles)
                {
                    UnRegsvrByCmd(file);
                }
            }
            return result;
        }

        /// <summary>
        /// 卸载dll ocx信息
        /// </summary>
        /// <param name="filepath">dll ocx完整路路径</param>
        /// <returns>成功返回true</returns>
        public static bool UnRegsvrByCmd(string filepath)
        {
            bool result = false;
            if (File.Exists(filepath))
            {
                //可以注册的文件
                //exe dll ocx
                if (filepath.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) ||
                    filepath.EndsWith(".ocx", StringComparison.OrdinalIgnoreCase))
                {
                    // Only the unregister step runs here; -s suppresses regsvr32's message boxes,
                    // so nothing in the hidden cmd waits for a click.
                    string strCMD = string.Format("regsvr32.exe -u -s \"{0}\"", filepath);
                    result = RunCmd("", strCMD);
                }
            }
            return result;
        }

        /// <summary>
        /// 查找指定的Windows服务
        /// </summary>
        /// <param name="servername"></param>
        /// <returns>返回指定Windows服务信息</returns>
        public static ServiceController GetWinServer(string servername)
        {
            // Returns the first controller whose ServiceName exactly equals servername, or null
            // when none does.
            ServiceController[] allServices = ServiceController.GetServices();
            for (int i = 0; i < allServices.Length; i++)
            {
                if (allServices[i].ServiceName.ToString() == servername)
                {
                    return allServices[i];
                }
            }
            return null;
        }

        /// <summary>
        /// 启动指定Windows服务
        /// </summary>
        /// <param name="servername"></param>
        public static void StartServer(string servername)
        {
            // A missing service is ignored silently. Any status other than Running leads to a
            // Start call, which returns without waiting for the service to come up.
            ServiceController sc = GetWinServer(servername);
            if (sc != null)
            {
                if (sc.Status != ServiceControllerStatus.Running)
                {
                    sc.Start();
                }
            }
        }

        /// <summary>
        /// 获取当前电脑操作系统版本
        /// </summary>
        /// <returns></returns>
        public static string GetSystemVersion()
        {
            // Maps Environment.OSVersion to a display name: on Win32Windows the minor number picks
            // the 9x name, and on Win32NT the major and minor numbers do. For example, NT 6.1
            // gives "Windows 7", NT 6.3 gives "Windows 8+" and NT 5.2 gives "Windows 2003". Any
            // combination not listed, such as major 10, returns the empty string.
            OperatingSystem os = Environment.OSVersion;
            string Vers = "";
            switch (os.Platform)
            {
                //操作系统为非NT内核
                case System.PlatformID.Win32Windows:
                    switch (os.Version.Minor)
                    {
                        //操作系统在非NT内核
                        case 0: Vers = "Windows 95";
                            break;
                        case 10: //第二版（SE）修改过
                            if (os.Version.Revision.ToString() == "2222A ")
                                Vers = "Windows 98 第二版";
                            else
                                Vers = "Windows 98";
                            break;
                        case 90:
                            Vers = "Windows Me";
                            break;
                    }
                    break;

                //NT 内核
                case System.PlatformID.Win32NT:
                    switch (os.Version.Major)
                    {
                        case 3:
                            Vers = "Windows NT 3.51";
                            break;
                        case 4:
                            Vers = "Windows NT 4.0";
                            break;
                        case 5:
                            switch (os.Version.Minor)
                            {
                                case 0:
                                    Vers = "Windows 2000";
                                    break;
                                case 1:
                                    Vers = "Windows XP";
                                    break;
                                case 2:
                                    Vers = "Windows 2003";
                                    break;
                                default:
                                    Vers = "Windows 2005+";
                                    break;
                            }
                            break;
                        case 6:
                            switch (os.Version.Minor)
                            {
                                case 0:
                                    Vers = "Windows Vista";
                                    break;
                                case 1:
                                    Vers = "Windows 7";
                                    break;
                                default:
                                    Vers = "Windows 8+";
                                    break;
                            }
                            break;
                    }
                    break;
            }
            return Vers;
        }

        /// <summary>
        /// 获取当前运行位数
        /// </summary>
        /// <returns></returns>
        public static int GetSystemBit()
        {
            //返回当前运行平台中指向对象或类型的指针
            if (IntPtr.Size == 8)
            {
                //64位
                return 64;
            }
            else if (IntPtr.Size == 4)
            {
                //32位
                return 32;
            }
            // IntPtr.Size reflects the current process, not the OS, so a 32-bit process on 64-bit
            // Windows gets 32; any size other than 8 or 4 also falls back to 32.
            return 32;
        }

        /// <summary>
        /// 获取电脑名称 
        /// </summary>
        /// <returns></returns>
        public static string GetCmpName()
        {
            // The returned value is the local host name as DNS reports it.
            string cmpname = Dns.GetHostName();//获取本机名
            string hostname = Dns.GetHostEntry("localhost").HostName;//获取主机名
            return cmpname;
        }

        /// <summary>
        /// 通过dotnet目录方式获取
        /// </summary>
        /// <returns></returns>
        public static string[] GetDotNetVersions()
        {
            // Lists the folders under the 32-bit Framework directory beside the system directory
            // whose names match v?.?.*, such as v4.0.30319.
            DirectoryInfo[] rootDirs = new DirectoryInfo(Environment.SystemDirectory + "\\..\\Microsoft.NET\\Framework").GetDirectories("v?.?.*");
            ArrayList versionList = new ArrayList();
            foreach (DirectoryInfo verDir in rootDirs)
            {
                // Substring(1) drops the leading v, turning "v4.0.30319" into "4.0.30319".
                versionList.Add(verDir.Name.Substring(1));//忽略“v”字符
            }
            return versionList.ToArray(typeof(string)) as string[];
        }

        /// <summary>
        /// 通过注册表的方式获取 Reg
        /// </summary>
        /// <returns></returns>
        public static string[] GetDotNetVersionByRegKey()
        {
            ArrayList versionList = new ArrayList();
            // OpenRemoteBaseKey with an empty machine name opens the local HKLM hive, where the
            // .NET setup keys live.
            using (RegistryKey rootDir = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, "").OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\"))
            {
                foreach (string ldir in rootDir.GetSubKeyNames())
                {//获取指定注册表KEY的所有子键
                    // Only subkeys whose names start with v are treated as version keys, e.g.
                    // v2.0.50727 or v4.
                    if (ldir.StartsWith("v"))
                    {
                        RegistryKey ldirKEY = rootDir.OpenSubKey(ldir);
                        string version = (string)ldirKEY.GetValue("Version", "");
                        string SP = ldirKEY.GetValue("SP", "").ToString();
                        string install = ldirKEY.GetValue("Install", "").ToString();
                        //SP服务包信息  Install是否安装
                        //判断是否已安装
                        if (install == "")
                        {
                            //没安装
                        }
                        else
                        {
                            // A version key with its own Version value is listed only when its SP
                            // value is non-empty and Install equals "1"; for such keys the subkey
                            // scan below is skipped.
                            if (SP != "" && install == "1")
                            {
                                //安装了
                                versionList.Add(version);
                            }
                        }
                        if (version != "")
                        {
                            continue;
                        }
                        // Keys without a Version value, like v4 with the Client and Full subkeys
                        // named in the comment, are read one level down. Each subkey with a
                        // non-empty Install value adds its Version, so v4 can contribute two
                        // entries.
                        foreach (string subkey in ldirKEY.GetSubKeyNames())
                        {
                            //<Client 和 Full
                            //除了v4.0 subkey的目录其它都是v3 v2 v1
                            RegistryKey subkeyKEY = ldirKEY.OpenSubKey(subkey);
                            version = (string)subkeyKEY.GetValue("Version", "");
                            if (version != "") SP = subkeyKEY.GetValue("SP", "").ToString();
                            install = subkeyKEY.GetValue("Install", "").ToString();
                            //SP服务包信息  Install是否安装
                            //判断是否已安装
                            if (install == "")
                            {
                                continue;//没安装
                            }//安装了
                            versionList.Add(version);

                        }
                    }
                }
            }
            return versionList.ToArray(typeof(string)) as string[];
        }

        /// <summary>
        /// 检查是否已安装指定版本的.NET
        /// </summary>
        /// <param name="v"></param>
        /// <returns></returns>
        public static bool CheckDotNetVerSion(double v)
        {
            // Each registry version is cut to its first two parts and compared as a double, so
            // "4.0.30319" becomes 4.0 and satisfies v = 3.5 or 4.0; empty entries and entries with
            // fewer than two parts are skipped.
            string[] vars = GetDotNetVersionByRegKey();
            //4.0.30319
            foreach (var item in vars)
            {
                if (string.IsNullOrEmpty(item))
                {
                    continue;
                }
                string[] items = item.Split('.');
                if (items.Length < 2)
                {
                    continue;
                }
                // InvariantCulture keeps the dot as the decimal separator whatever the server
                // culture is. For example, "4.5.1" gives 4.5, which passes v = 4 but not v = 4.6.
                double lv = Convert.ToDouble(string.Format("{0}.{1}", items[0], items[1]), CultureInfo.InvariantCulture);
                if (lv >= v) return true;
            }
            return false;
        }

        /// <summary>
        /// 开始注册.net
        /// 当系统没有安装.net4.0或安装出现异常时 注册.net运行环境
        /// reg操作命令
        /// aspnet_regiis.exe -i
        /// </summary>
        public static void Regest4net()
        {
            // Chooses Framework for a 32-bit process (IntPtr.Size 4) and Framework64 otherwise,
            // inside the v4.0.30319 folder; nothing runs if that folder is missing.
            string v40path = string.Format(@"{0}\..\Microsoft.NET\Framework{1}\v4.0.30319", Environment.SystemDirectory, IntPtr.Size == 4 ? "" : "64");
            if (Directory.Exists(v40path))
            {
                StringBuilder strb = new StringBuilder();
                // Changes into the framework folder first so that aspnet_regiis.exe is found by
                // its bare name; RunCmd's result is ignored here.
                strb.AppendFormat("cd {0}", v40path);
                strb.AppendLine();
                strb.AppendLine("aspnet_regiis.exe -i");
                RunCmd("", strb.ToString());
            }
        }

        /// <summary>
        /// 执行外部exe
        /// </summary>
        /// <param name="exename">要执行的文件名</param>
        /// <param name="path">exe所在目录的相对路径</param>
        /// <param name="arguments">执行参数 例如 -a</param>
        /// <param name="wait">是否等待文件执行完毕后返回</param>
        public static void OpenExe(string exename, string path, bool wait, string arguments = null)
        {
            // Needs a live HttpContext, so this works only while a web request is being handled.
            // The target folder is the application root joined with path, or the root itself when
            // path is empty.
            string appstartpath = HttpContext.Current.Request.PhysicalApplicationPath;
            string exepath = string.Format(@"{0}\{1}", appstartpath, path);
            if (string.IsNullOrEmpty(path))
            {
                exepath = appstartpath;
            }
            if (File.Exists(string.Format(@"{0}\{1}", exepath, exename)))
            {
                Process P = new Process();
                // Only the bare file name is set, with the folder as WorkingDirectory. If the file
                // check fails, nothing starts and no error is raised; with wait false the method
                // returns as soon as the process is launched.
                P.StartInfo.FileName = exename;
                P.StartInfo.WorkingDirectory = exepath;
                P.StartInfo.CreateNoWindow = true;
                P.StartInfo.Arguments = arguments;
                P.Start();
                if (wait) P.WaitForExit();//等待运行结束
            }
        }

        /// <summary>
        /// 通过cmd删除文件夹或文件信息
        /// </summary>
        /// <param name="path"></param>
        public static void DelPathByCmd(string path)
        {
            // Rejects empty paths and paths containing a double quote, because the path is placed
            // inside quotes in the script and a quote would end that string early.
            if (string.IsNullOrEmpty(path)) return;
            if (path.IndexOf('"') >= 0) return;
            StringBuilder strb = new StringBuilder();
            strb.AppendFormat("@echo off");
            strb.AppendLine();
            strb.AppendFormat("set i=1");
            strb.AppendLine();
            strb.AppendFormat(":del");
            strb.AppendLine();
            // Builds a retry loop: i starts at 1 and the loop ends once i reaches 10, so at most
            // nine attempts run. Each attempt pings localhost three times as a delay,
            // force-deletes the files recursively, removes the tree, and loops again while the
            // path still exists.
            strb.AppendFormat("if %i% geq 10 goto end");
            strb.AppendLine();
            strb.AppendFormat("ping 127.0.0.1 -n 3 -w 1000 > nul");
            strb.AppendLine();
            strb.AppendFormat("del /f /s /q \"{0}\"", path);
            strb.AppendLine();
            strb.AppendFormat("rd /s /q \"{0}\"", path);
            strb.AppendLine();
            strb.AppendFormat("if exist \"{0}\" (set /a i+=1&goto del)", path);
            strb.AppendLine();
            strb.AppendFormat(":end");
            strb.AppendLine();
            // The last line deletes the batch file that %0 names; RunCmd wraps the whole script in
            // its own echo-off and exit lines.
            strb.AppendFormat("del %0");
            RunCmd("", strb.ToString());
        }

        /// <summary>
        /// 删除自应用目录
        /// </summary>
        /// <param name="path"></param>
        public static void DelSelfPath(string path)
        {
            // Uses the same empty and quote checks as DelPathByCmd, because the path is written
            // inside quotes in the batch file.
            if (string.IsNullOrEmpty(path)) return;
            if (path.IndexOf('"') >= 0) return;
            // The batch file goes to the temp folder under a name made unique by the first 25
            // characters of a new GUID.
            string batfilepath = Path.Combine(Path.GetTempPath(), string.Format(@"{0}.bat", "卸载程序_" + Guid.NewGuid().ToString().Substring(0, 25)));
            var fileStream = new FileStream(batfilepath, FileMode.OpenOrCreate, FileAccess.Write);
            var sw = new StreamWriter(fileStream);
            // Each WriteLine with an argument fills {0} with path, so the file holds the same
            // nine-attempt delete loop as DelPathByCmd.
            sw.WriteLine(@"@echo off");
            sw.WriteLine(@"set i=1");
            sw.WriteLine(@":del");
            sw.WriteLine(@"if %i% geq 10 goto end");

            sw.WriteLine(@"ping 127.0.0.1 -n 3 -w 1000 > nul");
            sw.WriteLine(@"del /f /s /q ""{0}""", path);
            sw.WriteLine(@"rd /s /q ""{0}""", path);
            sw.WriteLine(@"if exist ""{0}"" (set /a i+=1&goto del)", path);
            sw.WriteLine(@":end");
            sw.WriteLine(@"del %0");
            // Flushing and closing before WinExec makes the whole script readable on disk when it
            // starts. WinExec does not wait, so the retries can outlast the calling process, and
            // "del %0" then removes the batch file itself.
            sw.Flush(); sw.Close();
            WinExec(batfilepath, 0);
        }

        /// <summary>
        /// 通过SendARP方式获取计算机Mac地址
        /// </summary>
        /// <param name="RemoteIP"></param>
        /// <returns></returns>
        public static string GetMacAddress(string RemoteIP)
        {
            // An empty input and the IPv6 loopback "::1" return an empty string, since inet_addr
            // parses only dotted IPv4 text.
            if (string.IsNullOrEmpty(RemoteIP) || RemoteIP == "::1")
            {
                return "";
            }
            StringBuilder macAddress = new StringBuilder();
            try
            {
                // SendARP writes up to six address bytes into macInfo; if it writes nothing,
                // macInfo stays 0 and the result is "00-00-00-00-00-00".
                Int32 remote = inet_addr(RemoteIP);
                Int64 macInfo = new Int64();
                Int32 length = 6;
                SendARP(remote, 0, ref macInfo, ref length);
                // The first MAC byte is the lowest byte of the number, so the 12-digit hex string
                // is read in pairs from the right. For example, "665544332211" gives "11" at x=12,
                // then "22" at x=10, and so on, producing "11-22-33-44-55-66".
                string temp = Convert.ToString(macInfo, 16).PadLeft(12, '0').ToUpper();
                int x = 12;
                for (int i = 0; i < 6; i++)
                {
                    if (i == 5)
                    {
                        macAddress.Append(temp.Substring(x - 2, 2));
                    }
                    else
                    {
                        macAddress.Append(temp.Substring(x - 2, 2) + "-");
                    }
                    x -= 2;
                }

                return macAddress.ToString();

            }
            catch
            {
                // On an exception, whatever pairs were built so far are returned, which may be an
                // empty string.
                return macAddress.ToString();
            }
        }

        /// <summary>
        /// 通过IP配置方式取Mac信息
        /// </summary>
        /// <returns></returns>
        public static List<string> GetMacByIPConfig()
        {
            List<string> macs = new List<string>();
            // Runs ipconfig /all and keeps each trimmed line that starts with the English label
            // "Physical Address", label and value together; output in another language yields no
            // entries.
            ProcessStartInfo psi = new ProcessStartInfo("ipconfig", "/all");
            psi.UseShellExecute = false;
            psi.RedirectStandardInput = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.CreateNoWindow = true;

            Process p = Process.Start(psi);

            StreamReader stROutput = p.StandardOutput;
            // The line read before the loop is handled inside it, and each pass reads the next
            // line at its end; the loop stops once the stream reports its end.
            string line = stROutput.ReadLine();
            while (!stROutput.EndOfStream)
            {
                if (!string.IsNullOrEmpty(line))
                {
                    line = line.Trim();
                    if (line.StartsWith("Physical Address"))
                    {
                        macs.Add(line);
                    }
                }
                line = stROutput.ReadLine();
            }

            // Waits for ipconfig to exit after its output is consumed, then releases the process
            // and the reader.
            p.WaitForExit();
            p.Close();
            stROutput.Close();

            return macs;
        }

        /// <summary>
        /// 通过WMI方式获取Mac信息
        /// </summary>
        /// <returns></returns>
        public static List<string> GetMacByWMI()
        {
            // Collects MacAddress from each adapter configuration whose IPEnabled is true; any
            // exception ends the scan, and the entries gathered so far are returned.
            List<string> macs = new List<string>();
            try
            {
                string MacInfo = "";
                ManagementClass MyMc = new ManagementClass("Win32_NetworkAdapterConfiguration");
                ManagementObjectCollection MyMo = MyMc.GetInstances();
                foreach (ManagementObject mo in MyMo)
                {
                    if ((bool)mo["IPEnabled"])
                    {
                        MacInfo = mo["MacAddress"].ToString();
                        macs.Add(MacInfo);
                    }
                }
                MyMo = null;
                MyMc = null;
            }
            catch
            {

            }
            return macs;
        }

        /// <summary>
        /// 检测网卡数组
        /// </summary>
        public static NetworkInterface[] NetCardInfo()
        {
            // Returns every interface the system reports, with no filtering.
            return NetworkInterface.GetAllNetworkInterfaces();
        }

        /// <summary>
        /// 通过NetworkInterface类获取Mac信息
        /// </summary>
        /// <returns></returns>
        public static List<string> GetMacByNetworkInterface()
        {
            // Nothing is filtered: each interface adds PhysicalAddress.ToString(), which gives hex
            // digits without separators such as "001122334455", or an empty string for an
            // interface without a hardware address.
            List<string> macs = new List<string>();
            NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();
            foreach (var item in interfaces)
            {
                macs.Add(item.GetPhysicalAddress().ToString());
            }
            return macs;
        }

        /// <summary>
        /// GetMacAddress uses this to resolve an IPv4 address through ARP; the length argument
        /// passes the buffer size in bytes and receives the number of bytes written.
        /// </summary>
        [DllImport("Iphlpapi.dll")]
        static extern int SendARP(Int32 DestIP, Int32 SrcIP, ref Int64 MacAddr, ref Int32 PhyAddrLen);

        /// <summary>
        /// Turns dotted IPv4 text into the integer form that SendARP expects.
        /// </summary>
        [DllImport("Ws2_32.dll")]
        static extern Int32 inet_addr(string ipaddr);

        /// <summary>
        /// A static event for the whole process, raised by RunCmd with a start message and with
        /// output lines from the third counted line on; with no subscribers those messages are
        /// dropped.
        /// </summary>
        public static event Action<string> showinfo;//输出信息
    }
}
