/*
 * Adds a case-insensitive check for whether a SharePoint web contains a list with a given title.
 */
using System.Linq;
using System.Web.UI;
using Microsoft.SharePoint;

namespace SharePoint.Accelerators.Lists.SearchSuggest.SearchSuggestWebPart;

public static class Extensions
{
    public static bool ListExists(this SPWeb web, string listName)
    {
        return web.Lists.Cast<SPList>().Any(list => string.Compare(list.Title, listName, true) == 0);
    }
}
