/*
 * Checks that FriendlyQuery turns a SQL-like text into CAML for the shared sample web, and that
 * the queries it builds run against the sample data. Every test builds a FriendlyQuery from text
 * on SampleSite.Web. The tests then compare QueryXml and ViewFields, the SPQuery from GetQuery, or
 * the titles from GetItems, whose filtering, scoping and sorting happen in SPList.GetItems over
 * the sample XML. The first use of SampleSite sets SPSITE_DATA for the whole process, so any
 * SPSite opened afterwards reads the same file.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.SharePoint;
using Xunit;

namespace ZenvoRix.Tools.Tests
{
    /// <summary>
    /// The sample site in stubs/, opened as 003_Test opens it.
    /// </summary>
    internal static class SampleSite
    {
        /// <summary>
        /// Built once, on first use, and shared by every test, so lists and fields are the same
        /// instances across tests.
        /// </summary>
        public static readonly SPWeb Web = Open();

        private static SPWeb Open()
        {
            // SPSite reads SPSITE_DATA in its constructor, so it must be set first; if
            // sample-site.xml is missing from the output folder, that constructor throws
            // FileNotFoundException.
            Environment.SetEnvironmentVariable("SPSITE_DATA", Path.Combine(AppContext.BaseDirectory, "sample-site.xml"));
            // The Url attribute in the data file is matched ignoring case, so the capital H in the
            // scheme still finds the site.
            return new SPSite("Http://intranet.example/sites/hello").OpenWeb();
        }
    }

    public class FriendlyQueryTests
    {
        /// <summary>
        /// The constructor parses the text, resolves the list and field titles against the web, and
        /// throws at once on bad input.
        /// </summary>
        private static FriendlyQuery Query(string text)
        {
            return new FriendlyQuery(SampleSite.Web, text);
        }

        /// <summary>
        /// Builds the expected CAML for Amount equal to n, with n copied verbatim, such as "2.5" or
        /// "-1".
        /// </summary>
        private static string Amount(string n)
        {
            return "<Eq><FieldRef Name='Amount'/><Value Type='Number'>" + n + "</Value></Eq>";
        }

        /// <summary>
        /// Quoted text is XML-escaped, so '&lt;' becomes &amp;lt; and an apostrophe becomes
        /// &amp;apos;. Bracketed titles with spaces resolve to internal names, so [Due Date]
        /// becomes DueDate. The keywords now, today and me match in any case, and me becomes a
        /// UserID reference typed Integer.
        /// </summary>
        [Theory]
        [InlineData("Amount = 2.5", "<Eq><FieldRef Name='Amount'/><Value Type='Number'>2.5</Value></Eq>")]
        [InlineData("Amount != -1", "<Neq><FieldRef Name='Amount'/><Value Type='Number'>-1</Value></Neq>")]
        [InlineData("Amount <> 1", "<Neq><FieldRef Name='Amount'/><Value Type='Number'>1</Value></Neq>")]
        [InlineData("Amount < .5", "<Lt><FieldRef Name='Amount'/><Value Type='Number'>.5</Value></Lt>")]
        [InlineData("Amount <= 3", "<Leq><FieldRef Name='Amount'/><Value Type='Number'>3</Value></Leq>")]
        [InlineData("Amount > 3", "<Gt><FieldRef Name='Amount'/><Value Type='Number'>3</Value></Gt>")]
        [InlineData("Amount >= 3", "<Geq><FieldRef Name='Amount'/><Value Type='Number'>3</Value></Geq>")]
        [InlineData("标题 contains 'a b'", "<Contains><FieldRef Name='Title'/><Value Type='Text'>a b</Value></Contains>")]
        [InlineData("标题 BeginsWith \"a\"", "<BeginsWith><FieldRef Name='Title'/><Value Type='Text'>a</Value></BeginsWith>")]
        [InlineData("标题 = 'a<b'", "<Eq><FieldRef Name='Title'/><Value Type='Text'>a&lt;b</Value></Eq>")]
        [InlineData("标题 = \"it's\"", "<Eq><FieldRef Name='Title'/><Value Type='Text'>it&apos;s</Value></Eq>")]
        [InlineData("标题 is null", "<IsNull><FieldRef Name='Title'/></IsNull>")]
        [InlineData("标题 IS NOT NULL", "<IsNotNull><FieldRef Name='Title'/></IsNotNull>")]
        [InlineData("[Due Date] < now", "<Lt><FieldRef Name='DueDate'/><Value Type='DateTime'><Now/></Value></Lt>")]
        [InlineData("[Due Date] >= Today", "<Geq><FieldRef Name='DueDate'/><Value Type='DateTime'><Today/></Value></Geq>")]
        [InlineData("Owner = me", "<Eq><FieldRef Name='Owner'/><Value Type='Integer'><UserID Type='Integer' /></Value></Eq>")]
        [InlineData("Owner <> ME", "<Neq><FieldRef Name='Owner'/><Value Type='Integer'><UserID Type='Integer' /></Value></Neq>")]
        public void ConditionsBecomeCaml(string condition, string caml)
        {
            Assert.Equal("<Where>" + caml + "</Where>", Query("select * from test where " + condition).QueryXml);
        }

        /// <summary>
        /// AND binds tighter than OR. For example, "1 or 2 and 3" nests as Or(1, And(2, 3)).
        /// Parentheses can force And(Or(1, 2), 3).
        /// </summary>
        [Theory]
        [InlineData("Amount = 1 or Amount = 2 and Amount = 3", "<Or>1<And>23</And></Or>")]
        [InlineData("Amount = 1 AND Amount = 2 Or Amount = 3", "<Or><And>12</And>3</Or>")]
        [InlineData("(Amount = 1 or Amount = 2) and Amount = 3", "<And><Or>12</Or>3</And>")]
        [InlineData("Amount = 1 and (Amount = 2 or (Amount = 3))", "<And>1<Or>23</Or></And>")]
        public void AndBindsTighterThanOrAndParenthesesOverrideIt(string condition, string shape)
        {
            // Each digit in the shape is swapped for Amount(digit). For example,
            // "<Or>1<And>23</And></Or>" becomes an Or holding Amount = 1 and an And of Amount = 2
            // and Amount = 3.
            string caml = Regex.Replace(shape, "\\d", m => Amount(m.Value));
            Assert.Equal("<Where>" + caml + "</Where>", Query("SeLeCt * From test WHERE " + condition).QueryXml);
        }

        [Fact]
        public void NumbersAndKeywordsReadTheSameInEveryCulture()
        {
            CultureInfo culture = CultureInfo.CurrentCulture;
            try
            {
                // fr-FR uses a comma as its decimal separator, so 2.5 must still be read with a
                // dot.
                CultureInfo.CurrentCulture = new CultureInfo("fr-FR");
                Assert.Equal("<Where>" + Amount("2.5") + "</Where>", Query("select * from test where Amount = 2.5").QueryXml);
                // In tr-TR, an upper-case 'i' becomes a dotted capital I. The keyword contains
                // must therefore be matched without depending on the culture.
                CultureInfo.CurrentCulture = new CultureInfo("tr-TR");
                Assert.StartsWith("<Where><Contains>", Query("select * from test where 标题 contains 'i'").QueryXml);
            }
            finally
            {
                // Restored even when an assertion fails, so later tests run under the original
                // culture.
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void SelectGivesViewFieldsAndStarGivesNull()
        {
            // Columns become FieldRefs in select order, using internal names, while * leaves
            // ViewFields null.
            Assert.Equal("<FieldRef Name='Title'/><FieldRef Name='DueDate'/>", Query("select 标题, [Due Date] from test").ViewFields);
            Assert.Null(Query("select * from test").ViewFields);
        }

        [Fact]
        public void OrderByAndGroupByFollowTheWhere()
        {
            FriendlyQuery fq = Query("select * from test where Amount = 1 order by Amount desc, 标题 asc group by [Order]");
            // Descending gives Ascending='FALSE', and asc gives no attribute at all. [Order]
            // resolves to the field named Category. SPList.GetItems still sorts by the GroupBy
            // keys ahead of the OrderBy keys, whatever order they appear in here.
            Assert.Equal("<Where>" + Amount("1") + "</Where>"
                + "<OrderBy><FieldRef Name='Amount' Ascending='FALSE' /><FieldRef Name='Title' /></OrderBy>"
                + "<GroupBy><FieldRef Name='Category' /></GroupBy>", fq.QueryXml);
        }

        [Fact]
        public void ListAndFieldsAreFoundByTitle()
        {
            FriendlyQuery fq = Query("select [Order] from [test] where [Due Date] > 1");
            // The same SPList instance comes back because the web builds its list collection once.
            Assert.Same(SampleSite.Web.Lists["test"], fq.QueryList);
            Assert.Equal("<FieldRef Name='Category'/>", fq.ViewFields);
            // The right side "1" is passed through as a DateTime value without being checked.
            Assert.Equal("<Where><Gt><FieldRef Name='DueDate'/><Value Type='DateTime'>1</Value></Gt></Where>", fq.QueryXml);
        }

        [Theory]
        [InlineData("select 标题 标题 from test", "From|Comma was expected.")]
        [InlineData("from test", "Select was expected.")]
        [InlineData("select * from test where Amount ! 1", "Invalid operator '!'")]
        [InlineData("select * from test where Amount = 1.2.3", "Invalid number")]
        [InlineData("select * from test where Amount <", "Invalid end")]
        [InlineData("select * from test where 标题 = 'abc", "A ''' was expected.")]
        [InlineData("select [标题 from test", "A ']' was expected.")]
        [InlineData("select * from test where 标题 contains 4", "BeginsWith | Contains can only use string or ME on the right.")]
        [InlineData("select * from nolist", "Cannot find a list named 'nolist' in the web.")]
        [InlineData("select * from test order by Title", "There's no field named 'Title' in the list.")]
        public void BadQueriesThrowWithAMessage(string text, string message)
        {
            // Assert.Throws demands exactly System.Exception, not a derived type, and the messages
            // must match word for word. Fields are looked up by title, so the internal name Title
            // is rejected in the last case.
            Assert.Equal(message, Assert.Throws<Exception>(() => Query(text)).Message);
        }

        [Fact]
        public void GetQueryCarriesTheQueryFolderAndRowLimit()
        {
            FriendlyQuery fq = Query("select 标题 from test where Amount = 1");
            SPFolder folder = SampleSite.Web.GetFolder("test/Archive");
            fq.QueryFolder = folder;
            fq.RowLimit = 2;
            // GetQuery copies QueryXml, ViewFields, the folder instance and RowLimit into the
            // SPQuery. With the scope left unset here, the expected ViewAttributes is
            // Scope='FilesOnly'.
            SPQuery query = fq.GetQuery();
            Assert.Equal(fq.QueryXml, query.Query);
            Assert.Equal("<FieldRef Name='Title'/>", query.ViewFields);
            Assert.Same(folder, query.Folder);
            Assert.Equal(2u, query.RowLimit);
            Assert.Equal("Scope='FilesOnly'", query.ViewAttributes);
        }

        [Theory]
        [InlineData(FriendlyQuery.QueryScope.Default, null)]
        [InlineData(FriendlyQuery.QueryScope.ItemsInFolder, "Scope='FilesOnly'")]
        [InlineData(FriendlyQuery.QueryScope.AllItems, "Scope='Recursive'")]
        [InlineData(FriendlyQuery.QueryScope.AllItemsAndFolders, "Scope='RecursiveAll'")]
        public void ScopeSetsTheViewAttributes(FriendlyQuery.QueryScope scope, string attributes)
        {
            FriendlyQuery fq = Query("select * from test");
            fq.Scope = scope;
            // With Default, ViewAttributes stays null, so SPList.GetItems sees an empty scope and
            // returns the items and folders directly in the folder.
            Assert.Equal(attributes, fq.GetQuery().ViewAttributes);
        }

        [Theory]
        [InlineData(FriendlyQuery.QueryScope.Default, "Delta 4|Box 4")]
        [InlineData(FriendlyQuery.QueryScope.ItemsInFolder, "Delta 4")]
        [InlineData(FriendlyQuery.QueryScope.AllItems, "Zeta 42|Delta 4")]
        [InlineData(FriendlyQuery.QueryScope.AllItemsAndFolders, "Zeta 42|Delta 4|Box 4")]
        public void GetItemsSearchesTheFolderByScope(FriendlyQuery.QueryScope scope, string titles)
        {
            // Titles sort descending as text ignoring case. In Archive, Box 4 is a folder (only
            // ItemsInFolder drops it), and Zeta 42 lies in a subfolder (only the recursive scopes
            // find it).
            FriendlyQuery fq = Query("select * from test where 标题 contains '4' order by 标题 desc");
            fq.QueryFolder = SampleSite.Web.GetFolder("test/Archive");
            fq.Scope = scope;
            Assert.Equal(titles, string.Join("|", fq.GetItems().Select(i => i.Title)));
        }

        [Fact]
        public void GetItemsGroupsOrdersAndLimitsTheCurrentUsersItems()
        {
            // me compares Owner with the site's CurrentUserId. Rows are sorted by Category and
            // then by ascending Amount, and RowLimit then keeps the first four of that sorted
            // order.
            FriendlyQuery fq = Query("select * from test where Owner = me group by [Order] order by Amount");
            fq.Scope = FriendlyQuery.QueryScope.AllItems;
            fq.RowLimit = 4;
            Assert.Equal("Eta|Iota 4|Epsilon|Gamma 14", string.Join("|", fq.GetItems().Select(i => i.Title)));
        }
    }
}
