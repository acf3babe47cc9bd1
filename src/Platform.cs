/*
 * Platform shims: the application context as a static call, a dialog button description, and a
 * helper that shows an alert dialog.
 */
using System.Collections.Generic;
using Android.App;
using Android.Content;

namespace Universal.Mobile.Droid.Application
{
    public class UniversalApplication : Android.App.Application
    {
        /// <summary>The app's context.</summary>
        public static Context getContext() => Android.App.Application.Context;
    }
}

namespace Universal.Mobile.Utils
{
    public class DialogButton
    {
        public enum ButtonType { Positive }

        public readonly string Text;
        public readonly ButtonType Type;

        public DialogButton(string text, ButtonType type)
        {
            Text = text;
            Type = type;
        }
    }

    public static class MiscUtils
    {
        /// <summary>Shows a dialog with the title, the message and the buttons, each closing it.</summary>
        public static AlertDialog ShowAlertDialog(Activity activity, string title, string message, List<DialogButton> buttons)
        {
            var builder = new AlertDialog.Builder(activity).SetTitle(title).SetMessage(message);
            foreach (DialogButton button in buttons)
                builder.SetPositiveButton(button.Text, null);
            // Show creates the dialog and displays it, then returns it so the caller can keep or
            // dismiss it.
            return builder.Show();
        }
    }
}
