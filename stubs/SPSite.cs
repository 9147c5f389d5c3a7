// Stand-in for SharePoint's server object model (Microsoft.SharePoint), which can't be had here.
// SPSite reads the site from the XML file named by the environment variable SPSITE_DATA.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// A site read from the data file: a Site element whose Url matches, ignoring case.
    /// </summary>
    public class SPSite : IDisposable
    {
        private XElement _site;

        /// <summary>
        /// Opens the site at url; throws when SPSITE_DATA names no file or the file has no such site.
        /// </summary>
        /// <param name="url"></param>
        public SPSite(string url)
        {
            string path = Environment.GetEnvironmentVariable("SPSITE_DATA");
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                throw new FileNotFoundException("Cannot open the site '" + url + "': SPSITE_DATA names no site data file.");
            _site = XDocument.Load(path).Descendants("Site").FirstOrDefault(
                s => string.Equals((string)s.Attribute("Url"), url, StringComparison.OrdinalIgnoreCase));
            if (_site == null)
                throw new FileNotFoundException("There is no site at '" + url + "' in " + path + ".");
        }

        /// <summary>
        /// The site's root web.
        /// </summary>
        /// <returns></returns>
        public SPWeb OpenWeb()
        {
            return new SPWeb(_site);
        }

        /// <summary>
        /// Nothing to release.
        /// </summary>
        public void Dispose()
        {
        }
    }

    /// <summary>
    /// A web with the lists of its site.
    /// </summary>
    public class SPWeb : IDisposable
    {
        private SPListCollection _lists;

        internal SPWeb(XElement site)
        {
            _lists = new SPListCollection(site);
        }

        /// <summary>
        /// Lists by title
        /// </summary>
        public SPListCollection Lists
        {
            get { return _lists; }
        }

        /// <summary>
        /// Gets a folder from its url: the list title and the folder names joined by '/'.
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public SPFolder GetFolder(string url)
        {
            string[] names = url.Split('/');
            XElement folder = _lists[names[0]].Element;
            foreach (string name in names.Skip(1))
            {
                folder = folder.Elements("Folder").FirstOrDefault(f => (string)f.Attribute("Title") == name);
                if (folder == null)
                    throw new FileNotFoundException("There is no folder '" + url + "' in the web.");
            }
            return new SPFolder(folder);
        }

        /// <summary>
        /// Nothing to release.
        /// </summary>
        public void Dispose()
        {
        }
    }

    /// <summary>
    /// The lists of a web.
    /// </summary>
    public class SPListCollection
    {
        private List<SPList> _lists;

        internal SPListCollection(XElement site)
        {
            _lists = site.Elements("List").Select(l => new SPList(l)).ToList();
        }

        /// <summary>
        /// The list with this title; throws when there is none.
        /// </summary>
        /// <param name="title"></param>
        /// <returns></returns>
        public SPList this[string title]
        {
            get
            {
                SPList list = _lists.FirstOrDefault(l => (string)l.Element.Attribute("Title") == title);
                if (list == null)
                    throw new ArgumentException("There is no list titled '" + title + "' in the web.");
                return list;
            }
        }
    }

    /// <summary>
    /// A folder of a list, or the list's root.
    /// </summary>
    public class SPFolder
    {
        internal XElement Element;

        internal SPFolder(XElement folder)
        {
            Element = folder;
        }
    }

    /// <summary>
    /// A field of a list.
    /// </summary>
    public class SPField
    {
        /// <summary>
        /// Display title
        /// </summary>
        public string Title { get; internal set; }

        /// <summary>
        /// Internal name, under which items hold their values
        /// </summary>
        public string InternalName { get; internal set; }

        /// <summary>
        /// Type name, such as Text, Number, DateTime or User
        /// </summary>
        public string TypeAsString { get; internal set; }
    }

    /// <summary>
    /// The query that SPList.GetItems runs. ViewFields is kept but left unused: items carry all
    /// their values.
    /// </summary>
    public class SPQuery
    {
        /// <summary>
        /// CAML: Where, OrderBy and GroupBy side by side
        /// </summary>
        public string Query { get; set; }

        /// <summary>
        /// CAML FieldRefs of the fields to return
        /// </summary>
        public string ViewFields { get; set; }

        /// <summary>
        /// Folder to search from; the list's root when null
        /// </summary>
        public SPFolder Folder { get; set; }

        /// <summary>
        /// Most items to return
        /// </summary>
        public uint RowLimit { get; set; }

        /// <summary>
        /// Such as Scope='Recursive'
        /// </summary>
        public string ViewAttributes { get; set; }
    }
}
