/*
 * Bridges a web view to native Windows file handling and a software update check. Each public
 * lowercase method takes a callback id and a JSON argument string, does its work, and answers
 * through CordovaWebView success or error calls. The work covers open and save dialogs, files in a
 * per-user local data folder, pictograms in a subfolder of it, and read-only files under the
 * application's www folder. Updates run asynchronously through WebClient events: a redirect fetch
 * yields a manifest address, the manifest is downloaded and compared with the caller's version,
 * and a later request downloads a zip, extracts it and starts an installer. Pending callback ids
 * live in _Callbacks under fixed keys, and _DownloadStage tells the shared completion and timeout
 * handlers which reply to send.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml;
using System.Management; 
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;

namespace CordovaApp.Windows
{
    /// <summary>
    /// Module registered under the name passed to the base constructor. Every reply goes out
    /// through the static CordovaWebView calls, so none of these methods returns data directly.
    /// </summary>
    public sealed class MiroriaFileManager : CordovaModule
    {
        /// <summary>
        /// Maps the fixed keys below to pending callback ids. Entries for the manifest, update and
        /// cancel keys are removed when their final reply goes out, which makes a second reply on
        /// the same key a no-op. The file entry is overwritten by each registerFileHandler and kept
        /// for later openDoubleClick calls.
        /// </summary>
        private ConcurrentDictionary<string, string> _Callbacks;
        private Form _TheForm;
        private const string FILE_CALLBACK = "fileCallback";
        private const string MANIFEST_CALLBACK = "manifestCallback";
        private const string SWUPDATE_CALLBACK = "swUpdateCallback";
        private const string SWCANCEL_CALLBACK = "swCancelCallback";
        /// <summary>
        /// Read from app settings on every access. If the key is missing the value is null, new Uri
        /// in GetRedirect throws, and its catch turns that into a manifest error.
        /// </summary>
        private static string REDIRECT_URL { get { return System.Configuration.ConfigurationManager.AppSettings["RedirectUrl"]; } }
        private const string DEV_SW_MANIFEST_URL = "https://downloads-dev.example/software/es2release.xml";

        /// <summary>
        /// Milliseconds passed to StartTimeout. ProgressChanged restarts the timer on every
        /// progress event, so these limit the silence between events, not the length of a whole
        /// download.
        /// </summary>
        private const int REDIRECT_TIMEOUT = 15000;
        private const int MANIFEST_TIMEOUT = 15000;
        private const int UPDATE_TIMEOUT = 15000;
        
        /// <summary>
        /// Tells DownloadFileComplete and TimeoutTick which reply to send. Error is set after a
        /// timeout fires, and Cancelled is set by cancelUpdate.
        /// </summary>
        private enum DownLoadObject
        {
            Manifest = 0,
            Installer,
            Error,
            Cancelled
        };
        /// <summary>
        /// Starts at Manifest (0). GetRedirect does not set it, so during the redirect fetch it
        /// keeps whatever value the previous download left.
        /// </summary>
        private DownLoadObject _DownloadStage;

        /// <summary>
        /// Replaced by every InitWebClient call, so cancelUpdate always acts on the most recently
        /// started download.
        /// </summary>
        private WebClient _Client;
        /// <summary>
        /// Temp file from the latest CreateTempFile. ProcessManifest and ProcessInstaller rename it
        /// by extension before they read it.
        /// </summary>
        private string _TempFile;
        private Version _CurrentVersion;
        private System.Threading.Timer _TimeoutTimer;
        /// <summary>
        /// Filled by GetVersionNumber so that ProcessManifest can read the URL node from the same
        /// parsed document.
        /// </summary>
        private XmlDocument _Manifest;
        /// <summary>
        /// When true, DownloadDataComplete ignores the redirect response and uses the fixed
        /// development manifest address instead.
        /// </summary>
        private bool _IsDevChannel;

        /// <summary>
        /// Replies through the error callback with "false" whatever the options are.
        /// </summary>
        public void isPlatformSandboxed(string callbackId, string options)
        {
            CordovaWebView.callbackError(callbackId, false, "false");
        }

        public MiroriaFileManager() : base("MiroriaFileManager")
        {
            _Callbacks = new ConcurrentDictionary<string, string>();
            _TheForm = null;
        }

        /// <summary>
        /// Builds a file-dialog filter where each extension supplies a description and a pattern,
        /// both "*.ext", joined by "|" with a ";" at the end. For ["txt","csv"]: i=0 gives
        /// "*.txt|*.txt|", i=1 appends "*.csv|*.csv;". An empty array gives "".
        /// </summary>
        private string BuildFilterString(string[] Extensions)
        {
            string filter = "";

            for (int i = 0; i < Extensions.Length; i++)
            {
                filter = filter + "*." + Extensions[i] + "|" + "*." + Extensions[i];
                if (i == Extensions.Length - 1)
                {
                    filter += ";";
                }
                else
                {
                    filter += "|";
                }
            }
            return filter;
        }

        // args: JSON Array? Extentions
        public void openNativeFile(string callbackId, string args)
        {
            // args is a JSON array of string arrays. The first holds the extensions, and an
            // optional second holds one "true" or "false" string. Boolean.Parse throws on any
            // other text, and nothing here catches it.
            List<string[]> arg = this.GetJsonSerializer().Deserialize<List<string[]>>(args);
            string[] Extentions = arg[0];
            bool ReadAsBinary = false;
            if (arg.Count > 1)
            {
                string[] asReadBinary = arg[1];
                if (asReadBinary != null)
                {
                    ReadAsBinary = Boolean.Parse(asReadBinary[0]);
                }
            }

            string Filename;
            // Cancelling or closing the dialog sends the same error reply as a missing file.
            if (ShowOpenDialog(Extentions, out Filename) != DialogResult.OK)
            {
                FileOpenError(callbackId);
                return;
            }


            if (!File.Exists(Filename))
            {
                FileOpenError(callbackId);
                return;
            }

            string result = "";
            // Text mode replies with a JSON object of filename and contents. Binary mode sends the
            // raw bytes through cordovaByteArraySuccess.
            if (!ReadAsBinary)
            {
                string data = ReadFile(Filename);

                Dictionary<string, string> FileData = new Dictionary<string, string>();
                // NOTE: Filename has full path and webview js expects just the filename.
                FileData.Add("filename", System.IO.Path.GetFileName(Filename));
                FileData.Add("contents", data);

                result = this.GetJsonSerializer().Serialize(FileData);

                CordovaWebView.cordovaSuccess(callbackId, true, result);
            }
            else
            {
                byte[] binaryData = ReadBinary(Filename);
                CordovaWebView.cordovaByteArraySuccess(callbackId, false, binaryData);
            }

        }

        /// <summary>
        /// Filename stays "" unless the user confirms, so the out value is defined on every path.
        /// </summary>
        private DialogResult ShowOpenDialog(string[] Extensions, out string Filename)
        {
            Filename = "";

            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Multiselect = false;
            dlg.AddExtension = true;
            string filter = this.BuildFilterString(Extensions);

            dlg.Filter = filter;

            DialogResult userResult = dlg.ShowDialog();
            if (userResult == DialogResult.OK)
            {
                Filename = dlg.FileName;
            }
            return userResult;
        }

        /// <summary>
        /// Rebuilds the text line by line and appends Environment.NewLine after every line. Line
        /// endings therefore become CRLF, and a final newline is added even when the file had none.
        /// Any read exception returns "", so callers cannot tell an unreadable file from an empty
        /// one.
        /// </summary>
        private string ReadFile(string Filename)
        {
            StringBuilder sb = new StringBuilder();
            try
            {
                string line;
                using (StreamReader sr = new StreamReader(Filename))
                {
                    while ((line = sr.ReadLine()) != null)
                    {
                        sb.Append(line + Environment.NewLine);
                    }
                }
            }
            catch
            {
                return "";
            }
            return sb.ToString();
        }

        private byte[] ReadBinary(string Filename)
        {
            return File.ReadAllBytes(Filename);
        }

        private void FileOpenError(string callbackId)
        {
            CordovaWebView.callbackError(callbackId, false, "false");
        }

        // args: Data, Extentions
        public void saveNativeFile(string callbackId, string args)
        {
            try
            {
                // Expected layout is [data, unused, extensions]; arg[1] is never read. A bad cast
                // or a short array is caught below and reported as a save error.
                List<object> arg = this.GetJsonSerializer().Deserialize<List<object>>(args);

                string Data = (string)arg[0];
                object[] Extentions = (object[])arg[2];

                string[] extentionArray = new string[Extentions.Length];
                for (int i = 0; i < Extentions.Length; i++)
                {
                    extentionArray[i] = (string)Extentions[i];
                }

                string Filename;
                if (ShowSaveDialog(extentionArray, out Filename) != DialogResult.OK)
                {
                    FileSaveError(callbackId);
                    return;
                }

                if (!WriteFile(Data, Filename))
                {
                    FileSaveError(callbackId);
                    return;
                }
                CordovaWebView.cordovaSuccess(callbackId, false, "true");
            }
            catch (Exception)
            {
                FileSaveError(callbackId);
            }
        }

        private DialogResult ShowSaveDialog(string[] Extensions, out string Filename)
        {
            Filename = "";

            SaveFileDialog dlg = new SaveFileDialog();
            string filter = this.BuildFilterString(Extensions);
            dlg.Filter = filter;
            dlg.AddExtension = true;
            DialogResult userResult = dlg.ShowDialog();
            if (userResult == DialogResult.OK)
            {
                Filename = dlg.FileName;
            }
            return userResult;
        }

        /// <summary>
        /// Overwrites any existing file (append is false) using Encoding.UTF8, which writes a
        /// byte-order mark at the start. Returns false instead of throwing on any I/O error.
        /// </summary>
        private bool WriteFile(string Data, string Filename)
        {
            try
            {
                using (StreamWriter sw = new StreamWriter(Filename, false, Encoding.UTF8))
                {
                    sw.Write(Data);
                }
            }
            catch
            {
                return false;
            }
            return true;
        }

        private void FileSaveError(string callbackId)
        {
            CordovaWebView.callbackError(callbackId, false, "false");
        }

        // *********************************************************************
        // args: EventType
        public void registerFileHandler(string callbackId, string args)
        {
            // keep callback for "double-click" events
            _Callbacks[FILE_CALLBACK] = callbackId;
            string UserFile = CordovaWebView.userFile;
            JavaScriptSerializer js = this.GetJsonSerializer();

            if (UserFile != null)
            {
                string Filename = UserFile;
                if (!File.Exists(Filename))
                {
                    FileOpenError(callbackId);
                    return;
                }

                string data = ReadFile(Filename);

                Dictionary<string, string> FileData = new Dictionary<string, string>();
                // NOTE: Filename has full path and webview js expects just the filename.
                string Onlyfilename = System.IO.Path.GetFileName(Filename);
                FileData.Add("filename", Onlyfilename);
                FileData.Add("contents", data);

                string result = this.GetJsonSerializer().Serialize(FileData);

                CordovaWebView.cordovaSuccess(callbackId, true, result);
            }
        }

        // *********************************************************************
        // args: EventType
        public void unregisterFileHandler(string callbackId, string args)
        {
            string origCallbackId;
            if (_Callbacks.TryGetValue(FILE_CALLBACK, out origCallbackId))
            {
                CordovaWebView.cordovaSuccess(origCallbackId, false, "");
            }
            CordovaWebView.cordovaSuccess(callbackId, false, "");
        }

        // *********************************************************************
        public void pageSetup(string callbackId, string args)
        {
            CordovaWebView.pageSetup();
            CordovaWebView.cordovaSuccess(callbackId, true, "");
        }

        // *********************************************************************
        public void print(string callbackId, string args)
        {
            CordovaWebView.print();
            CordovaWebView.cordovaSuccess(callbackId, true, "");
        }

        // *********************************************************************
        public void getLocalFileList(string callbackId, string args)
        {
            // Directory.GetFiles lists only top-level files, so the Pictograms subfolder and its
            // contents never appear. An empty folder serializes as "[]".
            string[] files = Directory.GetFiles(GetLocalFileDirectory());


            int i = 0;
            // Each entry is a one-key object {"name": file name}, so the reply is a JSON array of
            // such objects.
            Dictionary<string, string>[] FileEntries = new Dictionary<string, string>[files.Length];
            foreach (string f in files)
            {
                string filename = System.IO.Path.GetFileName(f);

                Dictionary<string, string> FileEntry = new Dictionary<string, string>();
                FileEntry.Add("name", filename);

                FileEntries[i++] = FileEntry;
            }
            string result = this.GetJsonSerializer().Serialize(FileEntries);
            CordovaWebView.cordovaSuccess(callbackId, true, result);
        }

        // args: Filename
        public void openLocalFile(string callbackId, string args)
        {
            // args is [filename]. The name is resolved inside the local data folder, and the reply
            // has the same filename/contents shape as openNativeFile.
            List<object> arg = this.GetJsonSerializer().Deserialize<List<object>>(args);

            string Filename = (string)arg[0];

            string Filepath = System.IO.Path.Combine(GetLocalFileDirectory(), Filename);
            if (File.Exists(Filepath))
            {
                string data = ReadFile(Filepath);

                Dictionary<string, string> FileData = new Dictionary<string, string>();
                FileData.Add("filename", Filename);
                FileData.Add("contents", data);

                string result = this.GetJsonSerializer().Serialize(FileData);

                CordovaWebView.cordovaSuccess(callbackId, true, result);
            }
            else
            {
                CordovaWebView.callbackError(callbackId, false, "false");
            }
        }

        // args: Filename
        public void saveLocalFile(string callbackId, string args)
        {
            List<object> arg = this.GetJsonSerializer().Deserialize<List<object>>(args);
            // Argument order is data first, then filename. This is the reverse of what the comment
            // above suggests.
            string Filename = (string)arg[1];
            string Data = (string)arg[0];

            string Filepath = System.IO.Path.Combine(GetLocalFileDirectory(), Filename);

            if (WriteFile(Data, Filepath))
            {
                CordovaWebView.cordovaSuccess(callbackId, true, "true");
            }
            else
            {
                CordovaWebView.callbackError(callbackId, false, "false");
            }
        }

        // args: Filename
        public void deleteLocalFile(string callbackId, string args)
        {
            List<object> arg = this.GetJsonSerializer().Deserialize<List<object>>(args);

            string Filename = (string)arg[0];

            string Filepath = System.IO.Path.Combine(GetLocalFileDirectory(), Filename);
            if (File.Exists(Filepath))
            {
                File.Delete(Filepath);
                CordovaWebView.cordovaSuccess(callbackId, true, "true");
            }
            else
            {
                CordovaWebView.callbackError(callbackId, false, "false");
            }
        }

        public void deleteAllLocalFiles(string callbackId, string args)
        {
            // Deletes top-level files only. The Pictograms subfolder and its files are left in
            // place.
            string[] files = Directory.GetFiles(GetLocalFileDirectory());

            foreach (string filename in files)
            {
                File.Delete(filename);
            }

            CordovaWebView.cordovaSuccess(callbackId, true, "true");
        }

        // args: Filename
        public void localFileExists(string callbackId, string args)
        {
            // Both outcomes go through the success callback, and only the "true"/"false" text
            // differs.
            List<object> arg = this.GetJsonSerializer().Deserialize<List<object>>(args);

            string Filename = (string)arg[0];

            string Filepath = System.IO.Path.Combine(GetLocalFileDirectory(), Filename);
            if (File.Exists(Filepath))
            {
                CordovaWebView.cordovaSuccess(callbackId, false, "true");
            }
            else
            {
                // No - not "error": just not success.
                CordovaWebView.cordovaSuccess(callbackId, false, "false");
            }
        }

        /// <summary>
        /// Per-user local application data plus a fixed subfolder, created on demand. Every
        /// local-file method calls this, so the folder exists before any read, write or listing.
        /// </summary>
        private string GetLocalFileDirectory()
        {
            string home = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string result = System.IO.Path.Combine(home, "EasySense2");

            if (!Directory.Exists(result))
            {
                Directory.CreateDirectory(result);
            }

            return result;
        }

        /// <summary>
        /// Subfolder of the local data folder. Creating it here also creates the parent folder
        /// through GetLocalFileDirectory.
        /// </summary>
        private string GetPictogramDirectory()
        {
            string home = GetLocalFileDirectory();
            string result = System.IO.Path.Combine(home, "Pictograms");
            if (!Directory.Exists(result))
            {
                Directory.CreateDirectory(result);
            }
            return result;
        }

        public void setRightToLeft(string callbackId, string args)
        {
            // arg[0] must be a JSON boolean, otherwise the cast throws.
            List<object> arg = this.GetJsonSerializer().Deserialize<List<object>>(args);

            bool Enabled = (bool)arg[0];

            // Find the form used by webview
            if (_TheForm == null)
            {
                FormCollection forms = Application.OpenForms;
                if (forms.Count == 0)
                {
                    CordovaWebView.callbackError(callbackId, false, "false");
                }
                else
                {
                    _TheForm = forms[0];
                }
            }

            // Set the RTL state.
            if (_TheForm != null)
            {
                _TheForm.RightToLeft = Enabled ? RightToLeft.Yes : RightToLeft.No;
                _TheForm.RightToLeftLayout = Enabled;
                CordovaWebView.cordovaSuccess(callbackId, false, "true");
            }
        }

        /// <summary>
        /// A non-empty arg[0] reads that name from the local data folder with no dialog. An empty
        /// name shows an open dialog filtered by the extensions in arg[1], which is read only on
        /// that path.
        /// </summary>
        public void openBinaryFile(string callbackId, string args)
        {
            // arg[0] - Filename
            // args[1] - Array of Extentions
            List<object> arg = this.GetJsonSerializer().Deserialize<List<object>>(args);
            string Filename = (string)arg[0];

            byte[] binaryData;

            if (Filename.Length > 0)
            {
                // just open this file and return the data...
                string Filepath = System.IO.Path.Combine(GetLocalFileDirectory(), Filename);
                if (File.Exists(Filepath))
                {
                    binaryData = File.ReadAllBytes(Filepath);

                    CordovaWebView.cordovaByteArraySuccess(callbackId, false, binaryData);
                }
                else
                {
                    FileOpenError(callbackId);
                }
            }
            else
            {
                object[] Extentions = (object[])arg[1];
                string[] extensionsArray = new string[Extentions.Length];
                for (int i = 0; i < Extentions.Length; i++)
                {
                    extensionsArray[i] = (string)Extentions[i];
                }

                if (ShowOpenDialog(extensionsArray, out Filename) != DialogResult.OK)
                {
                    FileOpenError(callbackId);
                    return;
                }

                if (!File.Exists(Filename))
                {
                    FileOpenError(callbackId);
                    return;
                }

                binaryData = File.ReadAllBytes(Filename);

                CordovaWebView.cordovaByteArraySuccess(callbackId, false, binaryData);
            }
        }

        public void saveBinaryFile(string callbackId, string args)
        {
            // arg[0] - [optional] Filename: if not empty it is used and relative to local storage
            // args[1] - Array of Extentions
            // args[2] - base64 encoded binary data
            List<object> arg = this.GetJsonSerializer().Deserialize<List<object>>(args);

            // Filename in arg[0] and base64 data in arg[2] are both required. arg[1] holds the
            // extensions and is read only when a dialog is needed.
            string Filename = (string)arg[0];
            string base64 = (string)arg[2];

            // convert from encoded string to byte[]
            byte[] data = CordovaWebView.getByteArrayFromBase64(0, base64);

            if (Filename.Length > 0)
            {
                string Filepath = System.IO.Path.Combine(GetLocalFileDirectory(), Filename);

                // WriteAllBytes replaces any existing file. Exceptions from this method are not
                // caught here.
                File.WriteAllBytes(Filepath, data);

                CordovaWebView.cordovaSuccess(callbackId, false, "true");
            }
            else
            {
                object[] Extentions = (object[])arg[1];
                string[] extensionsArray = new string[Extentions.Length];
                for (int i = 0; i < Extentions.Length; i++)
                {
                    extensionsArray[i] = (string)Extentions[i];
                }

                if (ShowSaveDialog(extensionsArray, out Filename) != DialogResult.OK)
                {
                    FileSaveError(callbackId);
                    return;
                }

                File.WriteAllBytes(Filename, data);

                CordovaWebView.cordovaSuccess(callbackId, false, "true");
            }
        }

        public void openFirmwareFile(string callbackId, string args)
        {
            List<object> arg = this.GetJsonSerializer().Deserialize<List<object>>(args);
            string Filename = (string)arg[0];
            Filename = Filename.Replace("/", "\\");

            // arg[1] must be a JSON boolean choosing raw bytes or text.
            bool asBinary = (bool)arg[1];

            string FullPath = System.IO.Path.Combine(System.IO.Path.Combine(Application.StartupPath, "www"), Filename);

            byte[] binaryData;
            String textData;

            if (asBinary)
            {
                if (!File.Exists(FullPath))
                {
                    CordovaWebView.callbackError(callbackId, false, "false");
                    return;
                }

                // Just open this file and return the data...
                binaryData = File.ReadAllBytes(FullPath);
                CordovaWebView.cordovaByteArraySuccess(callbackId, false, binaryData);
            }
            else
            {
                if (!File.Exists(FullPath))
                {
                    CordovaWebView.callbackError(callbackId, false, "false");
                    return;
                }
                textData = ReadFile(FullPath);

                // Text is serialized as a JSON string literal, quoted and escaped, not wrapped in
                // a filename/contents object.
                string result = this.GetJsonSerializer().Serialize(textData);

                CordovaWebView.cordovaSuccess(callbackId, true, result);
            }
        }

        private JavaScriptSerializer GetJsonSerializer()
        {
            JavaScriptSerializer js = new JavaScriptSerializer();
            // Raises the serializer's default length limit, because file contents and byte arrays
            // can exceed it in both directions.
            js.MaxJsonLength = int.MaxValue;

            return js;
        }

        /// <summary>
        /// Called by the host with a full path and answers on the callback stored by
        /// registerFileHandler. If that method never ran, the indexer throws KeyNotFoundException.
        /// A missing file produces no reply at all.
        /// </summary>
        public void openDoubleClick(string Filename)
        {
            if (File.Exists(Filename))
            {
                string data = ReadFile(Filename);

                Dictionary<string, string> FileData = new Dictionary<string, string>();
                FileData.Add("filename", System.IO.Path.GetFileName(Filename));
                FileData.Add("contents", data);

                string result = this.GetJsonSerializer().Serialize(FileData);

                CordovaWebView.cordovaSuccess(_Callbacks[FILE_CALLBACK], true, result);
            }
        }

        // args: Filename, Pictogram
        public void storePictogram(string callbackId, string args)
        {
            // args is a string array [filename, data URL]. The regex takes everything after the
            // first comma as base64, so "data:image/png;base64,AAAA" gives type "png;base64" and
            // data "AAAA". Convert.FromBase64String throws on invalid text, and nothing here
            // catches it.
            string[] arg = this.GetJsonSerializer().Deserialize<string[]>(args);
            string Filename = arg[0];
            string pictogram = arg[1];

            Match m = Regex.Match(pictogram, @"data:image/(?<type>.+?),(?<data>.+)");
            string base64 = m.Groups["data"].Value;
            byte[] buffer = Convert.FromBase64String(base64);
            string home = GetPictogramDirectory();
            string Filepath = System.IO.Path.Combine(home, Filename);
            System.IO.File.WriteAllBytes(Filepath, buffer);

            CordovaWebView.cordovaSuccess(callbackId, false, "true");
        }

        public void loadAllPictograms(string callbackId, string args)
        {
            string[] files = Directory.GetFiles(GetPictogramDirectory());
            int i = 0;
            // Each element is a one-key dictionary mapping the file name to its bytes, and the
            // whole array is sent as one JSON reply.
            Dictionary<string, byte[]>[] result = new Dictionary<string, byte[]>[files.Length];
            foreach (string f in files)
            {
                string filename = System.IO.Path.GetFileName(f);

                byte[] data = ReadBinary(f);

                Dictionary<string, byte[]> FileData = new Dictionary<string, byte[]>();
                // NOTE: Filename has full path and webview js expects just the filename.
                FileData.Add(filename, data);

                result[i++] = FileData;
            }
            string json = this.GetJsonSerializer().Serialize(result);
            CordovaWebView.cordovaSuccess(callbackId, true, json);
        }

        // Filename
        public void loadPictogram(string callbackId, string args)
        {
            string[] arg = this.GetJsonSerializer().Deserialize<string[]>(args);
            string Filename = arg[0];

            string home = GetPictogramDirectory();
            string Filepath = System.IO.Path.Combine(home, Filename);

            if (File.Exists(Filepath))
            {
                byte[] data = ReadBinary(Filepath);
                CordovaWebView.cordovaByteArraySuccess(callbackId, false, data);
            }
            else
            {
                CordovaWebView.callbackError(callbackId, false, "false");
            }
        }

        public void checkForUpdate(string callbackId, string args)
        {
            // args is [current version string, dev-channel flag]. The callback is stored before
            // any work starts, so every later path answers through ManifestSuccess or
            // ManifestError.
            List<object> arg = this.GetJsonSerializer().Deserialize<List<object>>(args);
            string ThisVersion = (string)arg[0];
            _IsDevChannel = (bool)arg[1];
            _Callbacks[MANIFEST_CALLBACK] = callbackId;

            _CurrentVersion = GetCurrentVersion(ThisVersion);
            // If parsing fails, ManifestError answers and removes the callback. GetRedirect still
            // runs, but its later replies find no callback and send nothing.
            if (_CurrentVersion == null)
            {
                ManifestError();
            }

            GetRedirect();
        }

        /// <summary>
        /// Version.TryParse needs two to four numeric parts: "1.2.3" parses, while "1" or "v1.2"
        /// returns null.
        /// </summary>
        private Version GetCurrentVersion(string ThisVersion)
        {
            try
            {
                Version theVersion = null;
                if (!Version.TryParse(ThisVersion, out theVersion))
                {
                    return null;
                }
                return theVersion;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Starts the first step of the check by fetching the redirect body as bytes.
        /// DownloadDataComplete takes over when the fetch finishes, and a throw before that becomes
        /// a manifest error.
        /// </summary>
        private void GetRedirect()
        {
            try
            {
                this.InitWebClient();
                this.StartTimeout(REDIRECT_TIMEOUT);
                _Client.DownloadDataAsync(new Uri(REDIRECT_URL));
            }

            catch
            {
                ManifestError();
            }
        }

        /// <summary>
        /// Clears any earlier manifest and downloads into a fresh temp file. The stage is set to
        /// Manifest so DownloadFileComplete routes the result to ProcessManifest.
        /// </summary>
        private void GetManifest(string ManifestURL)
        {
            try
            {
                _Manifest = null;
                // Create a temporary file for the manifest download
                _TempFile = CreateTempFile();
                if (_TempFile != string.Empty)
                {
                    this.InitWebClient();
                    _DownloadStage = DownLoadObject.Manifest;
                    this.StartTimeout(MANIFEST_TIMEOUT);
                    _Client.DownloadFileAsync(new Uri(ManifestURL), _TempFile);
                }
                else
                {
                    ManifestError();
                }
            }
            catch
            {
                ManifestError();
            }
        }

        /// <summary>
        /// Creates a new client for each download. The -= before each += on a fresh instance
        /// removes nothing, so each handler ends up attached exactly once.
        /// </summary>
        private void InitWebClient()
        {
            // Set up the web client
            _Client = new WebClient();
            _Client.DownloadDataCompleted -= this.DownloadDataComplete;
            _Client.DownloadDataCompleted += this.DownloadDataComplete;
            _Client.DownloadFileCompleted -= this.DownloadFileComplete;
            _Client.DownloadFileCompleted += this.DownloadFileComplete;
            _Client.DownloadProgressChanged -= this.ProgressChanged;
            _Client.DownloadProgressChanged += this.ProgressChanged;
        }

        private void StartTimeout(int Period)
        {
            // One-shot timer: the period is Timeout.Infinite, so TimeoutTick fires at most once
            // per StartTimeout.
            _TimeoutTimer = new System.Threading.Timer(TimeoutTick, null, Period, Timeout.Infinite);
        }

        /// <summary>
        /// Disposing the timer stops a pending TimeoutTick. The field is not cleared, so a later
        /// call disposes the same timer again.
        /// </summary>
        private void StopTimeout()
        {
            if (_TimeoutTimer != null)
            {
                _TimeoutTimer.Dispose();
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread. The download is not cancelled, and the stage becomes Error
        /// so that its eventual completion reaches the Error case. There, each error reply goes out
        /// only if its callback is still registered.
        /// </summary>
        private void TimeoutTick(object state)
        {
            if (_DownloadStage != DownLoadObject.Installer)
            {
                ManifestError();
            }
            else
            {
                SwUpdateError();
            }
            _DownloadStage = DownLoadObject.Error;
        }

        /// <summary>
        /// Shared handler for the redirect fetch, which is the only DownloadDataAsync call here.
        /// </summary>
        private void DownloadDataComplete(object sender, DownloadDataCompletedEventArgs e)
        {
            this.StopTimeout();
            if (!e.Cancelled && e.Error == null)
            {
                // download successful
                byte[] result = e.Result;
                // The redirect body, decoded as UTF-8, is used directly as the manifest address
                // and passed to GetManifest.
                string ManifestFilePath = System.Text.Encoding.UTF8.GetString(result);
                if (_IsDevChannel)
                {
                    ManifestFilePath = DEV_SW_MANIFEST_URL;
                }
                GetManifest(ManifestFilePath);
            }
            else
            {
                ManifestError();
            }
        }

        /// <summary>
        /// Handles both the manifest and the installer downloads. Because all four stages share it,
        /// each setter of _DownloadStage must set the stage before starting or cancelling a
        /// download.
        /// </summary>
        private void DownloadFileComplete(object sender, AsyncCompletedEventArgs e)
        {
            this.StopTimeout();
            switch (_DownloadStage)
            {
                case DownLoadObject.Manifest:
                    // The manifest has been downloaded
                    if (!e.Cancelled && e.Error == null)
                    {
                        // download successful
                        ProcessManifest();
                    }
                    else
                    {
                        ManifestError();
                    }
                    break;

                case DownLoadObject.Installer:
                    // The installer has been downloaded
                    if (!e.Cancelled && e.Error == null)
                    {
                        // download successful
                        ProcessInstaller();
                    }
                    else
                    {
                        SwUpdateError();
                    }
                    break;

                // Sends both error replies. Only the callback that is still registered actually
                // answers, so whichever flow is active gets its error.
                case DownLoadObject.Error:
                    // Failed end point - to gracefully end the abort button.
                    ManifestError();
                    SwUpdateError();
                    break;

                // Answers the cancel request with success. The update callback is not removed
                // here.
                case DownLoadObject.Cancelled:
                    // Nothing to report when cancelling.
                    SwCancel();
                    break;
            }
        }

        /// <summary>
        /// Renames the temp file to .xml, then compares versions. For example, current 1.2.3
        /// against manifest version "1.2" with build "4" gives 1.2.4, so IsNewer is true and
        /// updateAvailable is "true". A missing URL node throws, and the catch reports a manifest
        /// error.
        /// </summary>
        private void ProcessManifest()
        {
            try
            {
                string ManifestFile = ChangeExtentionTo(_TempFile, "xml");
                if (ManifestFile != string.Empty)
                {
                    Version NewVersion;
                    if(GetVersionNumber(ManifestFile, out NewVersion))
                    {
                        bool IsNewer = NewVersion.CompareTo(_CurrentVersion) > 0;

                        // bool.ToString gives "True" or "False", so lowering it yields the
                        // JSON-style "true" or "false" the web view receives.
                        string UpdateReady = (IsNewer).ToString().ToLower();

                        string UpdateVersion = NewVersion.ToString();

                        string UpdateURL = _Manifest.DocumentElement.SelectSingleNode("URL").FirstChild.Value;

                        ManifestSuccess(UpdateReady, UpdateVersion, UpdateURL);
                    }
                    else
                    {
                        ManifestError();
                    }
                }
                else
                {
                    ManifestError();
                }
            }
            catch
            {
                ManifestError();
            }
        }

        private bool GetVersionNumber(string Filename, out Version NewVersion)
        {
            NewVersion = null;
            try
            {
                _Manifest = ReadManifest(Filename);
                if (_Manifest != null)
                {
                    string NewVersionName = _Manifest.DocumentElement.SelectSingleNode("version").FirstChild.Value;
                    string NewVersionBuild = _Manifest.DocumentElement.SelectSingleNode("build").FirstChild.Value;
                    if (NewVersionName == null || NewVersionBuild == null)
                    {
                        return false;
                    }        

                    if(!Version.TryParse(NewVersionName +  "." + NewVersionBuild, out NewVersion))
                    {
                        return false;
                    }

                    return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns null when the file is missing or fails to parse. XmlResolver is null so no
        /// external resources are fetched while loading.
        /// </summary>
        private XmlDocument ReadManifest(string Filename)
        {
            XmlDocument manifestDoc = null;
            try
            {
                if (File.Exists(Filename))
                {
                    manifestDoc = new XmlDocument();
                    manifestDoc.XmlResolver = null;
                    manifestDoc.Load(Filename);
                }
                return manifestDoc;
            }
            catch
            {
                return null;
            }
        }

        // args: True/False
        public void ManifestSuccess(string UpdateAvailable, string UpdateVersion, string UpdateURL)
        {
            Dictionary<string, string> FileData = new Dictionary<string, string>();
            FileData.Add("updateAvailable", UpdateAvailable);
            FileData.Add("updateVersion", UpdateVersion);
            FileData.Add("updateURL", UpdateURL);

            string callbackId = null;
            if (_Callbacks.TryRemove(MANIFEST_CALLBACK, out callbackId))
            {
                string  result = this.GetJsonSerializer().Serialize(FileData);

                CordovaWebView.cordovaSuccess(callbackId, false, result);
            }
        }

        public void ManifestError()
        {
            string callbackId = null;
            if (_Callbacks.TryRemove(MANIFEST_CALLBACK, out callbackId))
            {
                CordovaWebView.callbackError(callbackId, false, "false");
            }
        }

        public void performUpdate (string callbackId, string args)
        {
            List<object> arg = this.GetJsonSerializer().Deserialize<List<object>>(args);
            // args is [update URL]. The update callback is stored first, so every failure below
            // can answer it through SwUpdateError.
            string UpdateURL = (string)arg[0];

            _Callbacks[SWUPDATE_CALLBACK] = callbackId;
            _TempFile = CreateTempFile();

            if (_TempFile != string.Empty && UpdateURL != string.Empty)
            {
                this.InitWebClient();
                // Stage must be Installer before the download starts, so that the completion and
                // the timeout report through the update callback.
                _DownloadStage = DownLoadObject.Installer;
                this.StartTimeout(UPDATE_TIMEOUT);
                _Client.DownloadFileAsync(new Uri(UpdateURL), _TempFile);
            }
            else
            {
                SwUpdateError();
            }
        }

        /// <summary>
        /// Attached to every client, so it also runs during the manifest download, where it
        /// restarts the timer with the update timeout. Percent replies go out only while an update
        /// callback is registered.
        /// </summary>
        private void ProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            StopTimeout();
            Dictionary<string, string> FileData = new Dictionary<string, string>();

            string progressPercent = e.ProgressPercentage.ToString();

            FileData.Add("updatePercent", progressPercent);

            string callbackId = null;
            if (_Callbacks.TryGetValue(SWUPDATE_CALLBACK, out callbackId))
            {
                string result = this.GetJsonSerializer().Serialize(FileData);

                CordovaWebView.cordovaSuccess(callbackId, true, result);
            }

            StartTimeout(UPDATE_TIMEOUT);
        }

        /// <summary>
        /// Renames the download to .zip, extracts it into a unique folder, and starts the installer
        /// from there. It passes two quoted arguments: the .msi path in that folder and this
        /// assembly's location. On success no reply is sent, and the update callback stays
        /// registered.
        /// </summary>
        private void ProcessInstaller()
        {
            try
            {
                string ZipFile = ChangeExtentionTo(_TempFile, "zip");
                if (ZipFile != string.Empty)
                {
                    string ExtractedPath = ExtractZip(ZipFile);
                    if (ExtractedPath != string.Empty)
                    {
                        // Run the ES2 installer
                        string Installer = "ES2Installer.exe";
                        Installer = Path.Combine(ExtractedPath, Installer);

                        var MSIPath = "\"" + Path.Combine(ExtractedPath, "EasySense2.msi") + "\"";
                        var AppPath = "\"" + Assembly.GetExecutingAssembly().Location + "\"";
                        var Arguments = MSIPath + " " + AppPath;

                        SpawnProcess(Installer, Arguments);
                    }
                    else
                    {
                        SwUpdateError();
                    }
                }
                else
                {
                    SwUpdateError();
                }
            }
            catch (Exception)
            {
                SwUpdateError();
            }
        }

        /// <summary>
        /// Starts the executable only if it exists. FileName holds just its name without extension,
        /// and the working directory is set to its folder. A missing file or a start failure
        /// reports through SwUpdateError.
        /// </summary>
        private void SpawnProcess(string Filename, string Arguments)
        {
            try
            {
                if (File.Exists(Filename))
                {
                    Process SpawnedProcess = new Process();
                    SpawnedProcess.StartInfo.FileName = Path.GetFileNameWithoutExtension(Filename);
                    string dir = Path.GetDirectoryName(Filename);
                    SpawnedProcess.StartInfo.WorkingDirectory = dir;
                    if (Arguments != null)
                    {
                        SpawnedProcess.StartInfo.Arguments = Arguments;
                    }
                    SpawnedProcess.Start();
                }
                else
                {
                    SwUpdateError();
                }
            }
            catch (Exception)
            {
                SwUpdateError();
            }
        }

        public void SwUpdateError()
        {
            string callbackId = null;
            if (_Callbacks.TryRemove(SWUPDATE_CALLBACK, out callbackId))
            {
                CordovaWebView.callbackError(callbackId, false, "false");
            }
        }

        /// <summary>
        /// The stage is set to Cancelled before CancelAsync, so the resulting completion event
        /// reaches the Cancelled case and answers this callback.
        /// </summary>
        public void cancelUpdate(string callbackId, string args)
        {
            _Callbacks[SWCANCEL_CALLBACK] = callbackId;
            _DownloadStage = DownLoadObject.Cancelled;
            _Client.CancelAsync();
        }

        public void SwCancel()
        {
            string callbackId = null;
            if (_Callbacks.TryRemove(SWCANCEL_CALLBACK, out callbackId))
            {
                CordovaWebView.cordovaSuccess(callbackId, false, "true");
            }
        }

        /// <summary>
        /// Path.GetTempFileName creates a unique zero-byte file in the user's temp folder.
        /// Returning "" on failure lets callers test for it instead of catching.
        /// </summary>
        private string CreateTempFile()
        {
            try
            {
                string tempFile = Path.GetTempFileName();
                FileInfo fi = new FileInfo(tempFile);

                fi.Attributes = FileAttributes.Temporary;

                return tempFile;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Renames the file in place, so "tmp1A2B.tmp" becomes "tmp1A2B.xml" in the same folder.
        /// Returns "" if the file is gone or the move throws, for example when the target name
        /// already exists.
        /// </summary>
        private string ChangeExtentionTo(string Filename, string Extension)
        {
            string NewPath = string.Empty;
            try
            {
                if (File.Exists(Filename))
                {
                    NewPath = Path.ChangeExtension(Filename, Extension);
                    File.Move(Filename, NewPath);
                }

                return NewPath;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Extracts into a folder next to the zip named with a new GUID plus a fixed suffix. Any
        /// existing folder of that name is deleted first, since ExtractToDirectory throws when a
        /// file it would write already exists. Returns "" on any failure.
        /// </summary>
        private string ExtractZip (string Filename)
        {
            string ExtractPath = string.Empty;
            try
            {
                if (File.Exists(Filename))
                {
                    string tempRoot = Path.GetDirectoryName(Filename);
                    var uniqueName = Guid.NewGuid().ToString() + "Es2Update";
                    tempRoot = Path.Combine(tempRoot, uniqueName);

                    if (Directory.Exists(tempRoot))
                    {
                        Directory.Delete(tempRoot, true);
                    }

                    ZipFile.ExtractToDirectory(Filename, tempRoot);
                    ExtractPath = tempRoot;
                }
                return ExtractPath;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
    }
}
