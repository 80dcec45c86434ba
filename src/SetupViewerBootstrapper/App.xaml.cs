/*
 * Starts the viewer installer. It can first remove older installed products, then picks a product
 * name from the operating system, and hands control to InstallerModel with a ProgressWindow. A
 * first argument of /X or -X, in any case, triggers the removals and is dropped. All other
 * arguments are joined by spaces and passed on to msiexec. Errors raised before the model starts
 * are shown in an ErrorWindow.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using Abacus.SetupBootstrapper;

namespace Abacus.SetupViewerBootstrapper
{
    public partial class App : Application
    {
        /// <summary>
        /// Returns 0 on success and writes the related product's code into productCode; index 0
        /// asks for the first related product.
        /// </summary>
        [SuppressMessage("Microsoft.Reliability", "CA2101:SpecifyMarshalingForPInvokeStringArguments", MessageId = "1", Justification = "I think this is right..."), DllImport("msi.dll", CharSet = CharSet.Auto)]
        private static extern int MsiEnumRelatedProducts(
            string upgradeCode,
            int reserved,
            int index,
            [Out] StringBuilder productCode);

        private static void Uninstall(string upgradeCode)
        {
            // A braced product code has 38 characters, plus one for the terminating null.
            StringBuilder sb = new StringBuilder(39);

            if (MsiEnumRelatedProducts(upgradeCode, 0, 0, sb) == 0)
            {
                // Only the first related product of each upgrade code is removed. WaitForExit
                // makes each removal finish before the next begins.
                Process.Start(new ProcessStartInfo("msiexec.exe", "/x " + sb + " /passive"))?.WaitForExit();
            }
        }

        private static string GetProductName()
        {
            // Rejects any major version of 5 or lower; OnStartup shows the message.
            if (Environment.OSVersion.Version.Major <= 5)
            {
                throw new InvalidOperationException("You need to run Windows 7 or later in order to install the Quanovel Viewer");
            }

            // These names must match Name attributes in the update feed.
            if (!Environment.Is64BitOperatingSystem)
            {
                return "QuanovelViewer2015";
            }

            return "QuanovelViewer.x64";
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            // Allow ReSharper to help us with parameter checking.
            // ReSharper disable AssignNullToNotNullAttribute
            base.OnStartup(e);
            // ReSharper restore AssignNullToNotNullAttribute

            string errorMessage;

            try
            {
                string userArgs;

                if (e.Args.Length >= 1)
                {
                    // Upper-casing lets "/x" and "-x" match as well.
                    string arg1 = e.Args[0].ToUpperInvariant();

                    if ((arg1 == "/X") || (arg1 == "-X"))
                    {
                        userArgs = string.Join(" ", e.Args.Skip(1));

                        // Uninstall any versions with different upgrade codes.
                        Uninstall("{A6DF97FF-2C89-4918-8654-5CA7A89E7ADA}");
                        Uninstall("{E39FA55E-DB46-49DB-925D-736175553935}");
                        Uninstall("{0B587D3F-BEAC-4D6C-B55F-E405A11C5198}");
                        Uninstall("{A86A7B74-955C-4655-99AD-DF5F9C594227}");
                    }
                    else
                    {
                        userArgs = string.Join(" ", e.Args);
                    }
                }
                else
                {
                    userArgs = string.Join(" ", e.Args);
                }

                // Start runs synchronously up to its first await, so the view is shown afterwards.
                // If GetProductName throws, Start is never called.
                InstallerModel model = new InstallerModel(GetProductName(), "Quanovel Viewer installation");
                var view = new ProgressWindow();

                model.Start(userArgs, view);
                view.DataContext = model;
                view.Show();

                // Skips the error window; from here on, Start reports its own errors.
                return;
            }
            catch (Win32Exception ex)
            {
                // Catches failures to launch msiexec for the removals above.
                errorMessage = "Could not start msiexec.exe. " + ex.Message;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
            }

            ErrorWindow errorWindow = new ErrorWindow();
            errorWindow.statusText.Text = errorMessage;
            errorWindow.Show();
        }
    }
}
