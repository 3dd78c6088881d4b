/*
 * Drives the bridge through the page helper: device info and a console log whose callback strings
 * must match the callbackFromNative format, then a WM_COPYDATA message built in unmanaged memory
 * and delivered to the main window, whose file must reach the handler registered through the file
 * manager module.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using CordovaApp.Windows;
using Xunit;

namespace CordovaApp.Tests
{
    public class AppTests
    {
        [Fact]
        public void BridgeRunsAModuleActionAndAnswersThroughThePage()
        {
            string Info = TestPage.WaitFor(TestPage.Exec("Device", "getDeviceInfo", "[]"));
            Assert.Matches(@"callbackFromNative\('cb\d+','true','1',\[\{uuid:'\d{10}',model:'PC'.*\],false\);", Info);

            // Console output is captured so the logged line can be checked; finally restores it
            // even when the call throws.
            TextWriter Out = Console.Out;
            StringWriter Printed = new StringWriter();
            Console.SetOut(Printed);
            string Log;
            try
            {
                Log = TestPage.WaitFor(TestPage.Exec("Console", "logLevel", "[\"INFO\",\"hello\"]"));
            }
            finally
            {
                Console.SetOut(Out);
            }
            Assert.Contains("JS INFO: hello", Printed.ToString());
            Assert.EndsWith("'true','1',[null],false);", Log);
        }

        [Fact]
        public void CopyDataFileNameReachesTheRegisteredFileHandler()
        {
            string File = Path.GetTempFileName();
            System.IO.File.WriteAllText(File, "second instance");
            string Handler = TestPage.Exec("MiroriaFileManager", "registerFileHandler", "[\"open\"]");

            Program.CopyDataStruct Cds = new Program.CopyDataStruct();
            // cbData counts UTF-16 bytes including the terminating null, so a 20-character path
            // gives (20 + 1) * 2 = 42.
            Cds.cbData = (File.Length + 1) * 2;
            Cds.lpData = Marshal.StringToHGlobalUni(File);
            IntPtr LParam = Marshal.AllocHGlobal(Marshal.SizeOf(Cds));
            Marshal.StructureToPtr(Cds, LParam, false);
            Message m = Message.Create(IntPtr.Zero, Program.WM_COPYDATA, IntPtr.Zero, LParam);
            // Deliver runs on the UI thread through Invoke, as a window message would.
            TestPage.Form.Invoke((Action)(() => TestPage.Form.Deliver(ref m)));

            string Opened = TestPage.WaitFor(Handler, "contents");
            Assert.Contains("\"filename\":\"" + Path.GetFileName(File) + "\",\"contents\":\"second instance", Opened);
            // Both blocks are freed only after the handler's callback has been read.
            Marshal.FreeHGlobal(Cds.lpData);
            Marshal.FreeHGlobal(LParam);
        }
    }
}
