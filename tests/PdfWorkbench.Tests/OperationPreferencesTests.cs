/*
 * Parses preferences.json text into the same dictionary shape the window reads, then checks the
 * category and order readers and validators. An operation's category falls from its explicit
 * assignment, if that id is defined, to its group, and then to __uncategorized. Validation rejects
 * the name 收藏, names that differ only by letter case, ids not of the category- plus 32 characters
 * form, and assignments to ids that are not defined. Order records reject unknown sort modes and
 * repeated keys.
 */
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using PdfWorkbench;
using Xunit;

namespace PdfWorkbench.Tests
{
    // The category and order rules behind the operation list, the library and the category manager,
    // read from preferences.json text as the window reads it.
    public class OperationPreferencesTests
    {
        static Dictionary<string, object> Preferences(string json)
        {
            // DeserializeObject returns a Dictionary<string, object> for a JSON object, hence the
            // cast.
            return (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(json);
        }

        [Fact]
        public void OperationsFallBackToTheirGroupAndThenToUncategorized()
        {
            // A custom id is category- followed by 32 characters; category-1 is refused below.
            var custom = "category-" + new string('a', 32);
            var data = Preferences("{\"operationCategories\":[{\"id\":\"页面\",\"name\":\"页面\"},{\"id\":\"" + custom + "\",\"name\":\"常用\"}],"
                + "\"operationCategoryAssignments\":{\"merge\":\"" + custom + "\",\"rotate\":\"category-" + new string('b', 32) + "\"}}");
            QuickOperationCategoryPreferences.Validate(data);
            var ids = new List<string>();
            foreach (var record in QuickOperationCategoryPreferences.ReadCategories(data)) ids.Add((string)record["id"]);
            var assignments = QuickOperationCategoryPreferences.ReadAssignments(data);
            // merge resolves to its assigned custom category.
            Assert.Equal(custom, QuickOperationCategoryPreferences.ResolveCategoryId(assignments, ids, "merge", "页面"));
            // split has no assignment and falls back to its group, 页面.
            Assert.Equal("页面", QuickOperationCategoryPreferences.ResolveCategoryId(assignments, ids, "split", "页面"));
            // rotate's assigned id is not among the categories, and it also ignores its group 页面,
            // going to __uncategorized.
            Assert.Equal("__uncategorized", QuickOperationCategoryPreferences.ResolveCategoryId(assignments, ids, "rotate", "页面"));
            // watermark's group 标注 is not among the stored categories, so it goes to
            // __uncategorized.
            Assert.Equal("__uncategorized", QuickOperationCategoryPreferences.ResolveCategoryId(assignments, ids, "watermark", "标注"));
            // With nothing stored, the four default categories come back in this order.
            Assert.Equal(new[] { "页面", "转换", "标注", "文档" }, QuickOperationCategoryPreferences.ReadCategories(Preferences("{}")).ConvertAll(record => (string)record["id"]));
        }

        [Fact]
        public void CategoryNamesMustBeUniqueAndNotReserved()
        {
            Assert.Throws<InvalidDataException>(() => QuickOperationCategoryPreferences.Validate(Preferences("{\"operationCategories\":[{\"id\":\"页面\",\"name\":\"收藏\"}]}")));
            // Pages and pages clash, so names are compared without letter case.
            Assert.Throws<InvalidDataException>(() => QuickOperationCategoryPreferences.Validate(Preferences("{\"operationCategories\":[{\"id\":\"页面\",\"name\":\"Pages\"},{\"id\":\"转换\",\"name\":\"pages\"}]}")));
            Assert.Throws<InvalidDataException>(() => QuickOperationCategoryPreferences.Validate(Preferences("{\"operationCategories\":[{\"id\":\"category-1\",\"name\":\"新分类\"}]}")));
            // The assignment names 其他, which no stored or default category defines.
            Assert.Throws<InvalidDataException>(() => QuickOperationCategoryPreferences.Validate(Preferences("{\"operationCategoryAssignments\":{\"merge\":\"其他\"}}")));
        }

        [Fact]
        public void OrderRecordsRejectUnknownModesAndRepeatedKeys()
        {
            // usage and flat are accepted modes, and flat order keys end in a colon.
            QuickOperationOrderPreferences.Validate(Preferences("{\"operationSortModes\":{\"full\":\"usage\",\"compact\":\"flat\"},\"operationFlatOrder\":[\"merge:\",\"split:\"]}"));
            Assert.Throws<InvalidDataException>(() => QuickOperationOrderPreferences.Validate(Preferences("{\"operationSortModes\":{\"full\":\"alphabetic\"}}")));
            // The same key twice in one group's order is refused.
            Assert.Throws<InvalidDataException>(() => QuickOperationOrderPreferences.Validate(Preferences("{\"operationOrderByGroup\":{\"页面\":[\"merge:\",\"merge:\"]}}")));
        }
    }
}
