/*
 * Starts the application and reports usage. On startup it adds the install folder to the native
 * DLL search path and initializes the PDF extension library only if that succeeds. It then posts a
 * "start" event and shows the main window. Once that window first renders, it asks for the office
 * entitlement a single time. On exit it uninitializes the PDF library. do_stat gathers a per-user
 * machine ID from the registry, the OS string and the region code, posts them as JSON, and
 * discards any failure.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using System.Globalization;

namespace QuaroTro
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {       
        #region MyRegion
        /// <summary>
        /// Adds the given folder to the native DLL search path for this process and returns false
        /// on failure; SetLastError lets the Win32 error code be read afterwards.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool SetDllDirectory(string lpPathName);

        internal OfficeEntitlement? OfficeEntitlement { get; set; }
        #endregion

        /// <summary>
        /// The most recently started entitlement query, kept so that overlapping callers can share
        /// it.
        /// </summary>
        private Task<OfficeEntitlement?>? _entitlementRefresh;

        internal Task<OfficeEntitlement?> RefreshOfficeEntitlementAsync()
        {
            // If the stored task is still running, callers receive that same task instead of
            // starting a second query. A finished task, whether it succeeded, faulted or was
            // cancelled, is replaced by a fresh query, so two calls made before the first finishes
            // both await one request.
            Task<OfficeEntitlement?>? refresh = _entitlementRefresh;
            if (refresh is not null && !refresh.IsCompleted)
            {
                return _entitlementRefresh!;
            }

            _entitlementRefresh = refresh = QueryOfficeEntitlementAsync();
            return refresh;
        }

        /// <summary>
        /// The request is cancelled after 15 seconds; because of the awaited using declaration, the
        /// token source is disposed only after the call returns.
        /// </summary>
        private static async Task<OfficeEntitlement?> QueryOfficeEntitlementAsync()
        {
            using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(15));
            return await OfficeServerClient.Shared.GetEntitlementAsync(timeout.Token);
        }

        public const string AppName = "QuaroTro";
        public const string AppVersion = "26.12.04";
        public const string AppDate  = "2026.12.04";
        
        /// <summary>
        /// This is async void, so callers cannot await it, and the catch swallows every failure,
        /// including registry errors from GetMachineID, so reporting can never interrupt the
        /// caller.
        /// </summary>
        public async void do_stat(string action, string des)
        {
            try
            {                
                string machineid = GetMachineID();
                string os = GetOSVerStr(); ;
                string country = GetCountry();
                string version = AppVersion;

                {
                    var url = "https://stats.example/";
                    var apiName = "stat/QuaroTro";
                        

                    using var client = new HttpClient();
                    client.BaseAddress = new Uri(url);

                    string? jsonString = JsonSerializer.Serialize(new { version = version, action = action, machineid = machineid, os = os, country = country, des = des });
                    using var jsonContent = new StringContent(jsonString, System.Text.Encoding.UTF8, "application/json");

                    using HttpResponseMessage response = await client.PostAsync(apiName, jsonContent);
                    string responseString = await response.Content.ReadAsStringAsync();
                }
            }
            catch (Exception exc)
            {
                
            }
        }

        
        private void Init(object sender, StartupEventArgs e)
        {
            LocalizationManager.InitializeFromSystem();

            // For a single-file app, Assembly.Location is an empty string, which is why the base
            // directory is used as a fallback.
            string installfolder = Assembly.GetExecutingAssembly().Location;
            
            if (installfolder == "")
            {
                installfolder = System.AppContext.BaseDirectory; 
            }
            // GetDirectoryName removes the file name from an assembly path. A base directory such
            // as "C:\App\" ends in a separator, so it yields "C:\App".
            string? path = Path.GetDirectoryName(installfolder);
            if (path != null )
            {                
                bool bRet = SetDllDirectory(path);
                
                if (bRet == true)
                {
                    PdfiumExtendLib.init_pdf_extend();                    
                }
            }

            // This call is not awaited, so the stat post runs while the window opens.
            do_stat("start", "");

            MainWindow wnd = new MainWindow();
            this.MainWindow = wnd;
            // The entitlement query waits until the window has rendered, so it does not delay the
            // first display.
            wnd.ContentRendered += QueryFreeEntitlementOnStartup;
            wnd.Show();
        }

        private async void QueryFreeEntitlementOnStartup(object? sender, EventArgs e)
        {
            if (sender is Window wnd)
            {
                // Unsubscribing ensures the query runs only once, even if ContentRendered fires
                // again.
                wnd.ContentRendered -= QueryFreeEntitlementOnStartup;
            }

            try
            {
                await RefreshOfficeEntitlementAsync();
            }
            catch (Exception exc)
            {
                Trace.TraceWarning("Startup entitlement query failed ({0}).", exc.GetType().Name);
            }
        }

        private void UnInit(object sender, ExitEventArgs e) 
        {
            PdfiumExtendLib.uninit_pdf_extend();
        }
        
        /// <summary>
        /// Keeps the ID in the default value of HKCU\Software\QuaroTro\MachineID. The first call
        /// stores a new GUID there, and later calls return that same value. If the key exists but
        /// has no default value, a fixed fallback string is returned.
        /// </summary>
        public string GetMachineID()
        {
            // Each key opened or created here is released when the method returns.
            using RegistryKey software = Registry.CurrentUser.OpenSubKey("Software", true) ?? Registry.CurrentUser.CreateSubKey("Software");
            using RegistryKey calritra = software.OpenSubKey(AppName, true) ?? software.CreateSubKey(AppName);

            using RegistryKey? MachineID = calritra.OpenSubKey("MachineID", true);
            if ( MachineID == null )
            {
                using RegistryKey created = calritra.CreateSubKey("MachineID");
                var machineid = Guid.NewGuid().ToString();
                created.SetValue(null, machineid);
                
                return machineid;
            }

            return MachineID.GetValue(null)?.ToString() ?? "calritra-9999999999999999999";
        }
        private string GetOSVerStr()
        {
            var os = Environment.OSVersion;
            if (Environment.Is64BitOperatingSystem)
                return os.ToString() + "  64bit";
            else
                return os.ToString() + "  32bit";
        }

        private string GetCountry()
        {
            return RegionInfo.CurrentRegion.TwoLetterISORegionName;
        }
        
    }
}
