/*
 * Turns text into a QR code PNG in a temporary folder and publishes the file's path through
 * PropertyChanged, with a delay so that rapid edits cause only one encode. Setting TextToEncode
 * calls Update, which restarts a one-shot 500 ms timer. When the timer fires, EncodeURL looks the
 * text up in a static cache and, on a miss, encodes it, writes a PNG with a GUID name and caches
 * the path. Each encode also starts a background cleanup that deletes files older than a day and
 * removes their cache entries.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Timers;
using System.Threading.Tasks;
using Gma.QrCodeNet.Encoding;
using Gma.QrCodeNet.Encoding.Windows.Render;
using System.Collections.Generic;
using System.Windows.Media;

namespace QRCodeEncoder
{
    public class QRCodeEncoder : INotifyPropertyChanged
    {
        #region Member

        private string m_strTempFolder;
        private string m_strURLToEncode;

        /// <summary>
        /// One-shot timer (AutoReset false), so each Start leads to at most one Elapsed; it runs on
        /// a thread-pool thread.
        /// </summary>
        private Timer m_RequestTimer;

        /// <summary>
        /// Set by Update and cleared in the Elapsed handler, so Update knows whether a pending
        /// countdown must be stopped before restarting.
        /// </summary>
        private bool m_bTimerStarted;

        #endregion

        #region Events

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged(String info)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }

        #endregion

        #region Properties

        private string m_strGeneratedQRCodePath = "";

        public string GeneratedQRCodePath
        {
            get { return m_strGeneratedQRCodePath; }
            // Only a real change raises the event. It is set from the timer thread, so listeners
            // are notified on that thread.
            set { if (m_strGeneratedQRCodePath != value) { m_strGeneratedQRCodePath = value; NotifyPropertyChanged("GeneratedQRCodePath"); } }
        }

        public string TextToEncode
        {
            get { return m_strURLToEncode; }
            // Update runs before the notification, so every distinct value restarts the delay. For
            // example, keystrokes 200 ms apart encode only once, 500 ms after the last one.
            set { if (m_strURLToEncode != value) { m_strURLToEncode = value; Update(); NotifyPropertyChanged("TextToEncode"); } }
        }

        public string TempFolder
        {
            get { return m_strTempFolder; }
            // If the folder cannot be created, the setter returns silently, keeping the old folder
            // and raising no notification.
            set
            {
                if (!Directory.Exists(value))
                {
                    try
                    {
                        Directory.CreateDirectory(value);
                    }
                    catch (Exception)
                    {
                        return;
                    }
                }

                m_strTempFolder = value;
                NotifyPropertyChanged("TempFolder");
            }
        }

        private static object _locker = new object(); 

        #endregion

        public QRCodeEncoder()
        {
            m_strTempFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Examplesoft",
                "QRCodeGenerator");

            m_RequestTimer = new Timer(500) { AutoReset = false };
            m_RequestTimer.Elapsed += m_RequestTimer_Elapsed;

            // Going through the property starts the timer, so the first code appears about 500 ms
            // after construction rather than during it.
            this.TextToEncode = "www.examplesoft.example";
        }

        private void m_RequestTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Cleared before encoding, so an edit made while the encode runs restarts the timer.
            m_bTimerStarted = false;
            // Empty or null text is never encoded, and the last published path stays.
            if (!String.IsNullOrEmpty(m_strURLToEncode))
                EncodeURL(m_strURLToEncode, false, false);
        }

        /// <summary>
        /// Static, so every instance shares it, guarded by the static _locker. Keyed by the text that
        /// is encoded, and maps it to the PNG path made for that text.
        /// </summary>
        private static Dictionary<string, string> _cacheMap = new Dictionary<string, string>();
        /// <summary>
        /// The encoded text and the cache key are both originalUrl. It is the input unless
        /// shortening replaces it with the service's response body.
        /// </summary>
        private void EncodeURL(string Url, bool UrlFormat = true, bool ShortenUrl = true)
        {
            //clean old files every time we try to encode an URL
            Task.Factory.StartNew(CleanOldTempFiles);
            string strFilePath = "";
            string originalUrl = Url;
            if (ShortenUrl)
            {
                // Any failure while shortening is swallowed, leaving originalUrl as the input
                // text.
                try
                {
                    if (UrlFormat && !Url.ToLower().StartsWith("http") && !Url.ToLower().StartsWith("ftp"))
                        Url = "http://" + Url;

                    var objWebRequest = System.Net.WebRequest.Create("http://tinyurl.com/api-create.php?url=" + Url);
                    var objWebResponse = objWebRequest.GetResponse();

                    using (System.IO.StreamReader sr = new System.IO.StreamReader(objWebResponse.GetResponseStream()))
                    {
                        originalUrl = sr.ReadToEnd();
                    }

                    if (originalUrl != null)
                    {
                        var strbUrl = new System.Text.StringBuilder(originalUrl);
                        strbUrl.Remove(0, 19);
                        strFilePath = strbUrl.ToString();
                    }

                }
                catch (Exception)
                {

                }
            }
            else
            {
                if (UrlFormat && !Url.ToLower().StartsWith("http") && !Url.ToLower().StartsWith("ftp"))
                    Url = "http://" + Url;

                strFilePath = Uri.EscapeDataString(Url);
            }

            // Recreates the folder in case it was removed after TempFolder was set; errors are
            // ignored here.
            if (!Directory.Exists(m_strTempFolder))
            {
                try
                {
                    Directory.CreateDirectory(m_strTempFolder);
                }
                catch (Exception)
                {
                }
            }

            string strCachedPath;
            // The lookup and the insert take the lock separately. Two concurrent encodes of the
            // same text can both miss and each write a file.
            lock (_locker)
            {
                _cacheMap.TryGetValue(originalUrl, out strCachedPath);
            }

            if (strCachedPath == null)
            {
                // A fresh GUID name keeps files from different texts or instances from colliding
                // in the shared folder.
                strFilePath = Path.Combine(m_strTempFolder, System.Guid.NewGuid() + ".png");

                var qrEncoder = new QrEncoder(Gma.QrCodeNet.Encoding.ErrorCorrectionLevel.H);
                QrCode qrCode;

                // When encoding fails, no file is written and nothing is cached or published, so
                // the previous path stays.
                if (qrEncoder.TryEncode(originalUrl, out qrCode))
                {
                    var renderer =
                        new WriteableBitmapRenderer(
                            new FixedModuleSize(5, QuietZoneModules.Two),
                            Colors.Black, Colors.White);
                    var wb =
                        new System.Windows.Media.Imaging.WriteableBitmap(
                            200, 200, 96, 96,
                            System.Windows.Media.PixelFormats.Gray8, null);
                    renderer.Draw(wb, qrCode.Matrix);
                    System.IO.FileStream stream = new System.IO.FileStream(strFilePath, System.IO.FileMode.OpenOrCreate);
                    renderer.WriteToStream(qrCode.Matrix, Gma.QrCodeNet.Encoding.Windows.Render.ImageFormatEnum.PNG, stream);
                    stream.Close();
                }
                else
                {
                    return;
                }

                lock (_locker)
                {
                    // On a race, the first path stored wins, and later encodes of that text reuse
                    // it.
                    if (!_cacheMap.ContainsKey(originalUrl))
                    {
                        _cacheMap.Add(originalUrl, strFilePath);
                    }
                }
            }
            else
            {
                strFilePath = strCachedPath;
            }

            // Raises a change notification only when the path differs, so a cache hit for the text
            // already shown is silent.
            this.GeneratedQRCodePath = strFilePath;
        }

        private void CleanOldTempFiles()
        {
            if (Directory.Exists(m_strTempFolder))
            {
                var dirInfo = new DirectoryInfo(m_strTempFolder);
                foreach (var file in dirInfo.EnumerateFiles())
                {
                    // A file counts as old once it was created more than 24 hours before now.
                    if (DateTime.Now.AddDays(-1) > file.CreationTime)
                    {
                        try
                        {
                            file.Delete();
                            KeyValuePair<string, string> kv;
                            lock (_locker)
                            {
                                // Matches by value, because the cache maps text to path; cached
                                // paths come from Path.Combine on the same folder, so they equal
                                // FullName.
                                kv = _cacheMap.FirstOrDefault(kvInner => kvInner.Value == file.FullName);
                                _cacheMap.Remove(kv.Key); 
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
        }        

        private void Update()
        {
            // Stopping first makes Start begin a full new 500 ms interval instead of continuing
            // the pending one.
            if (m_bTimerStarted)
                m_RequestTimer.Stop();
            m_RequestTimer.Start();
            m_bTimerStarted = true;            
        }
    }
}
