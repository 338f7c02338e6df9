/*
 * Checks the web part's rendered HTML by passing it through Program.Render. Each test first calls
 * UseSite, which builds a site with one list and stores it in the static SPContext.Current, then
 * sets the part's properties and looks for exact strings in the result. Because that context is
 * shared static state, UseSite must run before the part is created or rendered. The tests cover
 * script and style paths, the script variables, list name checks, errors shown as status messages,
 * and case-insensitive list lookup.
 */
using System;
using System.Web;
using Microsoft.SharePoint;
using SharePoint.Accelerators.Lists.SearchSuggest.SearchSuggestWebPart.Example;
using Xunit;

namespace SharePoint.Accelerators.Lists.SearchSuggest.SearchSuggestWebPart.Tests;

public class SearchSuggestWebPartTests
{
    // As the host does: a site with one list "Tasks" (Title, Body, Customer) becomes the current context.
    private static SPWeb UseSite(string url)
    {
        var web = new SPWeb { ServerRelativeUrl = url };
        // The trailing slash is trimmed before the path is appended, so "/" gives
        // "/Lists/Tasks/DispForm.aspx" and "/sites/team" gives
        // "/sites/team/Lists/Tasks/DispForm.aspx".
        var list = new SPList { Title = "Tasks", DefaultDisplayFormUrl = url.TrimEnd('/') + "/Lists/Tasks/DispForm.aspx" };
        list.Fields.Add(new SPField { InternalName = "Title", TypeAsString = "Text" });
        list.Fields.Add(new SPField { InternalName = "Body", TypeAsString = "Note" });
        // The expected CAML below queries this BusinessData field with Value Type Text, while
        // Title and Body keep their own types.
        list.Fields.Add(new SPField { InternalName = "Customer", TypeAsString = "BusinessData" });
        web.Lists.Add(list);
        SPContext.Current = new SPContext { Web = web };
        return web;
    }

    /// <summary>
    /// Expected CAML sits inside a single-quoted script string, so it is compared in its
    /// JavaScript-escaped form.
    /// </summary>
    private static string Js(string value) => HttpUtility.JavaScriptStringEncode(value);

    [Fact]
    public void RendersTheBoxWithPathsAndScriptValuesFromTheProperties()
    {
        UseSite("/sites/team");
        // QueryFields may contain spaces after each semicolon. The expected displayFields list
        // ends with just the two fields named in brackets in DisplayFieldsFormat.
        var part = new SearchSuggestWebPart { ListName = "Tasks", QueryFields = "Title; Body; Customer", DisplayFieldsFormat = "[Title]: [Body]" };

        var html = Program.Render(part);

        // targetList must be set before jQuery is included.
        Assert.True(html.IndexOf("var targetList = 'Tasks';") < html.IndexOf("<script type=\"text/javascript\" src=\"/sites/team/JQuery/jquery-1.7.1.min.js\">"));
        Assert.Contains("src=\"/sites/team/JQuery/jquery-ui-1.8.17.custom.min.js\"", html);
        Assert.Contains("href=\"/sites/team/JQuery/CSS/ui-lightness/jquery-ui-1.8.17.custom.css\"", html);
        Assert.Contains("<label for=\"tags\">Search for: </label><input title=\"Search...\" style=\"width:300px\" id=\"tags\" >", html);
        Assert.Contains("var defaultDisplayFormUrl = '/sites/team/Lists/Tasks/DispForm.aspx';", html);
        Assert.Contains("var displayFields = 'DisplayName, ContentType, File, Id, Created, Modified, Title, Body';", html);
        // Three fields are joined by nested pairwise Or elements, then wrapped in And with a Neq
        // that excludes folders. {0} stays in place for the search text.
        var caml = "<And><Or><Or><Contains><FieldRef Name=\"Title\" /><Value Type=\"Text\">{0}</Value></Contains>"
            + "<Contains><FieldRef Name=\"Body\" /><Value Type=\"Note\">{0}</Value></Contains></Or>"
            + "<Contains><FieldRef Name=\"Customer\" /><Value Type=\"Text\">{0}</Value></Contains></Or>"
            + "<Neq><FieldRef Name=\"ContentType\" /><Value Type=\"Computed\">Folder</Value></Neq></And>";
        Assert.Contains($"var camlQuery = '{Js(caml)}';", html);
        // The bracketed names become {0} and {1} in the order they appear.
        Assert.Contains("function GetFieldValues(fieldValues) { return String.format(\"{0}: {1}\", fieldValues[\"Title\"], fieldValues[\"Body\"]); }", html);
        Assert.EndsWith("<script type=\"text/javascript\" src=\"/sites/team/JQuery/SearchSuggest.js\"></script>", html);
        // A successful render shows no status message.
        Assert.DoesNotContain("SP.UI.Status.addStatus", html);

        // With the site at "/", paths must not start with a double slash.
        UseSite("/");
        html = Program.Render(new SearchSuggestWebPart { ListName = "Tasks" });

        Assert.Contains("src=\"/JQuery/jquery-1.7.1.min.js\"", html);
        Assert.DoesNotContain("//JQuery/", html);
    }

    [Fact]
    public void KeepsOnlyAListNameThatTheSiteHasAndDisablesTheBoxWithoutOne()
    {
        UseSite("/");
        // The site lookup ignores case, so "tasks" is kept exactly as written, while an unknown
        // name is stored as an empty string.
        var part = new SearchSuggestWebPart { ListName = "tasks" };
        Assert.Equal("tasks", part.ListName);

        part.ListName = "No such list";
        Assert.Equal("", part.ListName);

        var html = Program.Render(part);
        Assert.Contains("id=\"tags\" disabled='disabled'>", html);
        Assert.Contains("<div style=\"color:red\">Please enter a list name (via Edit Web Part pane)!</div>", html);
    }

    [Fact]
    public void TurnsErrorsIntoStatusMessages()
    {
        UseSite("/");
        // An unknown field leaves only the valid fields in the expected CAML, without the folder
        // filter, and reports the field in a status message.
        var html = Program.Render(new SearchSuggestWebPart { ListName = "Tasks", QueryFields = "Title;Missing" });

        var fallback = "<Contains><FieldRef Name=\"Title\" /><Value Type=\"Text\">{0}</Value></Contains>";
        Assert.Contains($"var camlQuery = '{Js(fallback)}';", html);
        Assert.Contains("SP.UI.Status.addStatus(\"Search AutoComplete for Lists\", \"This list has no field named Missing.\", true);", html);

        // A null display format is expected to show a status message once sp.js has loaded, and to
        // leave out SearchSuggest.js.
        html = Program.Render(new SearchSuggestWebPart { ListName = "Tasks", DisplayFieldsFormat = null });

        Assert.Contains("ExecuteOrDelayUntilScriptLoaded(ShowNotification, \"sp.js\");", html);
        Assert.Contains($"SP.UI.Status.addStatus(\"Search AutoComplete for Lists\", \"{Js(new ArgumentNullException("input").Message)}\", true);", html);
        Assert.DoesNotContain("SearchSuggest.js", html);
    }

    [Fact]
    public void ListExistsIgnoresCase()
    {
        var web = UseSite("/");

        Assert.True(web.ListExists("TASKS"));
        Assert.False(web.ListExists("Contacts"));
    }
}
