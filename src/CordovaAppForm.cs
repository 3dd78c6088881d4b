using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace CordovaApp.Windows
{
    /// <summary>
    /// The main window. Its title is the process name, which a second instance uses to find it
    /// and pass on the file it was started with.
    /// </summary>
    public class CordovaAppForm : Form
    {
        private CordovaWebView _WebView;

        public CordovaAppForm(string[] args)
        {
            Text = Process.GetCurrentProcess().ProcessName;
            ClientSize = new System.Drawing.Size(1024, 768);
            _WebView = new CordovaWebView(args);
            Controls.Add(_WebView);
            ClientSizeChanged += OnClientSizeChanged;
            FormClosed += OnFormClosed;
        }

        private void OnClientSizeChanged(object sender, EventArgs e)
        {
            _WebView.ResizeWebView(ClientSize.Width, ClientSize.Height);
        }

        private void OnFormClosed(object sender, FormClosedEventArgs e)
        {
            _WebView.onClosedown();
        }

        /// <summary>
        /// Ctrl+Shift+S copies a screenshot of the window to the clipboard.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == (Keys.Control | Keys.Shift | Keys.S))
            {
                new Capture().takeScreenshot();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// A second instance sends its file name (UTF-16, terminated) in WM_COPYDATA; the file
        /// manager opens it as a double-clicked file.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == Program.WM_COPYDATA)
            {
                Program.CopyDataStruct cds = (Program.CopyDataStruct)m.GetLParam(typeof(Program.CopyDataStruct));
                string Filename = Marshal.PtrToStringUni(cds.lpData);
                ((MiroriaFileManager)CordovaModules.find("MiroriaFileManager")).openDoubleClick(Filename);
                return;
            }
            base.WndProc(ref m);
        }
    }
}
