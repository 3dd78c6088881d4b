/*
 * Keeps a static registry of named modules and dispatches bridge calls to them by reflection. Each
 * module's base constructor collects the public methods of its concrete type that take exactly two
 * strings, and exec invokes one of those by name with the callback id and argument text. Modules
 * answer the page through CordovaWebView's static helpers, either once or, with keepCallback true,
 * repeatedly. Initialise has to run before find returns anything, and closeDown disposes each
 * registered module.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using System.Reflection;

namespace CordovaApp.Windows
{
    public static class CordovaModules
    {
        /// <summary>
        /// Keyed by each module's id; register assigns through the indexer, so a second module with
        /// the same id replaces the first.
        /// </summary>
        public static Dictionary<string, CordovaModule> mList = new Dictionary<string, CordovaModule>();

        public static void Initialise()
        {
            register(new CordovaDevice());
            register(new CordovaConsole());
            register(new MiroriaLogger());
            register(new MiroriaFileManager());
        }

        public static void closeDown()
        {
            // Disposes each module but leaves it in mList, so find still returns it afterwards.
            foreach(KeyValuePair<string, CordovaModule> cr  in mList)
            {
                cr.Value.Dispose();
            }
        }
        public static void register(CordovaModule m)
        {
            mList[m.getId()] = m;
            m.init();
        }
        /// <summary>
        /// Returns null for an id that was never registered rather than throwing.
        /// </summary>
        public static CordovaModule find(String id)
        {
            CordovaModule found = null;
            if (mList.ContainsKey(id))
            {
                found = mList[id];
            }
            return found;
        }
    }

    public abstract class CordovaModule : IDisposable
    {
        public CordovaModule(string id)
        {
            m_Id = id;

            // GetType() returns the runtime subclass even inside the base constructor, so methods
            // declared in subclasses such as CordovaDevice are scanned too.
            mMethods = GetType().GetMethods();
            foreach (MethodInfo mi in mMethods)
            {
                string name = mi.Name;
                ParameterInfo[] p = mi.GetParameters();
                if (p.Length == 2)
                {
                    bool allString = true;
                    foreach(ParameterInfo pi in p)
                    {
                        // Compares the type's short name, so only System.String parameters
                        // qualify; for example getDeviceInfo(string, string) is kept under
                        // "getDeviceInfo", while Dispose(bool) is not.
                        allString = allString && pi.ParameterType.Name.Equals("String");
                    }
                    if (allString)
                    {
                        // For overloads sharing a name, whichever GetMethods lists last is the one
                        // kept.
                        mMethodsAllowed[name] = mi;
                    }
                }
            }
        }

        Dictionary<string, MethodInfo> mMethodsAllowed  = new Dictionary<string, MethodInfo>();

        /// <summary>
        /// Actions not in the table are skipped with no callback to the page; matching methods
        /// receive callbackId and args in that order.
        /// </summary>
        public void exec(string callbackId, string action, string args)
        {
            if (mMethodsAllowed.ContainsKey(action))
            {
                object[] param = { callbackId, args };
                mMethodsAllowed[action].Invoke(this, param);
            }
        }
        public void close()
        {
        }

        private MethodInfo[] mMethods;
        private string m_Id;

        public void init()
        {
        }

        public string getId()
        {
            return m_Id;
        }

        public virtual void Dispose()   { Dispose(true); }
        public virtual void Dispose(bool SafeToDispose)
        {
        }
    }

    public class CordovaDevice : CordovaModule
    {
        private string m_UUID;

        public CordovaDevice() : base("Device")
        {
            // Ten random decimal digits, made once per module instance, so the id differs from
            // launch to launch.
            m_UUID = createUUID(10);
        }

        protected string createUUID(int length)
        {
            var result = new StringBuilder();
            var rnd = new Random();
            for(int n=0;n<length;n++)
            {
                // The upper bound of Next is exclusive, so each digit is 0 to 9.
                result.Append(rnd.Next(0,10).ToString());
            }
            return result.ToString();
        }
        public void getDeviceInfo(string callbackId, string args)
        {
            // Doubled braces are literal braces for String.Format, giving a script object literal
            // with unquoted keys such as
            // {uuid:'4830192756',model:'PC',platform:'win7',version:'7.0',cordova:'0'};
            // cordovaSuccess inserts this text as raw script.
            string s = String.Format( "{{uuid:'{0}',model:'{1}',platform:'{2}',version:'{3}.{4}',cordova:'{5}'}}",
                m_UUID,"PC","win7","7","0","0");
            CordovaWebView.cordovaSuccess( callbackId,false,s);            
        }
    }
    public class CordovaConsole : CordovaModule
    {
        public CordovaConsole() : base("Console")
        {
        }
        public void logLevel(string callbackId, string args)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            Object a = serializer.DeserializeObject(args);

            // A JSON array deserializes to object[], so args ["warn","disk low"] prints "JS warn:
            // disk low"; any other shape or length prints nothing.
            if (a.GetType().Name.Equals("Object[]"))
            {
                Object[] ao = (Object[])a;
                if (ao.Length == 2)
                {
                    Console.WriteLine("JS " + ao[0] + ": " + ao[1]);
                }
            }
            string s = null;
            // The page is answered with a null result whether or not anything was printed.
            CordovaWebView.cordovaSuccess(callbackId, false, s);
        }
    }

    public class CordovaMiroriaLogger : CordovaModule
    {
        public CordovaMiroriaLogger() : base("MiroriaLogger")
        {
            // The Forms timer raises Tick every 5 seconds on the thread that created it, starting
            // as soon as the module is constructed.
            mTimer.Interval = 5000;
            mTimer.Tick += new EventHandler(onTimer);
            mTimer.Start();
        }

        private int fakeLoggerNumber = 0;
        private string latestCallback = null;
        private System.Windows.Forms.Timer mTimer = new System.Windows.Forms.Timer();
        private bool doDiscovery = true;

        public void onTimer(Object sender, EventArgs e)
        {
            // A fake logger is reported only after getLoggerList has supplied a callback and while
            // no connection is active.
            if ((latestCallback != null) && (doDiscovery))
            {
                Dictionary<string, string> x = new Dictionary<string, string>() {
                    { "loggerPresent","true"},
                    { "loggerName", "FakeLogger" + fakeLoggerNumber},
                    { "loggerTransport", "BLE"}};
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                String json = serializer.Serialize(x);
                // keepCallback true keeps the page's callback alive so every tick can deliver
                // another result; all values, loggerPresent included, are JSON strings.
                CordovaWebView.cordovaSuccess(latestCallback, true, json);
            }
            // Counts every tick, skipped ones too, so names jump: FakeLogger0 is sent, two ticks
            // pass while connected, and the next name sent is FakeLogger3.
            fakeLoggerNumber++;
        }

        public void getLoggerList(string callbackId, string args)
        {
            // Only the latest callback id is kept and nothing is answered here; results arrive
            // later from onTimer.
            latestCallback = callbackId;
        }

        public void connect(string callbackId, string args)
        {
            doDiscovery = false;
            CordovaWebView.cordovaSuccess(callbackId, true, null);
        }
        public void disconnect(string callbackId, string args)
        {
            doDiscovery = true;
            CordovaWebView.cordovaSuccess(callbackId, true, null);
        }
        public void sendMessage(string callbackId, string args)
        {
            Byte[] b = new Byte[5];
            // Answers with five bytes, which reach the page as an ArrayBuffer through
            // cordovaByteArraySuccess.
            CordovaWebView.cordovaByteArraySuccess(callbackId, true, b);
        }

    }
}
