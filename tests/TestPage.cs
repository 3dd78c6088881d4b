using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using CordovaApp.Windows;
using HidSharp;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace CordovaApp.Tests
{
    /// <summary>
    /// The page for the tests: the main window as Program.Main makes it, on a UI thread of its own,
    /// with each script that native code runs in the page collected instead of run.
    /// </summary>
    static class TestPage
    {
        public class PageForm : CordovaAppForm
        {
            public PageForm() : base(new string[0]) { }
            public void Deliver(ref Message m) { WndProc(ref m); }
        }

        public static readonly PageForm Form;
        private static readonly List<string> _Scripts = new List<string>();
        private static int _Next;

        static TestPage()
        {
            // HidSharp reports the tests' own USB devices.
            typeof(DeviceList).GetProperty("Local").SetValue(null, USBTests.Local, null);
            CordovaWebView.mRunJs = s => { lock (_Scripts) { _Scripts.Add(s); Monitor.PulseAll(_Scripts); } return null; };
            // The UI thread must not touch this class's statics while this constructor runs.
            ManualResetEvent Shown = new ManualResetEvent(false);
            PageForm Made = null;
            Thread Ui = new Thread(() =>
            {
                Made = new PageForm();
                Made.Shown += (s, e) => Shown.Set();
                Application.Run(Made);
            });
            Ui.SetApartmentState(ApartmentState.STA);
            Ui.IsBackground = true;
            Ui.Start();
            Shown.WaitOne();
            Form = Made;
        }

        /// <summary>Runs an action through the bridge on the UI thread; returns its callback id.</summary>
        public static string Exec(string Service, string Action, string Args)
        {
            string Id = "cb" + Interlocked.Increment(ref _Next);
            Form.Invoke((Action)(() => new CordovaBridge().CordovaExec(Id, Service, Action, Args)));
            return Id;
        }

        /// <summary>The first script for the callback that has the given text, waited for.</summary>
        public static string WaitFor(string Id, string Text = "", int Timeout = 10000)
        {
            Stopwatch Watch = Stopwatch.StartNew();
            lock (_Scripts)
            {
                while (true)
                {
                    foreach (string s in _Scripts)
                    {
                        if (s.Contains("('" + Id + "'") && s.Contains(Text))
                        {
                            return s;
                        }
                    }
                    int Left = Timeout - (int)Watch.ElapsedMilliseconds;
                    if (Left <= 0)
                    {
                        throw new TimeoutException("No script for " + Id + " with " + Text);
                    }
                    Monitor.Wait(_Scripts, Left);
                }
            }
        }

        public static int Count(string Id, string Text)
        {
            lock (_Scripts)
            {
                return _Scripts.FindAll(s => s.Contains("('" + Id + "'") && s.Contains(Text)).Count;
            }
        }

        /// <summary>The bytes of an ArrayBuffer result.</summary>
        public static byte[] Bytes(string Script)
        {
            return Convert.FromBase64String(Regex.Match(Script, @"toArrayBuffer\('([^']*)'\)").Groups[1].Value);
        }

        /// <summary>The JSON object of a success or error result.</summary>
        public static string Json(string Script)
        {
            return Regex.Match(Script, @"(\{""[^}]*\})").Groups[1].Value;
        }

        /// <summary>
        /// Changes a setting at run time. Mono hands out a read-only copy of the settings on each
        /// read, so the value is changed in the configuration that it copies from.
        /// </summary>
        public static void SetSetting(string Key, string Value)
        {
            string Loaded = ConfigurationManager.AppSettings[Key];
            object System = typeof(ConfigurationManager).GetProperty("ConfigurationSystem", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Configuration Config = (Configuration)System.GetType().GetField("cfg", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(System);
            Config.AppSettings.Settings[Key].Value = Value;
        }
    }
}
