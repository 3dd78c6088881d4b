/*
 * Starts the app as a single instance per process name. A later launch with an argument passes
 * that argument to the first instance's window through WM_COPYDATA and exits; a later launch
 * without one just exits. The first launch runs CordovaAppForm with the arguments.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Threading;
using System.Diagnostics;

namespace CordovaApp.Windows
{
    static class Program
    {
        public const int WM_COPYDATA = 0x004A;

        [DllImport("user32.dll")]
        private static extern IntPtr FindWindow(String lpClassName, String lpWindowName);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct CopyDataStruct : IDisposable
        {
            public IntPtr dwData;
            public int cbData;
            public IntPtr lpData;

            public void Dispose()
            {
                //在用完LPARAM以后要释放内存，防止内存溢出。
                if (this.lpData != IntPtr.Zero)
                {
                    LocalFree(this.lpData);
                    this.lpData = IntPtr.Zero;
                }
            }
        }


        [DllImport("user32.dll")]
        public static extern int SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, ref CopyDataStruct lParam);
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr LocalAlloc(int flag, int size);
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr LocalFree(IntPtr p);



        /// <summary>
        /// Held in a static field so the named mutex stays referenced for the life of the process.
        /// </summary>
        private static Mutex _AppInstance;
        [STAThread]
        static void Main(string[] args)
        {
            Process process = Process.GetCurrentProcess();
            String name = process.ProcessName;
            bool createNew;
            // The mutex is requested as initially owned; createNew comes back false when a mutex
            // with this name already exists, meaning another instance is running.
            _AppInstance = new Mutex(true, name, out createNew);
            if (!createNew)
            {
                Process old = null;
                Process[] oldProcesses = Process.GetProcessesByName(name);
                foreach (Process instance in oldProcesses)
                {
                    if (instance.Id != process.Id)
                    {
                        old = process;
                        break;
                    }
                }

                if ((args.Length != 0) && (old != null))
                {
                    string prevFileName = args[0];

                    //获取第一个实例句柄，注意第一个参数是窗口的ClassName，第二个参数是窗口标题。
                    IntPtr ptrFirstInstanceWindow = FindWindow(null, name);
                    // FindWindow above matches a top-level window whose title equals the process
                    // name, so the message only arrives if the first instance's window carries
                    // that title.
                    CopyDataStruct cds = new CopyDataStruct();
                    // Example: "a.txt" has 5 UTF-16 chars, so cbData is 12 bytes.
                    cds.cbData = (prevFileName.Length + 1) * 2; //注意这里的长度是要加上结尾符的，同时1个中文占2个字符长度，注意这点
                    // 0x0040 is LMEM_ZEROINIT, so the terminating char, which Marshal.Copy does
                    // not write, is already zero.
                    cds.lpData = LocalAlloc(0x0040, cds.cbData); //这里的内存分配要使用特殊的方法。否则无法传递数据。
                    Marshal.Copy(prevFileName.ToCharArray(), 0, cds.lpData, prevFileName.Length); //把要传递的内容prevFileName复制到cds.lpData
                    cds.dwData = (IntPtr)1;//附加信息

                    // SendMessage waits until the receiving window has handled the message, so the
                    // buffer stays valid for the whole exchange.
                    SendMessage(ptrFirstInstanceWindow, WM_COPYDATA, IntPtr.Zero, ref cds);
                }

                return;
            }


            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new CordovaAppForm(args));
        }
    }
}
