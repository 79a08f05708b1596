// Stand-in for Mono.Android: the Android, Java and Org.Apache types that the app names, run on .NET
// with the app's manifest, layouts and assets read from the output folder.
using System.Net;
using System.Xml.Linq;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Webkit;
using Android.Widget;

namespace Android.Runtime
{
    public enum JniHandleOwnership { DoNotTransfer }
    public static class ResourceIdManager { public static void UpdateIdValues() { } }
}

namespace Android.OS
{
    public class Bundle : Dictionary<string, object> { }
    public enum BuildVersionCodes { JellyBean = 16, Lollipop = 21 }
    /// <summary>
    /// SdkInt is fixed at Lollipop (21) here, whatever the machine; on Android it is the device's
    /// API level.
    /// </summary>
    public static class Build { public static class VERSION { public static BuildVersionCodes SdkInt => BuildVersionCodes.Lollipop; } }
}

namespace Android.Content
{
    public class Intent { }

    public class Context
    {
        internal static readonly string Root = AppContext.BaseDirectory;
        public AssetManager Assets { get; } = new AssetManager();
        static readonly string Package = XDocument.Load(Path.Combine(Root, "Properties", "AndroidManifest.xml")).Root.Attribute("package").Value;
        public string PackageName => Package;
        /// <summary>
        /// Lies under the machine's temp folder here; Android gives a cache folder private to the
        /// app.
        /// </summary>
        public Java.IO.File CacheDir => new Java.IO.File(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), PackageName, "cache")).FullName);
        /// <summary>
        /// Runs the new activity's whole start before returning; Android's StartActivity only
        /// queues the start and returns at once.
        /// </summary>
        public void StartActivity(Type type) => Android.App.Activity.Launch(type, null);
    }
}

namespace Android.Content.PM
{
    [Flags] public enum ConfigChanges { Orientation = 128, ScreenSize = 1024 }
    public enum ScreenOrientation { Portrait = 1 }
}

namespace Android.Content.Res
{
    public class AssetManager
    {
        static string Dir(string path) => Path.Combine(Context.Root, "Assets", path);
        public string[] List(string path) => Directory.GetFiles(Dir(path)).Select(Path.GetFileName).ToArray();
        public Stream Open(string fileName) => File.OpenRead(Dir(fileName));
    }
}

namespace Android.Graphics
{
    public class Bitmap { }
    public struct Color { public int Value; public static Color Argb(int a, int r, int g, int b) => new Color { Value = a << 24 | r << 16 | g << 8 | b }; }
}

namespace Android.Net
{
    public class Uri
    {
        readonly System.Uri uri;
        public Uri(string uriString) => uri = new System.Uri(uriString);
        public string Scheme => uri.Scheme;
        public string Authority => uri.Authority;
        public string Path => uri.AbsolutePath;
    }
}

namespace Android.Views
{
    public enum ViewStates { Visible = 0, Gone = 8 }
    public enum WindowFeatures { NoTitle = 1 }
    [Flags] public enum WindowManagerFlags { Fullscreen = 1024 }

    public class Window
    {
        public WindowManagerFlags Flags;
        public List<WindowFeatures> Features = new();
        public void AddFlags(WindowManagerFlags flags) => Flags |= flags;
        /// <summary>
        /// Always answers true and never throws; Android's Window.RequestFeature throws an
        /// AndroidRuntimeException once content has been added.
        /// </summary>
        public bool RequestFeature(WindowFeatures featureId) { Features.Add(featureId); return true; }
    }

    public class View
    {
        public Context Context { get; internal set; }
        public ViewStates Visibility { get; set; }
        public Android.Graphics.Color Background { get; private set; }
        public void SetBackgroundColor(Android.Graphics.Color color) => Background = color;
    }
}

namespace Android.Widget
{
    public class ProgressBar : View { }
    public class TextView : View { }
}

namespace Android.App
{
    public enum Result { Canceled = 0, Ok = -1 }

    public class ActivityAttribute : Attribute
    {
        public string Label, Icon;
        public bool MainLauncher;
        public ConfigChanges ConfigurationChanges;
        public ScreenOrientation ScreenOrientation;
    }

    public class ApplicationAttribute : Attribute { }

    public class Application : Context
    {
        internal static readonly List<IActivityLifecycleCallbacks> Callbacks = new();
        public Application(IntPtr javaReference, JniHandleOwnership transfer) { }
        public virtual void OnCreate() { }
        public virtual void OnTerminate() { }
        public void RegisterActivityLifecycleCallbacks(IActivityLifecycleCallbacks callback) => Callbacks.Add(callback);
        public void UnregisterActivityLifecycleCallbacks(IActivityLifecycleCallbacks callback) => Callbacks.Remove(callback);

