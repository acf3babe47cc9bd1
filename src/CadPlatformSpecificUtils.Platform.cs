using System;
using Project.Utils.Cad;
using Project.WebHost.Cad.View;

namespace Project.WebHost.Cad.Utils
{
    public partial class CadPlatformSpecificUtils
    {
        /// <summary>The form being edited, set when EditCadActivity starts it.</summary>
        static ICadViewer cadViewer;
        static CadController controller;

        /// <summary>Joins the platform side to the form being edited, and gives its scripts the handler's calls.</summary>
        public static void SetViewer(ICadViewer viewer, CadController cadController)
        {
            cadViewer = viewer;
            controller = cadController;
            var handler = new PlatformHandler { cadViewer = viewer };
            cadController.getLocation = handler.getLocation;
            cadController.startTimer = handler.startTimer;
            cadController.stopTimer = handler.stopTimer;
            cadController.isTimerActive = handler.isTimerActive;
        }

        /// <summary>Posts the function to the UI thread of the viewer's activity.</summary>
        static void RunOnUIThread(Func<bool> function) => ((CadViewer)cadViewer).activity.RunOnUiThread(() => function());

        private sealed partial class PlatformHandler
        {
            internal ICadViewer cadViewer;
        }

        private sealed partial class CalculatedFieldsClosure
        {
            /// <summary>The enclosing closure, which holds the viewer v.</summary>
            internal dynamic outer;
            internal dynamic jRet;
        }
    }
}
