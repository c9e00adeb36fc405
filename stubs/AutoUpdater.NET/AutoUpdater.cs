// Stand-in for the Autoupdater.NET.Official package (not served here). It holds only what
// src/UpdateManager.cs calls: it reads the appcast XML at the given URL (<item><version/><url/></item>),
// compares its version with the running program's and raises CheckForUpdateEvent; DownloadUpdate
// fetches the file that the appcast names and starts it.
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Xml;

namespace AutoUpdaterDotNET
{
    public delegate void CheckForUpdateEventHandler(UpdateInfoEventArgs args);

    public static class AutoUpdater
    {
        public static bool RunUpdateAsAdmin = true;
        public static bool ReportErrors = false;
        public static event CheckForUpdateEventHandler CheckForUpdateEvent;

        private static NetworkCredential credenciales;

        /// <summary>
        /// Reads the appcast synchronously and raises CheckForUpdateEvent once with the result; any
        /// failure, a WebException from an unreachable server included, goes into Error.
        /// </summary>
        public static void Start(string appCast, NetworkCredential credentials)
        {
            credenciales = credentials;
            UpdateInfoEventArgs args = new UpdateInfoEventArgs();
            try
            {
                XmlDocument doc = new XmlDocument();
                using (Stream stream = Descargar(appCast))
                {
                    doc.Load(stream);
                }
                XmlNode item = doc.SelectSingleNode("item");
                args.CurrentVersion = item.SelectSingleNode("version").InnerText.Trim();
                args.DownloadURL = item.SelectSingleNode("url").InnerText.Trim();
                Version instalada = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version;
                args.IsUpdateAvailable = new Version(args.CurrentVersion) > instalada;
            }
            catch (Exception ex)
            {
                args.Error = ex;
            }
            CheckForUpdateEvent?.Invoke(args);
        }

        /// <summary>
        /// Downloads the update into the temporary folder and starts it, as administrator when
        /// RunUpdateAsAdmin is set. Returns false when either step fails.
        /// </summary>
        public static bool DownloadUpdate(UpdateInfoEventArgs args)
        {
            try
            {
                string fichero = Path.Combine(Path.GetTempPath(), Path.GetFileName(new Uri(args.DownloadURL).LocalPath));
                using (Stream stream = Descargar(args.DownloadURL))
                using (FileStream destino = File.Create(fichero))
                {
                    stream.CopyTo(destino);
                }
                ProcessStartInfo info = new ProcessStartInfo(fichero) { UseShellExecute = true };
                if (RunUpdateAsAdmin)
                {
                    info.Verb = "runas";
                }
                Process.Start(info);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static Stream Descargar(string url)
        {
#pragma warning disable SYSLIB0014 // FtpWebRequest is the client that .NET has for ftp:// URLs.
            WebRequest request = WebRequest.Create(url);
#pragma warning restore SYSLIB0014
            request.Credentials = credenciales;
            request.Timeout = 30000;
            MemoryStream copia = new MemoryStream();
            using (WebResponse response = request.GetResponse())
            using (Stream stream = response.GetResponseStream())
            {
                stream.CopyTo(copia);
            }
            copia.Position = 0;
            return copia;
        }
    }

    public class UpdateInfoEventArgs : EventArgs
    {
        public Exception Error { get; set; }
        public bool IsUpdateAvailable { get; set; }
        public string CurrentVersion { get; set; }
        public string DownloadURL { get; set; }
    }
}