        public interface IActivityLifecycleCallbacks
        {
            void OnActivityCreated(Activity activity, Bundle savedInstanceState);
            void OnActivityDestroyed(Activity activity);
            void OnActivityPaused(Activity activity);
            void OnActivityResumed(Activity activity);
            void OnActivitySaveInstanceState(Activity activity, Bundle outState);
            void OnActivityStarted(Activity activity);
            void OnActivityStopped(Activity activity);
        }
    }

    public class Activity : Context
    {
        readonly Dictionary<int, View> views = new();
        public Window Window { get; } = new Window();

        static void Report(Action<Application.IActivityLifecycleCallbacks> callback) => Application.Callbacks.ToList().ForEach(callback);

        // Android's start of an activity: created (with the state kept by Recreate), started, restored, resumed.
        internal static void Launch(Type type, Bundle state)
        {
            var activity = (Activity)Activator.CreateInstance(type);
            activity.OnCreate(state);
            Report(c => c.OnActivityStarted(activity));
            if (state != null) activity.OnRestoreInstanceState(state);
            Report(c => c.OnActivityResumed(activity));
        }

        public void Recreate()
        {
            var state = new Bundle();
            // Only the registered callbacks are told here; Android also calls the activity's own
            // OnPause, OnStop and OnDestroy, which this stub does not define.
            Report(c => c.OnActivityPaused(this));
            Report(c => c.OnActivityStopped(this));
            OnSaveInstanceState(state);
            Report(c => c.OnActivitySaveInstanceState(this, state));
            Report(c => c.OnActivityDestroyed(this));
            Launch(GetType(), state);
        }

        protected internal virtual void OnCreate(Bundle savedInstanceState) => Report(c => c.OnActivityCreated(this, savedInstanceState));
        protected internal virtual void OnActivityResult(int requestCode, Result resultCode, Intent data) { }
        protected internal virtual void OnSaveInstanceState(Bundle outState) { }
        protected internal virtual void OnRestoreInstanceState(Bundle savedInstanceState) { }
        /// <summary>
        /// Does nothing here; Android's default OnBackPressed finishes the activity.
        /// </summary>
        public virtual void OnBackPressed() { }
        public bool RequestWindowFeature(WindowFeatures featureId) => Window.RequestFeature(featureId);
        public T FindViewById<T>(int id) where T : View => views.TryGetValue(id, out var view) ? (T)view : null;

        // Inflates Resources/layout/NAME.axml, NAME being the field of the app's Resource.Layout with that value.
        public void SetContentView(int layoutResID)
        {
            Type Resource(string kind) => GetType().Assembly.GetTypes().First(t => t.FullName.EndsWith(".Resource+" + kind));
            var ids = Resource("Id");
            var name = Resource("Layout").GetFields().First(f => (int)f.GetValue(null) == layoutResID).Name;
            XNamespace android = "http://schemas.android.com/apk/res/android";
            foreach (var element in XDocument.Load(Path.Combine(Root, "Resources", "layout", name + ".axml")).Descendants())
            {
                var id = (string)element.Attribute(android + "id");
                if (id == null) continue;
                View view = element.Name.LocalName switch { "WebView" => new WebView(), "ProgressBar" => new ProgressBar(), "TextView" => new TextView(), _ => new View() };
                view.Context = this;
                views[(int)ids.GetField(id.Substring("@+id/".Length)).GetValue(null)] = view;
            }
        }
    }
}

namespace Java.IO
{
    public class File
    {
        public File(string path) => AbsolutePath = path;
        public string AbsolutePath { get; }
    }
}

namespace Java.Net
{
    public class URL
    {
        readonly string spec;
        public URL(string spec) => this.spec = spec;
        public URLConnection OpenConnection() => new URLConnection(spec);
    }

    public class URLConnection
    {
        readonly WebClient web = new();
        readonly string url;
        internal URLConnection(string url) => this.url = url;
        public void SetRequestProperty(string key, string value) => web.Headers[key] = value;
        public Stream InputStream => web.OpenRead(url);
    }
}

namespace Org.Apache.Http.Util
{
    public static class EncodingUtils
    {
        // The data in the given charset, or in the default one (UTF-8) where the charset is unknown.
        public static byte[] GetBytes(string data, string charset)
        {
            try { return System.Text.Encoding.GetEncoding(charset).GetBytes(data); }
            catch (ArgumentException) { return System.Text.Encoding.UTF8.GetBytes(data); }
        }
    }
}
