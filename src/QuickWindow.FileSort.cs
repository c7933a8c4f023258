/*
 * Sorts the session's file list on a worker thread and applies the new order, keeping the current
 * selection, only if nothing changed while sorting.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Forms;
using System.Windows.Media.Effects;
using Forms = System.Windows.Forms;

namespace PdfWorkbench {
    public sealed partial class QuickWindow : Window {
        private async Task SortFileListAsync(string mode, bool descending) {
            if (busy) return;
            int version = ++fileSortVersion;
            var snapshot = session.Paths.ToList();
            var warnings = new List<string>();
            try {
            // The warning callback runs on the worker thread, and the list is read only after the
            // await completes.
            var ordered = await Task.Run(() => QuickFileSort.Order(snapshot, mode, descending, warning => warnings.Add(warning)));
            // Drops the result if the window closed, a job started, a newer sort began, or the
            // paths no longer match the snapshot ignoring case.
            if (closed || closingWindows || busy || version != fileSortVersion || !session.Paths.SequenceEqual(snapshot, StringComparer.OrdinalIgnoreCase)) return;
            ChangeOrder(ordered, true, SelectedPaths());
            if (warnings.Count > 0) ShowMessage(string.Join("\n", warnings.Distinct().ToArray()), true);
            } catch (Exception ex) { if (!closed && version == fileSortVersion) ShowMessage(ex.GetBaseException().Message, true); }
        }
    }
}
