// Stand-in for the Android platform types the app names (Android.App, Android.Content,
// Android.OS, Android.Runtime, Xamarin.Android.Net): activities are plain objects that the host
// creates and starts.
using System;
using System.Net.Http;
using Android.Host;

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
    }

    public class Activity : Android.Content.Context
    {
        public bool IsFinishing { get; private set; }

        protected virtual void OnCreate(Android.OS.Bundle savedInstanceState)
        {
        }

        /// <summary>Creates an activity as Android does and runs its OnCreate.</summary>
        public static Activity Launch(Type type)
        {
            var activity = (Activity)Activator.CreateInstance(type);
            activity.OnCreate(null);
            return activity;
        }

        public void Finish()
        {
            IsFinishing = true;
        }
    }
}

namespace Android.Content
{
    public class Context
    {
        public void StartActivity(Type type)
        {
            Android.App.Activity.Launch(type);
        }
    }
}

namespace Android.OS
{
    public class Bundle
    {
    }

    public static class Process
    {
        public static int MyPid() => Environment.ProcessId;

        /// <summary>Ends the app: the host stops running it and exits.</summary>
        public static void KillProcess(int pid)
        {
            Phone.Report("process killed");
            Phone.Killed = true;
        }
    }
}

namespace Android.Runtime
{
    public static class ResourceIdManager
    {
        public static void UpdateIdValues()
        {
        }
    }
}

namespace Xamarin.Android.Net
{
    public class AndroidClientHandler : HttpClientHandler
    {
    }
}
