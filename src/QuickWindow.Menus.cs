/*
 * Opens a context menu anchored directly below its button, and does nothing while a job is
 * running.
 */
using System.Drawing;
using System.Runtime.ExceptionServices;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Effects;

namespace PdfWorkbench {
    public sealed partial class QuickWindow : Window {
        private void OpenMenuBelow(Button button, ContextMenu menu) {
            if (busy) return;
            menu.PlacementTarget = button;
            menu.Placement = PlacementMode.Bottom;
            menu.IsOpen = true;
        }
    }
}
