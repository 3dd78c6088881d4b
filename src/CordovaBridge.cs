/*
 * Exposed to page script as window.external: CordovaExec hands a call to the module registered
 * under service, and Test prints the time elapsed since startTick.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;

namespace CordovaApp.Windows
{
    [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
    [ComVisibleAttribute(true)]
    public class CordovaBridge
    {
        public void Test(int n)
        {
            // DateTime ticks are 100 ns units, so a difference of 25 ticks prints 2500ns.
            Console.WriteLine("Test " + n + " took " + 
                ((System.DateTime.Now.Ticks - CordovaWebView.startTick)*100) + "ns");
        }

        public void CordovaExec(string callbackId, string service, string action, string args)
        {
            CordovaModule m = CordovaModules.find(service);
            m.exec(callbackId, action, args);
        }
   }
}
