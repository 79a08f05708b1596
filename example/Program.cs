// Plays the phone's part: Android starts the app, then each line read is a user's act on the current activity:
// `back` presses back, `recreate` has Android recreate it, anything else is a link tapped in its WebView.
using System;
using Android.Runtime;
using Android.Webkit;
using Plugin.CurrentActivity;
using TALVORIO.Droid;

var app = new MainApplication(IntPtr.Zero, JniHandleOwnership.DoNotTransfer);
app.OnCreate();
app.StartActivity(typeof(MainActivity));
string line;
while ((line = Console.ReadLine()) != null)
{
    var activity = CrossCurrentActivity.Current.Activity;
    if (line == "back") activity.OnBackPressed();
    else if (line == "recreate") activity.Recreate();
    else activity.FindViewById<WebView>(Resource.Id.webView1).Tap(line);
}
app.OnTerminate();
