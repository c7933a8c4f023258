/*
 * Drives the blank-page review window's selection buttons, preview and closing, all acting on one
 * BlankReviewState whose Saving flag freezes selection and turns a close into a stop request.
 * BlankReports separately pulls report dictionaries out of a nested deserialized value.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.ExceptionServices;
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
        /// <summary>
        /// Yields depth first every dictionary holding both "candidatePages" and "path". A
        /// dictionary's own values are never searched, and strings are skipped because they are
        /// enumerable too. For example, a list holding one report and a list of two reports yields
        /// three.
        /// </summary>
        private static IEnumerable<IDictionary<string, object>> BlankReports(object value) {
            var item = value as IDictionary<string, object>;
            if (item != null) {
                if (item.ContainsKey("candidatePages") && item.ContainsKey("path")) yield return item;
                yield break;
            }
            var sequence = value as IEnumerable;
            if (sequence == null || value is string) yield break;
            foreach (var child in sequence) foreach (var report in BlankReports(child)) yield return report;
        }

        private void SelectAll(BlankReviewState state) {
            // Select all skips rows that are not candidates or whose box is disabled, while select
            // none clears every row; both do nothing while saving.
            if (!state.Saving) foreach (var row in state.Rows) if (row.Candidate && row.Choice.IsEnabled) row.Choice.IsChecked = true;
        }
        private void SelectNone(BlankReviewState state) {
            if (!state.Saving) foreach (var row in state.Rows) row.Choice.IsChecked = false;
        }
        private async void PreviewSelection(BlankReviewState state) {
            var item = state.List.SelectedItem as ListBoxItem;
            if (item != null) await PreviewBlankRowAsync(state, (BlankReviewRow)item.Tag);
        }
        private void CancelReview(BlankReviewState state) { state.Window.Close(); }
        private void CancelReviewOnClose(BlankReviewState state, System.ComponentModel.CancelEventArgs args) {
            // While saving, this signals the shared cancellation and vetoes the close so the
            // window stays up with a status line. Otherwise the close proceeds and the Closed
            // handler disposes the review.
            if (!state.Saving) return;
            if (operationCancellation != null) operationCancellation.Cancel();
            state.Status.Text = "正在安全停止，已生成的结果保留。";
            args.Cancel = true;
        }
        private void DisposeReviewOnClosed(BlankReviewState state) { DisposeBlankReview(state); }
    }
}
