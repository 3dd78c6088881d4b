/*
 * Hosts the app's page in a WebBrowser control and carries results from native code back into it.
 * The constructor stores itself in the static mView, loads www/index.html with a CordovaBridge as
 * the script object, and initialises the modules; when the document completes, Cordova's startup
 * channels are fired. Each static helper builds a line of script and runs it through runJS on
 * mView's UI thread, so a view must be constructed first. A 10-second timer measures the round
 * trip of window.external.Test calls.
 */
using System;
using System.Linq.Expressions;
using System.Threading;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Runtime;
using CordovaApp.Windows;

namespace CordovaApp.Windows
{
    public class CordovaWebView : WebBrowser
    {
        /// <summary>
        /// The most recently constructed view; all static helpers act on it.
        /// </summary>
        protected static CordovaWebView mView;
        protected string fileName = "null";
        private System.Windows.Forms.Timer m_TestTimer = new System.Windows.Forms.Timer();

        public CordovaWebView(string[] args)
        {
            mView = this;
            if (args.Length > 0)
            {
                fileName = args[0];
                // The first command-line argument is also kept in the static userFile, readable
                // without an instance.
                userFile = fileName;
            }
            InitializeComponent();
            CordovaModules.Initialise();
        }

        public void ResizeWebView(int w, int h)
        {
            this.Size = new System.Drawing.Size(w, h);
        }

        /// <summary>
        /// Any navigation whose last URL segment ends in ".pdf", in any case, is cancelled, so the
        /// embedded browser never leaves the bundled page for a PDF.
        /// </summary>
        private void onNavigate(Object sender, System.Windows.Forms.WebBrowserNavigatingEventArgs e)
        {
            Console.WriteLine("Navigate " + e.Url);

            // Example: a URL ending in /docs/guide.PDF has last segment "guide.PDF" and is
            // cancelled.
            string[] segs = e.Url.Segments;
            string leaf = segs[segs.Length-1];
            if (leaf.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// ObjectForScripting exposes CordovaBridge to page script as window.external, and the
        /// start page is the www/index.html file under the executable's folder; the Navigating and
        /// DocumentCompleted handlers are attached here as well.
        /// </summary>
        protected void InitializeComponent()
        {
            this.Dock = DockStyle.Fill;
            this.Location = new System.Drawing.Point(0, 0);
            this.Name = "WebWindow";
            this.TabIndex = 0;
            this.ObjectForScripting = new CordovaBridge();
            Navigating += onNavigate;
            string projectPath = Application.StartupPath;
            Url = new Uri(String.Format("file:///{0}/www/index.html", projectPath));
            DocumentCompleted += onDocumentCompleted;
        }

        public static string userFile = null;

        public void onDocumentCompleted(Object sender,
            System.Windows.Forms.WebBrowserDocumentCompletedEventArgs e)
        {
            // A document that completes again leaves one Tick handler on the timer.
            m_TestTimer.Interval = 10000;
            m_TestTimer.Tick -= new EventHandler(onTimer);
            m_TestTimer.Tick += new EventHandler(onTimer);
            m_TestTimer.Start();
            // The four Cordova channels are fired in sequence, each as its own synchronous eval,
            // ending with the device-ready channel.
            runJS(@"cordova.require('cordova/channel').onNativeReady.fire();");
            runJS(@"cordova.require('cordova/channel').onCordovaReady.fire();");
            runJS(@"cordova.require('cordova/channel').onCordovaConnectionReady.fire();");
            runJS(@"cordova.require('cordova/channel').onDeviceReady.fire();");
       }

        public void onClosedown()
        {
            CordovaModules.closeDown();
        }

        public delegate object runJsDelegate(string command);

        public static runJsDelegate mRunJs = new runJsDelegate(doRunJs);

        public static long startTick = System.DateTime.Now.Ticks;
        private static int n = 0;

        public static object runJS(string s)
        {
            object[] o = { s };
            // Control.Invoke runs the delegate on the thread that owns mView and waits for it, so
            // timer and other callers can use this; it returns what the script evaluated to.
            return mView.Invoke(mRunJs, o);
        }

        public static object doRunJs(string s)
        {
            object[] args = { s };
            // Calls the page's eval with the text as its single argument, so the text runs as
            // script inside the page.
            return mView.Document.InvokeScript(@"eval",args);
        }

        public static void cordovaBodge(string callback_id, bool keep_callback, string result)
        {
            // Runs window.external.Test(999) in the page, which calls back into CordovaBridge.Test
            // and prints the time since startTick.
            Object[] o = { @"window.external.Test(999)" };
            mView.Invoke(mRunJs, o);
        }

        public static void cordovaSuccess(string callback_id, bool keep_callback, string result)
        {
            // result goes inside [ ] unquoted, so it must already be a script expression such as
            // JSON, and null becomes the literal null; id "Device1", result "{a:1}" and keep false
            // give callbackFromNative('Device1','true',status,[{a:1}],false).
            if (result == null) result = "null";
            runJS(string.Format(@"window.cordova.callbackFromNative('{0}','{1}','{2}',[{3}],{4});",
                callback_id, "true", (int)CordovaCallbackStatus.OK, result, keep_callback ? "true" : "false"));
        }

        public static void cordovaByteArraySuccess(string callback_id, bool keep_callback, byte[] result)
        {
            string base64s = Convert.ToBase64String(result,System.Base64FormattingOptions.None);
            // The wrapper is passed as the result expression, so the page itself decodes it into
            // an ArrayBuffer; bytes {1,2,3} become 'AQID'.
            string base64d = "cordova.require('cordova/base64').toArrayBuffer('" + base64s + "')";
            cordovaSuccess(callback_id, keep_callback, base64d);
        }

        public static void callbackError(string callback_id, bool keep_callback, string result)
        {
            if (result == null) result = "null";
            // As in cordovaSuccess, result is inserted unquoted as message, while the status code
            // is written as a quoted string.
            runJS(string.Format(@"window.cordova.callbackError('{0}',{{status:'{1}',keepCallback:{2},message:{3}}});",
                callback_id, (int)CordovaCallbackStatus.ERROR, keep_callback ? "true" : "false", result));
        }

        public static void fireDocumentEvent(string type, Object data, bool noDetach)
        {
            // data is serialized to JSON here, so any serializable object can be passed, unlike
            // the raw result text of the helpers above.
            runJS(string.Format(@"window.cordova.fireDocumentEvent('{0}',{1},{2});",
                type, new JavaScriptSerializer().Serialize(data), noDetach ? "true" : "false"));
        }

        public void onTimer(Object sender, EventArgs e)
        {
            // startTick is stamped right before the synchronous call, so Test reports how long the
            // page took to call back into the bridge.
            startTick = System.DateTime.Now.Ticks;
            CordovaWebView.runJS(@"window.external.Test(" + n + ")");
            n++;
        }

        public static byte[] getByteArray(int parm, string args)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            // args must be a JSON array of strings and parm selects one element; ["AQID","x"] with
            // parm 0 yields {1,2,3}.
            System.String[] a = serializer.Deserialize<string[]>(args);
            String base64 = a[parm];
            return Convert.FromBase64String(base64);
        }    
        
        public static byte[] getByteArrayFromBase64(int parm, string array)
        {
            return Convert.FromBase64String(array);
        }

        public static void pageSetup()
        {
            mView.ShowPageSetupDialog();
        }

        public static void print()
        {
            mView.ShowPrintDialog();
        }
    }
}
