/*
 * Gathers device and app facts once per session for serializing events. The session id is a new
 * braced GUID, while the device id and the Ica day number are saved in shared preferences, so they
 * stay the same across sessions. OS and app version, device model, screen and network type are
 * read at construction and never refreshed, so a network change during a session is not reflected.
 */
using System;
using System.Text;
using System.Runtime.CompilerServices;
using Android.Content;

using Android.OS;
using Android.Telephony;
using Android.Util;
using Android.Views;
using Android.Graphics;
using Android.Net;
using Android.Content.PM;
using Java.Interop;

namespace Microsoft.ApplicationInsights.Telemetry.Droid
{
    public class SessionData
    {
        /// <summary>
        /// In braced form, such as {xxxxxxxx-xxxx-...}. It names the session directory on disk, and
        /// the packet wrapper upper-cases it.
        /// </summary>
        public String SessionId { get; private set; }
        public String OSVersion { get; set; }
        public String ApplicationVersion{ get; set; }
        public String ScreenResolution{ get; set; }
        public String NetworkType{ get; set; }
        public String DeviceId{ get; set; }
        public String DeviceModel{ get; set; }
        public int Ica { get; set; }

        private const string UNKNOWN = "Unknown";
        private const string LOCAL_CACHE_DIR = "AppCache";
        private const string PREF_UNIQUE_ID = "PREF_UNIQUE_ID";
        private const string PREF_ICA_ID = "PREF_ICA_ID";
        const string OS_NAME = "Android";

        public SessionData(Context context)
        {
            this.SessionId = Guid.NewGuid().ToString("B");
            this.OSVersion = "Android " + Android.OS.Build.VERSION.Release;
            this.ApplicationVersion = GetApplicationVersion(context);
            this.DeviceId = GetDeviceId(context);
            this.DeviceModel = GetDeviceModel();
            this.ScreenResolution = GetScreenResolution(context);
            this.NetworkType = GetNetworkType(context);
            this.Ica = GetOrCreateIca(context);
        }


        /// <summary>
        /// Returns Unknown when there is no package manager or the package is not found.
        /// </summary>
        private static String GetApplicationVersion(Context context)
        {
            string versionName = UNKNOWN;
            PackageManager pm = context.PackageManager;
            if(pm != null)
            {
                try 
                {
                    var pInfo = pm.GetPackageInfo(context.PackageName, 0);
                    versionName = pInfo.VersionName;
                } catch (PackageManager.NameNotFoundException)
                {
                }
            }
            return versionName;
        }

        /// <summary>
        /// Synchronized on a static method locks the type, so two SessionData objects built at once
        /// cannot both create and save different ids. The three synchronized methods share this
        /// lock.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)] 
        private static String GetDeviceId(Context context)
        {
            var prefs = context.GetSharedPreferences(PREF_UNIQUE_ID, 0);
            string id = prefs.GetString(PREF_UNIQUE_ID, null);
            // An empty stored id is treated as missing and replaced.
            if (String.IsNullOrEmpty(id))
            {
                id = Guid.NewGuid().ToString();
                var prefEdit = prefs.Edit();
                prefEdit.PutString(PREF_UNIQUE_ID, id);
                prefEdit.Commit();
            }
            return id;
        }

       /// <summary>
       /// Avoids repeating the maker: with manufacturer "Acme", model "X1" gives "ACME X1" and
       /// model "Acme X1" gives "ACME X1". The check is case-sensitive, so model "acme X1" gives
       /// "ACME ACME X1".
       /// </summary>
       [MethodImpl(MethodImplOptions.Synchronized)]
        private static string GetDeviceModel()
        {
             String manufacturer = Android.OS.Build.Manufacturer;
             String model = Android.OS.Build.Model;
             if (model.StartsWith(manufacturer))
             {
                 return model.ToUpper();
             }
             else
             {
                 return (manufacturer + " " + model).ToUpper();
             }
        }



        [MethodImpl(MethodImplOptions.Synchronized)]
        private static int GetOrCreateIca(Context context)
        {
            var prefs = context.GetSharedPreferences(PREF_ICA_ID, 0);
            int id = prefs.GetInt(PREF_ICA_ID, 0);
            // 0 means no value is stored yet. After the first save the value never changes, so it
            // records the day of first use.
            if(id == 0)
            {
                // id doesn't remotely fit inside an int, so we bring the date down to days after 1/1/1980
                DateTime utcNow = DateTime.UtcNow;
                DateTime baseDate = new DateTime(1980,1,1);
                // Whole days only, with the fraction dropped; the subtraction ignores
                // DateTime.Kind, so the base date's unspecified kind does not matter.
                id = (utcNow - baseDate).Days;
                var prefEdit = prefs.Edit();
                prefEdit.PutInt(PREF_ICA_ID, id);
                prefEdit.Commit();
            }
            return id;
        }

        /// <summary>
        /// Builds width x height x bits per pixel, e.g. "1080x1920x32". The bits value comes from
        /// the fixed RGBA_8888 format.
        /// </summary>
        private static String GetScreenResolution(Context context)
        {
            var wm = context.GetSystemService(Context.WindowService).JavaCast<IWindowManager>();
            var displayMetrics = new DisplayMetrics();
            var display = wm.DefaultDisplay;
            display.GetMetrics(displayMetrics);
            var pixelFormat = new PixelFormat();
            PixelFormat.GetPixelFormatInfo(Format.Rgba8888, pixelFormat);
            return "" + displayMetrics.WidthPixels + "x" + displayMetrics.HeightPixels + "x" + pixelFormat.BitsPerPixel;
        }

     

        /// <summary>
        /// No active network gives "No". All mobile types map to "MB", and any unlisted type maps
        /// to "Ot".
        /// </summary>
        private static String GetNetworkType(Context context)
        {
            ConnectivityManager connectivityManager = context.GetSystemService(Context.ConnectivityService).JavaCast<ConnectivityManager>();
            NetworkInfo activeNetworkInfo = connectivityManager.ActiveNetworkInfo;
            if(activeNetworkInfo != null)
            {
                switch(activeNetworkInfo.Type)
                {
                    case ConnectivityType.Wifi:
                        return "WF";
                    case ConnectivityType.Ethernet:
                        return "Et";
                    case ConnectivityType.Mobile:
                    case ConnectivityType.MobileSupl:
                    case ConnectivityType.MobileDun:
                    case ConnectivityType.MobileHipri:
                        return "MB";
                    default:
                        return "Ot";
                }
            }
            return "No";
        }

       
    }
}
