/*
 * Downloads an installer package named by a remote XML update feed and launches msiexec on it,
 * reporting progress through properties that raise PropertyChanged. Start fetches the feed and
 * picks the Product element whose Name attribute matches the product name given to the
 * constructor. DownloadUrl then saves that product's PackageUrl file into a new folder under the
 * temp path. Start builds msiexec arguments from the local file, an optional patch URL, the
 * package's base URL and the caller's arguments. FileSize, FilePosition and TaskDescription change
 * as this runs, so a bound view can show progress. Failures are shown in an ErrorWindow, and the
 * view passed to Start is then closed whether or not an error occurred.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Xml.Linq;

namespace Abacus.SetupBootstrapper
{
    public class InstallerModel : INotifyPropertyChanged
    {
        private readonly string m_productName;

        /// <summary>
        /// Raised when a property on this object has a new value.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The update check namepace.
        /// </summary>
        private static readonly XNamespace UpdateNs = XNamespace.Get("http://schemas.updates.example/2009/update");

        /// <summary>
        /// Running count of bytes written by DownloadUrl.
        /// </summary>
        private int m_filePosition;
        /// <summary>
        /// Starts at 100 until DownloadUrl sets it from the response's content length.
        /// </summary>
        private int m_fileSize = 100;
        private string m_taskDescription = "Initializing...";

        /// <summary>
        /// productName must equal a feed Product's Name attribute exactly, using ordinal
        /// comparison.
        /// </summary>
        public InstallerModel(string productName, string title)
        {
            Title = title;
            m_productName = productName;
        }

        public string Title { get; }

        /// <summary>
        /// Starts the download and installation procedure.
        /// </summary>
        /// <param name="additionalParameters">Additional command line parameters sent to msiexec.exe.</param>
        /// <param name="view">The view.</param>
        public async void Start(string additionalParameters, Window view)
        {
            // Start is async void, so the caller regains control at the first await and nothing is
            // rethrown to it. Every failure is caught below as errorText, which stays null on
            // success and decides whether the error window appears.
            string errorText = null;

            try
            {
                // If SSL 3 is among the enabled protocols, the whole set is replaced by TLS 1.0 to
                // 1.2; otherwise the current setting is kept.
                if ((ServicePointManager.SecurityProtocol & SecurityProtocolType.Ssl3) != 0)
                {
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                }

                // Makes the system proxy, carrying the logged-on user's credentials, the default
                // for WebRequest-based calls such as those in DownloadUrl.
                IWebProxy proxy = WebRequest.GetSystemWebProxy();
                proxy.Credentials = CredentialCache.DefaultCredentials;
                WebRequest.DefaultWebProxy = proxy;

                TaskDescription = "Loading configuration...";

                // The load runs on a thread-pool thread. ConfigureAwait(true) resumes on the
                // calling UI thread, which later property changes and view.Close rely on.
                XDocument doc = await Task.Run(() => XDocument.Load("https://app1.updates.example/app/UpdateChecker")).
                  ConfigureAwait(true);

                // The root must be an Update element. Products are scanned in document order, and
                // the first exact match wins. A Product without a Name attribute throws if it is
                // reached before a match.
                XElement product = doc
                  .ElementOrThrow(UpdateNs + "Update")
                  .Elements(UpdateNs + "Product")
                  .FirstOrDefault(el => m_productName.Equals((string)el.AttributeOrThrow(UpdateNs + "Name"), StringComparison.Ordinal));

                if (product == null)
                {
                    throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture, "Update check failed, update element for product {0} was not found.", m_productName));
                }

                string packageUrl = (string)product.ElementOrThrow(UpdateNs + "PackageUrl");
                int pos = packageUrl.LastIndexOf("/", StringComparison.Ordinal);
                if (pos <= 0)
                {
                    throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture, "Update check failed; cannot parse URL '{0}'.", packageUrl));
                }

                string fileName = packageUrl.Substring(pos + 1);
                string basePath = packageUrl.Substring(0, pos);

                TaskDescription = "Loading installation script...";

                string msiFile = await DownloadUrl(packageUrl, fileName)
                  .ConfigureAwait(true);

                // The local path is quoted, so spaces in the temp path stay inside one argument,
                // giving /i "C:\...\setup.msi".
                StringBuilder parameters = new StringBuilder("/i \"");
                parameters.Append(msiFile);
                parameters.Append('"');

                // The Patch element is optional, but once present it must contain PatchUrl.
                XElement patch = product.Element(UpdateNs + "Patch");

                if (patch != null)
                {
                    string patchUrl = (string)patch.ElementOrThrow(UpdateNs + "PatchUrl");

                    parameters.Append(" PATCH=\"");
                    // Quotes become %22 so they cannot end the quoted property value early.
                    parameters.Append(patchUrl?.Replace("\"", "%22"));
                    parameters.Append('"');
                }

                parameters.Append(" MBSOURCEURL=\"");
                parameters.Append(basePath.Replace("\"", "%22"));
                parameters.Append('"');

                // Caller arguments go last, appended without changes.
                if (!string.IsNullOrWhiteSpace(additionalParameters))
                {
                    parameters.Append(' ');
                    parameters.Append(additionalParameters);
                }

                ProcessStartInfo info = new ProcessStartInfo("msiexec.exe", parameters.ToString());

                TaskDescription = "Launching installation script...";

                // msiexec is not awaited; the view closes while it runs. A Win32Exception from
                // here lands in the first catch.
                Process.Start(info);
            }
            catch (Win32Exception ex)
            {
                errorText = "Could not start msiexec.exe. " + ex.Message;
            }
            catch (Exception ex)
            {
                errorText = ex.Message;
            }

            if (!string.IsNullOrEmpty(errorText))
            {
                ErrorWindow errorWindow = new ErrorWindow();
                errorWindow.statusText.Text = errorText;
                errorWindow.Show();
            }

            view.Close();
        }

        /// <summary>
        /// CallerMemberName supplies the calling setter's property name.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private async Task<string> DownloadUrl(string url, string fileName)
        {
            string tempFolder = GetQuanovelTempFolder();

            if (!File.Exists(tempFolder))
            {
                Directory.CreateDirectory(tempFolder);
            }

            // Each download gets its own subfolder, named by a 32-hex-digit GUID in "N" format, so
            // runs do not share a folder and the file keeps its original name.
            string tempDirectory = Path.Combine(tempFolder, Guid.NewGuid().ToString("N", CultureInfo.InvariantCulture));
            Directory.CreateDirectory(tempDirectory);

            string tempFile = Path.Combine(tempDirectory, fileName);
            using (FileStream fileStream = new FileStream(tempFile, FileMode.OpenOrCreate, FileAccess.Write))
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "GET";
                using (HttpWebResponse response = (HttpWebResponse)await request.GetResponseAsync()
                  .ConfigureAwait(true))
                {
                    // The cast to int takes the server's length as is, and FileSize is set before
                    // any bytes are read.
                    FileSize = (int)response.ContentLength;

                    using (Stream responseStream = response.GetResponseStream())
                    {
                        // Reads 16 KB at a time. Each write advances FilePosition, which raises
                        // PropertyChanged on the UI thread.
                        byte[] buffer = new byte[16384];

                        while (true)
                        {
                            int bytesRead = await responseStream.ReadAsync(buffer, 0, buffer.Length)
                              .ConfigureAwait(true);
                            // A read returns 0 only at end of stream.
                            if (bytesRead == 0)
                                break;

                            await fileStream.WriteAsync(buffer, 0, bytesRead)
                              .ConfigureAwait(true);
                            FilePosition += bytesRead;
                        }
                    }
                }

                fileStream.Close();
            }

            // Returns the full local path, for example under %TEMP%\Quanovel\<guid>\.
            return tempFile;
        }

        /// <summary>
        /// Like FilePosition and TaskDescription, this setter raises PropertyChanged only when the
        /// value actually changes.
        /// </summary>
        public int FileSize
        {
            get => m_fileSize;
            set
            {
                if (m_fileSize != value)
                {
                    m_fileSize = value;
                    OnPropertyChanged();
                }
            }
        }

        public int FilePosition
        {
            get => m_filePosition;
            set
            {
                if (m_filePosition != value)
                {
                    m_filePosition = value;
                    OnPropertyChanged();
                }
            }
        }

        public string TaskDescription
        {
            get => m_taskDescription;
            set
            {
                if (m_taskDescription != value)
                {
                    m_taskDescription = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Gets the name of the quanovel temporary folder.
        /// </summary>
        /// <returns>The path to the quanovel temporary folder.</returns>
        private static string GetQuanovelTempFolder()
        {
            return Path.Combine(Path.GetTempPath(), "Quanovel");
        }
    }
}
