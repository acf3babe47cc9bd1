// Stand-in for Android's app model (Android.App): activities on one UI thread, their results,
// dialogs, and the instrumentation through which the host (the example, the tests) starts an
// activity, answers the activities it starts and grants or refuses runtime permissions.
using System;
using System.Collections.Generic;
using System.Threading;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;

namespace Android.App
{
    public enum Result { Canceled = 0, Ok = -1 }

    public class Activity : Context
    {
        public Intent Intent { get; internal set; }

        /// <summary>What this activity started, for the host to see and answer.</summary>
        public readonly List<(Intent intent, int requestCode)> Started = new List<(Intent, int)>();

        public void RunOnUiThread(Action action)
        {
            if (Thread.CurrentThread == Looper.MainLooper.Thread)
                action();
            else
                Looper.MainLooper.Post(action);
        }

        protected virtual void OnCreate(Bundle savedInstanceState) { }

        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data) { }

        public void StartActivity(Intent intent) => StartActivityForResult(intent, -1);

        /// <summary>
        /// Only records the intent, unlike Android, which starts the target activity; the host sees
        /// it in Started and may reply with Answer.
        /// </summary>
        public void StartActivityForResult(Intent intent, int requestCode)
        {
            lock (Started)
                Started.Add((intent, requestCode));
        }

        /// <summary>The host's answer to an activity started for a result, delivered on the UI thread.</summary>
        public void Answer(int requestCode, Result resultCode, Intent data) =>
            Looper.MainLooper.Post(() => OnActivityResult(requestCode, resultCode, data));

        /// <summary>
        /// Grants at once when GrantOnRequest is set, with no prompt and no permission-result
        /// callback, unlike Android, where the user answers later; a check made right after
        /// therefore sees the grant.
        /// </summary>
        public void RequestPermissions(string[] permissions, int requestCode)
        {
            foreach (string permission in permissions)
            {
                Instrumentation.PermissionRequests++;
                if (Instrumentation.GrantOnRequest)
                    Granted.Add(permission);
            }
        }

        internal void Create() => OnCreate(null);
    }

    /// <summary>The host's side: starts activities and decides on permissions.</summary>
    public static class Instrumentation
    {
        public static bool GrantOnRequest;
        public static int PermissionRequests;

        public static Activity StartActivitySync(Intent intent)
        {
            Looper.PrepareMainLooper();
            var activity = (Activity)Activator.CreateInstance(intent.Component);
            activity.Intent = intent;
            var created = new ManualResetEventSlim();
            Exception failure = null;
            Looper.MainLooper.Post(() =>
            {
                try { activity.Create(); }
                catch (Exception ex) { failure = ex; }
                created.Set();
            });
            created.Wait();
            if (failure != null)
                throw failure;
            return activity;
        }

        public static void GrantRuntimePermission(string permission) => Context.Granted.Add(permission);

        public static void RevokeRuntimePermission(string permission) => Context.Granted.Remove(permission);
    }

    public class Application : Context
    {
        public static Context Context { get; } = new Application();
    }

    public class Dialog
    {
        /// <summary>The dialogs on screen, newest last.</summary>
        public static readonly List<Dialog> Showing = new List<Dialog>();

        public Context Context { get; }
        public Window Window { get; } = new Window();
        public View ContentView { get; private set; }
        public bool Cancelable { get; private set; } = true;
        public bool CanceledOnTouchOutside { get; private set; } = true;
        public bool IsShowing { get { lock (Showing) return Showing.Contains(this); } }

        public Dialog(Context context, int themeResId = 0) { Context = context; }

        public void SetContentView(View view) => ContentView = view;
        public void SetCancelable(bool flag) => Cancelable = flag;
        public void SetCanceledOnTouchOutside(bool cancel) => CanceledOnTouchOutside = cancel;

        public void Show() { lock (Showing) if (!Showing.Contains(this)) Showing.Add(this); }
        public void Dismiss() { lock (Showing) Showing.Remove(this); }
    }

    public class AlertDialog : Dialog
    {
        public string Title { get; private set; }
        public string Message { get; private set; }
        readonly Dictionary<int, Button> buttons = new Dictionary<int, Button>();

        AlertDialog(Context context) : base(context) { }

        public Button GetButton(int whichButton) => buttons.GetValueOrDefault(whichButton);

        public class Builder
        {
            readonly AlertDialog dialog;

            /// <summary>
            /// One dialog is made per builder, and every Create and Show returns it, unlike
            /// Android, which builds a new dialog on each create.
            /// </summary>
            public Builder(Context context) { dialog = new AlertDialog(context); }

            public Builder SetTitle(string title) { dialog.Title = title; return this; }
            public Builder SetMessage(string message) { dialog.Message = message; return this; }

            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler)
            {
                var button = new Button(dialog.Context) { Text = text };
                button.Click += (s, e) =>
                {
                    handler?.Invoke(dialog, new DialogClickEventArgs((int)DialogButtonType.Positive));
                    dialog.Dismiss();
                };
                dialog.buttons[(int)DialogButtonType.Positive] = button;
                return this;
            }

            public AlertDialog Create() => dialog;
            public AlertDialog Show() { dialog.Show(); return dialog; }
        }
    }
}
