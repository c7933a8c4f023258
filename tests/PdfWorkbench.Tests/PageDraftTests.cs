/*
 * Exercises the in-memory page editor through its public edit calls. Each test builds a draft of
 * numbered pages, selects some by Id, applies one edit and checks the resulting page order,
 * selection, dirty flag or error. Order reads back the original page numbers, so an expected array
 * such as 1,4,5,2,3 states the new arrangement directly. Most edits here act on the current
 * selection, so the selection calls always come before the edit they set up.
 */
using System;
using System.Linq;
using PdfWorkbench;
using Xunit;

namespace PdfWorkbench.Tests
{
    public class PageDraftTests
    {
        /// <summary>
        /// Gives every page the A4 portrait size in points, so the paper and rotation checks start
        /// from a known size.
        /// </summary>
        static QuickPageDraft Draft(int count)
        {
            var draft = new QuickPageDraft("doc.pdf", "", count);
            foreach (var page in draft.Pages) { page.SourceWidth = 595.28; page.SourceHeight = 841.89; }
            return draft;
        }

        static int[] Order(QuickPageDraft draft) => draft.Pages.Select(page => page.Page).ToArray();

        [Fact]
        public void ShiftSelectsRangeAndMoveKeepsOrderOfSelection()
        {
            var draft = Draft(5);
            // The first call, with both flags false, sets a single selection. The second sets its
            // third argument, which the test name ties to a range selection from page 2 to page 3.
            draft.Select(draft.Pages[1].Id, false, false);
            draft.Select(draft.Pages[2].Id, false, true);
            // Moving the two selected pages to target 5 puts them after page 5 in their selected
            // order, so 1,2,3,4,5 becomes 1,4,5,2,3. Repeating the same move changes nothing and
            // returns false.
            Assert.True(draft.MoveSelected(5));
            Assert.Equal(new[] { 1, 4, 5, 2, 3 }, Order(draft));
            Assert.True(draft.Dirty);
            Assert.False(draft.MoveSelected(5));
        }

        [Fact]
        public void UndoAndRedoRestoreEdits()
        {
            var draft = Draft(3);
            draft.Select(draft.Pages[0].Id, false, false);
            draft.DeleteSelected();
            Assert.Equal(new[] { 2, 3 }, Order(draft));
            // Undoing the only edit returns to the loaded state, which clears Dirty again. After
            // the single redo there is nothing left to redo.
            Assert.True(draft.Undo());
            Assert.Equal(new[] { 1, 2, 3 }, Order(draft));
            Assert.False(draft.Dirty);
            Assert.True(draft.Redo());
            Assert.Equal(new[] { 2, 3 }, Order(draft));
            Assert.False(draft.CanRedo);
        }

        [Fact]
        public void DeletingEveryPageIsRefused()
        {
            var draft = Draft(2);
            // With both pages selected the delete would leave no page, so it throws and the count
            // stays 2.
            draft.SelectAll();
            Assert.Throws<InvalidOperationException>(() => draft.DeleteSelected());
            Assert.Equal(2, draft.Pages.Count);
        }

        [Fact]
        public void RotationTurnsPaperAndSwapsDisplaySize()
        {
            var draft = Draft(1);
            draft.SelectAll();
            // The lower-case a4p is stored in its canonical form, A4.
            draft.SetSelectedPaper("a4p");
            Assert.Equal("A4", draft.Pages[0].Paper);
            // A turn of -90 is kept as 270, and the portrait paper flips to A4L, so the displayed
            // width exceeds the height. Turns that are not right angles, and unknown paper names,
            // throw.
            draft.RotateSelected(-90);
            Assert.Equal(270, draft.Pages[0].Rotation);
            Assert.Equal("A4L", draft.Pages[0].Paper);
            draft.Pages[0].DisplaySize(out double width, out double height);
            Assert.True(width > height);
            Assert.Throws<ArgumentException>(() => draft.RotateSelected(45));
            Assert.Throws<ArgumentException>(() => draft.SetSelectedPaper("B7"));
        }

        [Fact]
        public void BlankPagesGoAfterEachSelectedPageWhenSizesMatch()
        {
            var draft = Draft(3);
            draft.Select(draft.Pages[0].Id, false, false);
            // The second flag adds page 3 to the selection that already holds page 1.
            draft.Select(draft.Pages[2].Id, true, false);
            QuickPageRef Blank(string paper) => new QuickPageRef { Path = "blank.pdf", Page = 1, IsBlank = true, Paper = paper };
            // Two landscape blanks do not match the portrait pages they would follow, so the
            // insert is refused as a whole and no page is added.
            Assert.Throws<ArgumentException>(() => draft.InsertBlankAfterSelected(new[] { Blank("A4L"), Blank("A4L") }));
            Assert.Equal(3, draft.Pages.Count);
            // With matching A4 blanks, each selected page gets one blank after it: 1, blank, 2, 3,
            // blank. The selection still holds two pages.
            draft.InsertBlankAfterSelected(new[] { Blank("A4"), Blank("A4") });
            Assert.Equal(new[] { false, true, false, false, true }, draft.Pages.Select(page => page.IsBlank).ToArray());
            Assert.Equal(2, draft.Selected.Count);
        }

        [Fact]
        public void PasteInsertsCopiesAfterFocus()
        {
            var draft = Draft(3);
            draft.Select(draft.Pages[0].Id, false, false);
            // Copies page 1 and then focuses page 2, so the paste lands after it, giving 1,2,1,3.
            // The pasted copy gets an Id different from its source page.
            var copied = draft.CopySelected();
            draft.Select(draft.Pages[1].Id, false, false);
            draft.Paste(copied, false);
            Assert.Equal(new[] { 1, 2, 1, 3 }, Order(draft));
            Assert.NotEqual(draft.Pages[0].Id, draft.Pages[2].Id);
        }
    }
}
