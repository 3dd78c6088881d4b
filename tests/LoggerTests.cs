/*
 * Drives the logger module through the page against external processes started from the stubs
 * folder: a BLE dongle script reached through the link path set as BLEPort, and a Python WiFi
 * logger, each steered through stdin. ConnectAndEcho is the shared path: connect, check the
 * connect time, set the aggregation interval to 0, then send 45 bytes and compare the returned
 * record. Two more tests check addProtocol's required fields and sendMessage to an address never
 * connected.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace CordovaApp.Tests
{
    /// <summary>
    /// The logger module's jobs through the page, against the BLE dongle and WiFi logger stand-ins.
    /// </summary>
    public class LoggerTests
    {
        private static string Root()
        {
            // Walks up from the output folder until one contains stubs; if none does, Parent
            // becomes null and the loop throws.
            DirectoryInfo Dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!Directory.Exists(Path.Combine(Dir.FullName, "stubs")))
            {
                Dir = Dir.Parent;
            }
            return Dir.FullName;
        }

        private static Process StartStandIn(string Command, string Args)
        {
            ProcessStartInfo Info = new ProcessStartInfo(Command, Args)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = Root()
            };
            Process StandIn = Process.Start(Info);
            string Line;
            // A null line means the process ended before printing "ready", so the assert fails
            // instead of looping forever.
            while ((Line = StandIn.StandardOutput.ReadLine()) != "ready")
            {
                Assert.NotNull(Line);
            }
            return StandIn;
        }

        private static void Stop(Process StandIn)
        {
            // SIGTERM through the kill command, then up to 5 s for the exit.
            Process.Start("kill", "-TERM " + StandIn.Id).WaitForExit();
            StandIn.WaitForExit(5000);
        }

        private static string Address(string Details)
        {
            // An absent loggerAddress gives an empty string, since a failed match's group value is
            // empty.
            return Regex.Match(Details, "\"loggerAddress\":\"([^\"]*)\"").Groups[1].Value;
        }

        /// <summary>
        /// Connects to a discovered logger, checks its connect time and the echo of a 45-byte
        /// message; returns the connect callback.
        /// </summary>
        private static string ConnectAndEcho(string Details)
        {
            string Logger = Address(Details);
            string Connect = TestPage.Exec("MiroriaLogger", "connect", "[" + Details + "]");
            // Connecting may take up to 15000 ms before the 'true' answer.
            Assert.Contains("\"loggerAddress\":\"" + Logger + "\"", TestPage.WaitFor(Connect, "'true'", 15000));

            // The regex also accepts exponent form such as 1.7E+12; the time must lie within the
            // last 60 s, in ms since 1970 UTC.
            double Time = double.Parse(Regex.Match(TestPage.WaitFor(TestPage.Exec("MiroriaLogger", "getConnectTime", "[\"" + Logger + "\"]")), @"\[([0-9.E+]+)\]").Groups[1].Value);
            Assert.InRange(Time, (DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds - 60000, (DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds);
            // Interval 0 makes each received message raise its own record at once, with no timer
            // delay.
            Assert.Contains("'true','1',[true]", TestPage.WaitFor(TestPage.Exec("MiroriaLogger", "setAggregationInterval", "[\"" + Logger + "\",0]")));

            byte[] Message = Enumerable.Range(1, 45).Select(i => (byte)i).ToArray();
            string Send = TestPage.Exec("MiroriaLogger", "sendMessage", "[\"" + Logger + "\",\"" + Convert.ToBase64String(Message) + "\"]");
            // The reply is one record: timestamp in bytes 0–7, length 45 in bytes 8–11, then the
            // echoed message, which must match exactly.
            byte[] Record = TestPage.Bytes(TestPage.WaitFor(Send, "toArrayBuffer"));
            Assert.Equal(45, BitConverter.ToInt32(Record, 8));
            Assert.Equal(Message, Record.Skip(12).ToArray());
            return Connect;
        }

        [Fact]
        public void BLELoggerIsFoundConnectedEchoedAndDisconnected()
        {
            // A unique link path per run keeps runs from sharing a dongle.
            string Link = Path.Combine(Path.GetTempPath(), "bled112-" + Guid.NewGuid().ToString("N"));
            Process Dongle = StartStandIn("bash", "stubs/BLED112/start " + Link);
            // finally sets BLEPort back to COM3.
            TestPage.SetSetting("BLEPort", Link);
            try
            {
                string List = TestPage.Exec("MiroriaLogger", "getLoggerList", "[]");
                string Details = TestPage.Json(TestPage.WaitFor(List, "\"loggerName\":\"BLE Logger\""));
                Assert.Contains("\"loggerTransport\":\"BLE\"", Details);
                Assert.Contains("\"loggerProtocol\":\"gp\"", Details);

                string Connect = ConnectAndEcho(Details);
                // The link is lost half way through a packet; the next connection gets whole ones.
                Dongle.StandardInput.WriteLine("drop");
                Dongle.StandardInput.Flush();
                // The connect callback's final "],false);" marks the lost link.
                TestPage.WaitFor(Connect, "],false);");
                // The logger is listed again before reconnecting.
                List = TestPage.Exec("MiroriaLogger", "getLoggerList", "[]");
                Connect = ConnectAndEcho(TestPage.Json(TestPage.WaitFor(List, "\"loggerName\":\"BLE Logger\"")));
                // disconnect answers [null], after which the connect callback ends.
                Assert.Contains("'true','1',[null]", TestPage.WaitFor(TestPage.Exec("MiroriaLogger", "disconnect", "[\"" + Address(Details) + "\"]")));
                Assert.Contains("],false);", TestPage.WaitFor(Connect, "],false);"));
            }
            finally
            {
                TestPage.SetSetting("BLEPort", "COM3");
                Stop(Dongle);
            }
        }

        [Fact]
        public void WiFiLoggerAndGroupAreFoundConnectedEchoedAndLost()
        {
            Process Logger = StartStandIn("python3", "stubs/WiFiLogger/wifilogger.py");
            try
            {
                string List = TestPage.Exec("MiroriaLogger", "getLoggerList", "[]");
                string Details = TestPage.Json(TestPage.WaitFor(List, "\"loggerName\":\"WiFi Logger\""));
                // One list callback yields both the logger and a group entry.
                string Group = TestPage.Json(TestPage.WaitFor(List, "\"loggerTransport\":\"WiFiGroup\""));

                string Connect = ConnectAndEcho(Details);
                Logger.StandardInput.WriteLine("close");
                Logger.StandardInput.Flush();
                // After "close" the connect callback ends, carrying the logger's address.
                Assert.Contains("\"loggerAddress\":\"" + Address(Details) + "\"", TestPage.WaitFor(Connect, "],false);"));

                string GroupConnect = TestPage.Exec("MiroriaLogger", "connect", "[" + Group + "]");
                Assert.Contains("\"loggerAddress\":\"" + Address(Group) + "\"", TestPage.WaitFor(GroupConnect, "'true'"));
                // The group's disconnect answer is not awaited.
                TestPage.Exec("MiroriaLogger", "disconnect", "[\"" + Address(Group) + "\"]");
            }
            finally
            {
                // Closing stdin, then up to 5 s for the logger process to exit.
                Logger.StandardInput.Close();
                Logger.WaitForExit(5000);
            }
        }

        [Fact]
        public void AddProtocolNeedsServiceWriteAndNotifyCharacteristics()
        {
            // Write and notify may name the same characteristic; the second call lacks
            // writeCharacteristic and is refused.
            string Added = TestPage.Exec("MiroriaLogger", "addProtocol", "[{\"service\":\"0000FFE0-0000-1000-8000-00805F9B34FB\",\"writeCharacteristic\":\"FFE1\",\"notifyCharacteristic\":\"FFE1\"},\"oem\"]");
            Assert.Contains("[true]", TestPage.WaitFor(Added));
            string Refused = TestPage.Exec("MiroriaLogger", "addProtocol", "[{\"service\":\"0000FFF0-0000-1000-8000-00805F9B34FB\",\"notifyCharacteristic\":\"FFF1\"},\"oem\"]");
            Assert.Contains("[false]", TestPage.WaitFor(Refused));
        }

        [Fact]
        public void SendMessageToALoggerNotConnectedAnswersAnError()
        {
            // An address that was never connected answers with an error callback.
            string Send = TestPage.Exec("MiroriaLogger", "sendMessage", "[\"00:11:22:33:44:55\",\"AQID\"]");
            Assert.Contains("callbackError", TestPage.WaitFor(Send));
        }
    }
}
