/*
 * Holds an editable, undoable ordered list of page references that starts as every page of one
 * source file, where each entry names a file, page number, rotation, paper and password under its
 * own generated id. Each editing method validates its input first, then calls BeginEdit to
 * snapshot pages, selection, focus and anchor onto the undo stack and clear redo, and only then
 * changes Pages. Selection is a set of ids, with FocusId and AnchorId driving shift ranges and
 * insertion points. Dirty and HasSourceChanges compare output fields against saved and original
 * baselines, which MarkSaved and RebaseAfterOverwrite reset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shell;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using System.Runtime.InteropServices;

namespace PdfWorkbench {
 internal sealed class QuickPageDraft {
  public List<QuickPageRef> Pages { get; private set; }
  readonly List<State> undo = new List<State>();
  readonly List<State> redo = new List<State>();
  List<QuickPageRef> savedPages;
  List<QuickPageRef> sourcePages;
  public HashSet<string> Selected { get; private set; }
  public readonly string SourcePath;
  public string FocusId, AnchorId;
  /// <summary>
  /// HistoryLimit caps the snapshot count of one stack, and HistoryPageBudget caps the pages summed
  /// over its snapshots; a 200000-page draft therefore keeps at most 5 snapshots.
  /// </summary>
  const int HistoryLimit = 80, HistoryPageBudget = 1000000, PageLimit = 200000;
  /// <summary>
  /// Ids are ignored by SameOutput, so undoing back to the saved layout reads as clean again.
  /// </summary>
  public bool Dirty { get { return !SameOutput(Pages, savedPages); } }
  public bool HasSourceChanges { get { return !SameOutput(Pages, sourcePages); } }
  public bool CanUndo { get { return undo.Count > 0; } }
  public bool CanRedo { get { return redo.Count > 0; } }
  /// <summary>
  /// Pages get fresh ids and numbers 1 to count, selection starts empty, and both baselines are
  /// cloned so later in-place edits to Pages cannot change them.
  /// </summary>
  public QuickPageDraft(string path, string password, int count) {
   if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("页面来源路径不能为空。");
   if (count < 1 || count > PageLimit) throw new ArgumentException("当前页面管理支持 1 至 200000 页。");
   SourcePath = Path.GetFullPath(path);
   Pages = new List<QuickPageRef>(count);
   for (int i = 1; i <= count; i++) Pages.Add(new QuickPageRef { Id = NewId(), Path = SourcePath, Password = password ?? "", Page = i, Rotation = 0 });
   Selected = new HashSet<string>(StringComparer.Ordinal); FocusId = Pages[0].Id; AnchorId = FocusId;
   savedPages = ClonePages(Pages); sourcePages = ClonePages(Pages);
  }
  public int IndexOf(string id) {
   if (string.IsNullOrEmpty(id)) return -1;
   return Pages.FindIndex(page => string.Equals(page.Id, id, StringComparison.Ordinal));
  }
  public void Select(string id, bool ctrl, bool shift) {
   int index = IndexOf(id); if (index < 0) return; int start = IndexOf(AnchorId);
   // A shift-click covers the inclusive range between anchor and clicked page in either direction,
   // replacing the selection unless ctrl adds to it; the anchor stays put so repeated shift-clicks
   // pivot on one page, and a missing anchor falls through to a plain click.
   if (shift && start >= 0) { if (!ctrl) Selected.Clear(); for (int i = Math.Min(start, index); i <= Math.Max(start, index); i++) Selected.Add(Pages[i].Id); FocusId = id; return; }
   if (!ctrl) Selected.Clear();
   if (ctrl && Selected.Contains(id)) Selected.Remove(id); else Selected.Add(id);
   FocusId = id; AnchorId = id;
  }
  public void SelectAll() { Selected = new HashSet<string>(Pages.Select(page => page.Id), StringComparer.Ordinal); if (IndexOf(FocusId) < 0) FocusId = Pages[0].Id; if (IndexOf(AnchorId) < 0) AnchorId = FocusId; }
  public void ClearSelection() { Selected.Clear(); }
  /// <summary>
  /// Returns clones in document order rather than click order, so the caller cannot change draft
  /// pages through the list.
  /// </summary>
  public List<QuickPageRef> SelectedInOrder() { return Pages.Where(page => Selected.Contains(page.Id)).Select(page => page.Clone()).ToList(); }
  public List<QuickPageRef> CopySelected() { return SelectedInOrder(); }
  /// <summary>
  /// With no selection pages go at the end; otherwise relative to the focus, so focus at index 3
  /// gives 3 before and 4 after.
  /// </summary>
  public int InsertionIndex(bool before) { if (Selected.Count == 0) return Pages.Count; int focus = IndexOf(FocusId); return focus >= 0 ? focus + (before ? 0 : 1) : Pages.Count; }
  public void DeleteSelected() {
   // Focus moves to the page that slides into the first removed position, or to the last page:
   // with 5 pages and indices 3 and 4 selected, 3 remain and focus is min(3, 2) = 2.
   int first = Pages.FindIndex(page => Selected.Contains(page.Id)); if (first < 0) return;
   var remaining = Pages.Where(page => !Selected.Contains(page.Id)).ToList();
   // Throwing before BeginEdit leaves both the draft and the history untouched.
   if (remaining.Count == 0) throw new InvalidOperationException("不能删除全部页面；请至少保留一页。");
   BeginEdit(); Pages = remaining; int focus = Math.Min(first, Pages.Count - 1); FocusId = Pages[focus].Id; AnchorId = FocusId; Selected.Clear(); Selected.Add(FocusId);
  }
  public void RotateSelected(int angle) {
   // Normalizing turns -90 into 270 and whole turns into 0, which returns without an undo entry;
   // BeginEdit runs before the loop because pages are changed in place and Capture must clone them
   // first.
   if (angle % 90 != 0) throw new ArgumentException("旋转角度必须是 90 度的倍数。"); int normalized = NormalizeRotation(angle); if (normalized == 0 || !Pages.Any(page => Selected.Contains(page.Id))) return; BeginEdit();
   foreach (QuickPageRef page in Pages.Where(page => Selected.Contains(page.Id))) {
    page.Rotation = NormalizeRotation(page.Rotation + normalized);
    // A quarter turn flips a named paper's orientation by appending or dropping a trailing L, so
    // A4 becomes A4L and back; LEGAL is excluded because its own name ends in L.
    if ((normalized % 180) != 0 && !string.IsNullOrEmpty(page.Paper))
     page.Paper = page.Paper != "LEGAL" && page.Paper.EndsWith("L", StringComparison.Ordinal) ? page.Paper.Substring(0, page.Paper.Length - 1) : page.Paper + "L";
   }
  }
  public void SetSelectedPaper(string paper) {
   paper = (paper ?? "").Trim().ToUpperInvariant();
   // The width and height are discarded, so the call matters only for its side effects, such as
   // any exception, before anything changes; an empty name skips it and clears the paper.
   if (paper.Length > 0) { double w, h; PdfEngine.Paper(paper, out w, out h); }
   // The P suffix is dropped after the check, so A4P is stored as A4.
   if (paper.EndsWith("P", StringComparison.Ordinal)) paper = paper.Substring(0, paper.Length - 1);
   // If every selected page already has this paper, nothing changes and no undo entry is made.
   if (!Pages.Any(page => Selected.Contains(page.Id) && (page.Paper ?? "") != paper)) return;
   BeginEdit();
   foreach (QuickPageRef page in Pages.Where(page => Selected.Contains(page.Id))) page.Paper = paper;
  }
  public void InsertRefs(IList<QuickPageRef> references, int insertionIndex) {
   if (references == null) throw new ArgumentNullException("references");
   ValidateBoundary(insertionIndex);
   if (references.Count == 0) return;
   // The long cast keeps the sum from overflowing int.
   if ((long)Pages.Count + references.Count > PageLimit) throw new InvalidOperationException("插入后页面数超过 200000 页，请分批处理。");
   var inserted = new List<QuickPageRef>(references.Count);
   foreach (QuickPageRef source in references) {
    // Every reference is checked and copied before BeginEdit, so one bad entry leaves the draft
    // unchanged, and new ids keep pasted copies of existing pages distinct.
    if (source == null || string.IsNullOrWhiteSpace(source.Path) || source.Page < 1 || source.Rotation % 90 != 0) throw new ArgumentException("插入页需要有效的来源文件、页码和旋转角度。");
    inserted.Add(new QuickPageRef { Id = NewId(), Path = Path.GetFullPath(source.Path), Password = source.Password ?? "", Page = source.Page, Rotation = NormalizeRotation(source.Rotation), Paper = source.Paper ?? "", SourceWidth = source.SourceWidth, SourceHeight = source.SourceHeight, IsBlank = source.IsBlank });
   }
   // The inserted block becomes the selection, anchored at its first page and focused on its last.
   BeginEdit(); Pages.InsertRange(insertionIndex, inserted); Selected = new HashSet<string>(inserted.Select(page => page.Id), StringComparer.Ordinal); AnchorId = inserted[0].Id; FocusId = inserted[inserted.Count - 1].Id;
  }
  public void Paste(IList<QuickPageRef> references, bool before) { InsertRefs(references, InsertionIndex(before)); }
  // Inserts a fresh blank directly after each selected page and selects the new blanks.
  // Validation is deliberately conservative: malformed blank metadata or a
  // count mismatch fails the whole operation before mutating either the draft or selection.
  public void InsertBlankAfterSelected(IList<QuickPageRef> blanks) {
   if (blanks == null) throw new ArgumentNullException("blanks");
   var selected = Pages.Where(page => Selected.Contains(page.Id)).ToList();
   if (selected.Count == 0) throw new InvalidOperationException("请先选择需要插入空白页的位置。");
   if (blanks.Count != selected.Count) throw new ArgumentException("空白页数量与选中页数量不一致，页面草稿未修改。");
   if ((long)Pages.Count + blanks.Count > PageLimit) throw new InvalidOperationException("插入后页面数超过 200000 页，请分批处理。");
   var prepared = new List<QuickPageRef>(blanks.Count);
   for (int i = 0; i < blanks.Count; i++) {
    QuickPageRef blank = blanks[i];
    if (blank == null || !blank.IsBlank || string.IsNullOrWhiteSpace(blank.Path) || blank.Page < 1 || blank.Rotation % 90 != 0)
     throw new ArgumentException("空白页需要有效的来源文件、页码和旋转角度，页面草稿未修改。");
    // Blanks pair by position with selected pages in document order, and each pair's display sizes
    // must be finite, positive and within 0.1 of each other.
    double blankWidth, blankHeight, selectedWidth, selectedHeight;
    blank.DisplaySize(out blankWidth, out blankHeight);
    selected[i].DisplaySize(out selectedWidth, out selectedHeight);
    if (double.IsNaN(blankWidth) || double.IsNaN(blankHeight) || double.IsInfinity(blankWidth) || double.IsInfinity(blankHeight) ||
        blankWidth <= 0 || blankHeight <= 0 || double.IsNaN(selectedWidth) || double.IsNaN(selectedHeight) ||
        double.IsInfinity(selectedWidth) || double.IsInfinity(selectedHeight) || selectedWidth <= 0 || selectedHeight <= 0 ||
        Math.Abs(blankWidth - selectedWidth) > 0.1 || Math.Abs(blankHeight - selectedHeight) > 0.1)
     throw new ArgumentException("空白页尺寸与对应选中页不一致，页面草稿未修改。");
    QuickPageRef insert = blank.Clone();
    insert.Id = NewId();
    insert.Path = Path.GetFullPath(blank.Path);
    insert.Password = blank.Password ?? "";
    insert.Rotation = NormalizeRotation(blank.Rotation);
    insert.Paper = blank.Paper ?? "";
    prepared.Add(insert);
   }
   // Each selected page is followed by its blank: pages 1 2 3 with 1 and 3 selected give 1 b1 2 3
   // b2.
   var result = new List<QuickPageRef>(Pages.Count + prepared.Count);
   int next = 0;
   foreach (QuickPageRef page in Pages) {
    result.Add(page);
    if (Selected.Contains(page.Id)) result.Add(prepared[next++]);
   }
   var newSelection = new HashSet<string>(prepared.Select(page => page.Id), StringComparer.Ordinal);
   BeginEdit(); Pages = result; Selected = newSelection; AnchorId = prepared[0].Id; FocusId = prepared[prepared.Count - 1].Id;
  }
  public bool MoveSelected(int insertionIndex) {
   ValidateBoundary(insertionIndex); var moving = Pages.Where(page => Selected.Contains(page.Id)).ToList(); if (moving.Count == 0) return false;
   // The index is counted in the current list, so selected pages before it are subtracted because
   // they leave: with A B C D E, B and D selected and index 4, removedBefore is 2, remaining is A
   // C E, and inserting at 2 gives A C B D E.
   int removedBefore = Pages.Take(insertionIndex).Count(page => Selected.Contains(page.Id));
   var remaining = Pages.Where(page => !Selected.Contains(page.Id)).ToList();
   remaining.InsertRange(insertionIndex - removedBefore, moving);
   // A move that leaves the order unchanged returns false without an undo entry.
   if (Pages.Select(page => page.Id).SequenceEqual(remaining.Select(page => page.Id), StringComparer.Ordinal)) return false;
   BeginEdit(); Pages = remaining; return true;
  }
  /// <summary>
  /// The current state goes onto redo before the popped snapshot is adopted directly; it has
  /// already left the undo stack, so nothing else refers to it.
  /// </summary>
  public bool Undo() { if (undo.Count == 0) return false; Push(redo, Capture()); var state = undo[undo.Count - 1]; undo.RemoveAt(undo.Count - 1); Restore(state); return true; }
  public bool Redo() { if (redo.Count == 0) return false; Push(undo, Capture()); var state = redo[redo.Count - 1]; redo.RemoveAt(redo.Count - 1); Restore(state); return true; }
  /// <summary>
  /// Only the dirty baseline moves; undo and redo history are kept.
  /// </summary>
  public void MarkSaved() { savedPages = ClonePages(Pages); }
  // After an overwrite save the result file is its own source page-by-page; paper and rotation are cleared.
  public void RebaseAfterOverwrite(string path, string password) {
   string full = Path.GetFullPath(path);
   for (int i = 0; i < Pages.Count; i++) {
    var page = Pages[i];
    // The display size is taken before rotation and paper are cleared, so each page becomes page
    // i+1 of the new file at its rendered size.
    double w, h; page.DisplaySize(out w, out h); page.SourceWidth = w; page.SourceHeight = h;
    page.Paper = ""; page.Path = full; page.Page = i + 1; page.Rotation = 0; page.Password = password ?? "";
   }
   savedPages = ClonePages(Pages); sourcePages = ClonePages(Pages);
  }
  public void RedirectSource(string originalPath, string snapshotPath) {
   RedirectPages(Pages, originalPath, snapshotPath);
   RedirectPages(savedPages, originalPath, snapshotPath);
   RedirectPages(sourcePages, originalPath, snapshotPath);
   // History snapshots are redirected too, so undo and redo never bring back the old path.
   foreach (State state in undo.Concat(redo)) RedirectPages(state.Pages, originalPath, snapshotPath);
  }
  static void RedirectPages(IEnumerable<QuickPageRef> pages, string original, string snapshot) {
   foreach (QuickPageRef page in pages)
    if (string.Equals(page.Path, original, StringComparison.OrdinalIgnoreCase)) page.Path = snapshot;
  }
  void BeginEdit() { Push(undo, Capture()); redo.Clear(); }
  void ValidateBoundary(int index) { if (index < 0 || index > Pages.Count) throw new ArgumentOutOfRangeException("insertionIndex", "插入位置不在当前页面范围内。"); }
  static string NewId() { return Guid.NewGuid().ToString("N"); }
  static int NormalizeRotation(int angle) { return ((angle % 360) + 360) % 360; }
  static List<QuickPageRef> ClonePages(IEnumerable<QuickPageRef> pages) { return pages.Select(page => page.Clone()).ToList(); }
  State Capture() { return new State { Pages = ClonePages(Pages), Selected = new HashSet<string>(Selected, StringComparer.Ordinal), FocusId = FocusId, AnchorId = AnchorId }; }
  void Restore(State state) { Pages = state.Pages; Selected = state.Selected; FocusId = state.FocusId; AnchorId = state.AnchorId; }
  static void Push(List<State> history, State state) {
   history.Add(state); long pageCount = history.Sum(item => (long)item.Pages.Count);
   // The oldest snapshots go first, and the count check keeps the newest one even when it alone
   // exceeds the page budget.
   while (history.Count > HistoryLimit || (history.Count > 1 && pageCount > HistoryPageBudget)) { pageCount -= history[0].Pages.Count; history.RemoveAt(0); }
  }
  static bool SameOutput(IList<QuickPageRef> left, IList<QuickPageRef> right) {
   if (left.Count != right.Count) return false;
   for (int i = 0; i < left.Count; i++) {
    QuickPageRef a = left[i], b = right[i];
    // Ids, sizes and the blank flag are ignored; paths compare without case, passwords with it.
    if (a.Page != b.Page || NormalizeRotation(a.Rotation) != NormalizeRotation(b.Rotation) || (a.Paper ?? "") != (b.Paper ?? "") || !string.Equals(a.Path, b.Path, StringComparison.OrdinalIgnoreCase) || !string.Equals(a.Password, b.Password, StringComparison.Ordinal)) return false;
   }
   return true;
  }
  /// <summary>
  /// Holds one undo or redo step: a cloned page list plus the selection, focus and anchor to
  /// restore with it.
  /// </summary>
  sealed class State { public List<QuickPageRef> Pages; public HashSet<string> Selected; public string FocusId, AnchorId; }
 }
}
