// Stand-in for the Android platform, the device that this library runs on. It holds only the
// types and members that src/ calls; the device's own values (build strings, display size, the
// active network, the installed packages) are plain settable members with ordinary defaults.
using System;
using System.Collections.Generic;
using Android.Content.PM;
using Android.Net;
using Android.Util;
using Android.Views;
using Java.IO;

namespace Android.App { }
namespace Android.Runtime { }
namespace Android.Widget { }
namespace Android.Telephony { }
namespace Android.Content.Res { }
namespace Android.Hardware { }

namespace Android.OS
{
    public class Environment
    {
    }

    public static class Build
    {
        /// <summary>
        /// These are settable here so tests can vary the device, whereas on Android the build
        /// values are fixed for the device.
        /// </summary>
        public static string Manufacturer { get; set; } = "Generic";
        public static string Model { get; set; } = "Generic Phone";

        public static class VERSION
        {
            public static string Release { get; set; } = "14";
        }
    }
}

namespace Android.Content
{
    public class Context
    {
        public const string WindowService = "window";
        public const string ConnectivityService = "connectivity";
        private readonly Dictionary<string, ISharedPreferences> mPreferences = new Dictionary<string, ISharedPreferences>();

        public File CacheDir { get; set; }
        public string PackageName { get; set; } = "com.example.app";
        public PackageManager PackageManager { get; set; } = new PackageManager();
        public WindowManager WindowManager { get; set; } = new WindowManager();
        public ConnectivityManager ConnectivityManager { get; set; } = new ConnectivityManager();

        /// <summary>
        /// One in-memory store per name; the mode is not used.
        /// </summary>
        public ISharedPreferences GetSharedPreferences(string name, int mode)
        {
            ISharedPreferences prefs;
            if (!this.mPreferences.TryGetValue(name, out prefs))
            {
                prefs = new SharedPreferences();
                this.mPreferences.Add(name, prefs);
            }
            return prefs;
        }

        public object GetSystemService(string name)
        {
            switch (name)
            {
                case WindowService:
                    return this.WindowManager;
                case ConnectivityService:
                    return this.ConnectivityManager;
                default:
                    return null;
            }
        }
    }

    public interface ISharedPreferences
    {
        string GetString(string key, string defValue);
        int GetInt(string key, int defValue);
        ISharedPreferencesEditor Edit();
    }

    public interface ISharedPreferencesEditor
    {
        ISharedPreferencesEditor PutString(string key, string value);
        ISharedPreferencesEditor PutInt(string key, int value);
        bool Commit();
    }

    /// <summary>
    /// The store is its own editor: a Put writes at once, so Commit has nothing left to do.
    /// </summary>
    internal class SharedPreferences : ISharedPreferences, ISharedPreferencesEditor
    {
        private readonly Dictionary<string, object> mValues = new Dictionary<string, object>();

        public string GetString(string key, string defValue)
        {
            object value;
            return this.mValues.TryGetValue(key, out value) ? (string)value : defValue;
        }

        public int GetInt(string key, int defValue)
        {
            object value;
            return this.mValues.TryGetValue(key, out value) ? (int)value : defValue;
        }

        public ISharedPreferencesEditor Edit()
        {
            return this;
        }

        public ISharedPreferencesEditor PutString(string key, string value)
        {
            // A Put is seen by readers at once, unlike Android, where an editor's changes become
            // visible only after Commit or Apply.
            this.mValues[key] = value;
            return this;
        }

        public ISharedPreferencesEditor PutInt(string key, int value)
        {
            this.mValues[key] = value;
            return this;
        }

        public bool Commit()
        {
            return true;
        }
    }
}

namespace Android.Content.PM
{
    public class PackageManager
    {
        /// <summary>
        /// The packages that the device has, by name, with their version names.
        /// </summary>
        public IDictionary<string, string> InstalledPackages { get; } = new Dictionary<string, string>();

        public PackageInfo GetPackageInfo(string packageName, int flags)
        {
            // The flags are ignored and only VersionName is filled in, whereas Android fills
            // PackageInfo according to the flags.
            string versionName;
            if (!this.InstalledPackages.TryGetValue(packageName, out versionName))
            {
                throw new NameNotFoundException();
            }
            return new PackageInfo { VersionName = versionName };
        }

        public class NameNotFoundException : Exception
        {
        }
    }

    public class PackageInfo
    {
        public string VersionName { get; set; }
    }
}

namespace Android.Views
{
    public interface IWindowManager
    {
        Display DefaultDisplay { get; }
    }

    public class WindowManager : IWindowManager
    {
        public Display DefaultDisplay { get; set; } = new Display();
    }

    public class Display
    {
        public int WidthPixels { get; set; } = 1080;
        public int HeightPixels { get; set; } = 1920;

        public void GetMetrics(DisplayMetrics outMetrics)
        {
            outMetrics.WidthPixels = this.WidthPixels;
            outMetrics.HeightPixels = this.HeightPixels;
        }
    }
}

namespace Android.Util
{
    public class DisplayMetrics
    {
        public int WidthPixels { get; set; }
        public int HeightPixels { get; set; }
    }
}

namespace Android.Graphics
{
    public enum Format
    {
        Rgba8888 = 1
    }

    public class PixelFormat
    {
        public int BitsPerPixel { get; set; }

        /// <summary>
        /// Rgba8888, the only format here, has four 8-bit channels.
        /// </summary>
        public static void GetPixelFormatInfo(Format format, PixelFormat info)
        {
            // The format argument is ignored and every format gets 32 bits, whereas Android
            // reports the bits of the format asked for.
            info.BitsPerPixel = 32;
        }
    }
}

namespace Android.Net
{
    /// <summary>
    /// Only some of Android's network types are declared here, though the values shown match
    /// Android's.
    /// </summary>
    public enum ConnectivityType
    {
        Mobile = 0,
        Wifi = 1,
        MobileSupl = 3,
        MobileDun = 4,
        MobileHipri = 5,
        Bluetooth = 7,
        Ethernet = 9
    }

    public class ConnectivityManager
    {
        /// <summary>
        /// Null when the device has no active network.
        /// </summary>
        public NetworkInfo ActiveNetworkInfo { get; set; } = new NetworkInfo { Type = ConnectivityType.Wifi };
    }

    public class NetworkInfo
    {
        public ConnectivityType Type { get; set; }
    }
}
