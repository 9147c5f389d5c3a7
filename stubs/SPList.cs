// Stand-in for SharePoint's server object model (Microsoft.SharePoint), which can't be had here.
// GetItems runs the CAML of an SPQuery on the items in the site data file; ViewFields is not used.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// A list: its Field elements, and its Item and Folder elements, folders nesting.
    /// </summary>
    public class SPList
    {
        internal XElement Element;
        private List<SPField> _fields;

        internal SPList(XElement list)
        {
            Element = list;
            _fields = list.Elements("Field").Select(f => new SPField
            {
                Title = (string)f.Attribute("Title"),
                InternalName = (string)f.Attribute("InternalName"),
                TypeAsString = (string)f.Attribute("Type")
            }).ToList();
        }

        /// <summary>
        /// Fields of the list
        /// </summary>
        public List<SPField> Fields
        {
            get { return _fields; }
        }

        /// <summary>
        /// The items and folders that match the query, in its order.
        /// Scope: none gives items and folders in the folder, FilesOnly its items, Recursive the
        /// items of all its subfolders too, RecursiveAll their items and folders.
        /// </summary>
        /// <param name="query"></param>
        /// <returns></returns>
        public SPListItemCollection GetItems(SPQuery query)
        {
            XElement root = query.Folder != null ? query.Folder.Element : Element;
            string scope = Regex.Match(query.ViewAttributes ?? "", "Scope=['\"](\\w+)['\"]").Groups[1].Value;
            bool folders = scope == "" || scope == "RecursiveAll";
            IEnumerable<XElement> rows = scope.StartsWith("Recursive") ? root.Descendants() : root.Elements();
            rows = rows.Where(e => e.Name == "Item" || (folders && e.Name == "Folder"));

            XElement caml = XElement.Parse("<Query>" + query.Query + "</Query>");
            XElement where = caml.Element("Where");
            if (where != null)
            {
                XElement condition = where.Elements().First();
                rows = rows.Where(e => Match(condition, e));
            }
            // Group fields sort ahead of the order fields.
            IOrderedEnumerable<XElement> sorted = rows.OrderBy(e => 0);
            foreach (XElement key in caml.Elements("GroupBy").Concat(caml.Elements("OrderBy")).Elements("FieldRef"))
            {
                string name = (string)key.Attribute("Name");
                string type = _fields.Where(f => f.InternalName == name).Select(f => f.TypeAsString).FirstOrDefault();
                IComparer<string> comparer = Comparer<string>.Create((a, b) => Compare(type, a, b));
                if (string.Equals((string)key.Attribute("Ascending"), "FALSE", StringComparison.OrdinalIgnoreCase))
                    sorted = sorted.ThenByDescending(e => (string)e.Attribute(name), comparer);
                else
                    sorted = sorted.ThenBy(e => (string)e.Attribute(name), comparer);
            }
            return new SPListItemCollection(sorted.Take((int)Math.Min(query.RowLimit, int.MaxValue))
                .Select(e => new SPListItem(e)).ToList());
        }

        /// <summary>
        /// Tests an item against a CAML condition: And, Or, IsNull, IsNotNull or a comparison.
        /// </summary>
        private bool Match(XElement condition, XElement item)
        {
            string op = condition.Name.LocalName;
            if (op == "And")
                return condition.Elements().All(c => Match(c, item));
            if (op == "Or")
                return condition.Elements().Any(c => Match(c, item));
            string value = (string)item.Attribute((string)condition.Element("FieldRef").Attribute("Name"));
            if (op == "IsNull" || op == "IsNotNull")
                return string.IsNullOrEmpty(value) == (op == "IsNull");
            if (string.IsNullOrEmpty(value))
                return false;

            XElement valueElement = condition.Element("Value");
            string type = (string)valueElement.Attribute("Type");
            XElement special = valueElement.Elements().FirstOrDefault();
            string given = valueElement.Value;
            if (special != null && special.Name == "Today")
                given = DateTime.Today.ToString("s", CultureInfo.InvariantCulture);
            else if (special != null && special.Name == "Now")
                given = DateTime.Now.ToString("s", CultureInfo.InvariantCulture);
            else if (special != null && special.Name == "UserID")
                given = (string)Element.Parent.Attribute("CurrentUserId");

            switch (op)
            {
                case "Contains":
                    return value.IndexOf(given, StringComparison.OrdinalIgnoreCase) >= 0;
                case "BeginsWith":
                    return value.StartsWith(given, StringComparison.OrdinalIgnoreCase);
                case "Eq":
                    return Compare(type, value, given) == 0;
                case "Neq":
                    return Compare(type, value, given) != 0;
                case "Lt":
                    return Compare(type, value, given) < 0;
                case "Leq":
                    return Compare(type, value, given) <= 0;
                case "Gt":
                    return Compare(type, value, given) > 0;
                case "Geq":
                    return Compare(type, value, given) >= 0;
            }
            throw new NotSupportedException("Unknown CAML element <" + op + ">.");
        }

        /// <summary>
        /// Compares two values as the type says: numbers, dates, or text ignoring case. An empty
        /// value comes first.
        /// </summary>
        private static int Compare(string type, string a, string b)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b))
                return (string.IsNullOrEmpty(b) ? 1 : 0) - (string.IsNullOrEmpty(a) ? 1 : 0);
            switch (type)
            {
                case "Number":
                case "Integer":
                case "Counter":
                case "Currency":
                    return double.Parse(a, CultureInfo.InvariantCulture).CompareTo(double.Parse(b, CultureInfo.InvariantCulture));
                case "DateTime":
                    return DateTime.Parse(a, CultureInfo.InvariantCulture).CompareTo(DateTime.Parse(b, CultureInfo.InvariantCulture));
            }
            return string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// An item or a folder of a list.
    /// </summary>
    public class SPListItem
    {
        private XElement _element;

        internal SPListItem(XElement element)
        {
            _element = element;
        }

        /// <summary>
        /// The item's title, or the folder's name
        /// </summary>
        public string Title
        {
            get { return (string)_element.Attribute("Title"); }
        }
    }

    /// <summary>
    /// The items that SPList.GetItems returns.
    /// </summary>
    public class SPListItemCollection : IEnumerable<SPListItem>
    {
        private List<SPListItem> _items;

        internal SPListItemCollection(List<SPListItem> items)
        {
            _items = items;
        }

        /// <summary>
        /// Enumerates the items in order.
        /// </summary>
        /// <returns></returns>
        public IEnumerator<SPListItem> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
