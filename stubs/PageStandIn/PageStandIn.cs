// Stand-in for the page and its browser engine. Mono's WebBrowser has no engine, so this console
// program plays the page: it prints each script that native code runs in the page (answering
// window.external.Test(n) as the page would), starts the main window as Program.Main does, fires
// the document's load once the window is shown, then runs each input line
// "Service action jsonArgs" through the bridge on the UI thread with callback ids cb1, cb2, ...
// At the end of its input it closes the main window, which closes the modules down.
using System;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using CordovaApp.Windows;

namespace CordovaApp.PageStandIn
{
    static class PageStandIn
    {
        [STAThread]
        static void Main(string[] args)
        {
            CordovaWebView.mRunJs = RunJs;
            CordovaAppForm Form = new CordovaAppForm(args);
            Form.Shown += (s, e) =>
            {
                foreach (Control c in Form.Controls)
                {
                    CordovaWebView View = c as CordovaWebView;
                    if (View != null)
                    {
                        View.onDocumentCompleted(View, null);
                    }
                }
                new Thread(() => ReadCommands(Form)) { IsBackground = true }.Start();
            };
            Application.Run(Form);
        }

        static object RunJs(string Script)
        {
            Console.WriteLine(Script);
            Match m = Regex.Match(Script, @"window\.external\.Test\((\d+)\)");
            if (m.Success)
            {
                new CordovaBridge().Test(int.Parse(m.Groups[1].Value));
            }
            return null;
        }

        static void ReadCommands(Form Form)
        {
            string Line;
            int Next = 0;
            while ((Line = Console.ReadLine()) != null)
            {
                string[] Parts = Line.Trim().Split(new char[] { ' ' }, 3);
                if (Parts.Length < 2)
                {
                    continue;
                }
                string CallbackId = "cb" + (++Next);
                string Args = (Parts.Length > 2) ? Parts[2] : "[]";
                Form.Invoke((Action)(() =>
                {
                    try
                    {
                        new CordovaBridge().CordovaExec(CallbackId, Parts[0], Parts[1], Args);
                    }
                    catch (Exception e)
                    {
                        // The page's script engine would report the exception; the stand-in prints it.
                        Console.WriteLine(CallbackId + " threw " + (e.InnerException ?? e).Message);
                    }
                }));
            }
            Form.Invoke((Action)Form.Close);
        }
    }
}
