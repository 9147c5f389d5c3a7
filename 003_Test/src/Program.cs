/*
 * Opens a SharePoint web, builds a FriendlyQuery from a SQL-like query string, prints the query
 * and view-field XML it generates, then runs the query and prints each returned item's title.
 */
using System;
using System.Linq;
using Microsoft.SharePoint;
using ZenvoRix.Tools;
using System.Xml;

namespace Test
{
  class Program
  {
    static void Main(string[] args)
    {
      try
      {
        using (SPSite site = new SPSite("Http://intranet.example/sites/hello"))
        {
          using (SPWeb web = site.OpenWeb())
          {
            FriendlyQuery fq = new FriendlyQuery(web, "select * from test where 标题 contains '4'");
            fq.Scope = FriendlyQuery.QueryScope.AllItemsAndFolders;

            XmlDocument doc = new XmlDocument();
            // The fragment is wrapped in a root element because LoadXml needs exactly one root to
            // parse it.
            doc.LoadXml("<Query>" + fq.QueryXml + "</Query>");
            doc.Save(Console.Out);
            Console.WriteLine();

            // LoadXml replaces the earlier content, so the same document can be reused here.
            doc.LoadXml("<ViewFields>" + fq.ViewFields + "</ViewFields>");
            doc.Save(Console.Out);
            Console.WriteLine();
            SPListItemCollection items = fq.GetItems();
            foreach (SPListItem item in items)
            {
              Console.WriteLine(item.Title);
            }
          }
        }
      }
      catch (Exception ex)
      {
        Console.WriteLine(ex.Message);
        Console.WriteLine(ex.StackTrace);
      }
    }
  }
}
