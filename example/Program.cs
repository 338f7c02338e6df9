// Stands in for SharePoint, the host program, which can't run here: it builds a site with the
// stand-in object model (stubs/Microsoft.SharePoint), creates the web part for each request, sets its
// properties from the query string as the Edit Web Part pane does, and serves the part's page and
// the files that the page names.
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;

namespace SharePoint.Accelerators.Lists.SearchSuggest.SearchSuggestWebPart.Example;

public static class Program
{
    // The items of the list "Tasks", handed to stubs/sp.js by the page.
    private const string Items = @"{""Tasks"": [
{""ID"": 1, ""Title"": ""Order paper"", ""Body"": ""For the printer on floor 2"", ""ContentType"": ""Item""},
{""ID"": 2, ""Title"": ""Book the meeting room"", ""Body"": ""Budget review with the team"", ""ContentType"": ""Item""},
{""ID"": 3, ""Title"": ""Budget 2027"", ""Body"": ""Draft the figures for next year"", ""ContentType"": ""Item""},
{""ID"": 4, ""Title"": ""Budget papers"", ""Body"": ""Old drafts"", ""ContentType"": ""Folder""},
{""ID"": 5, ""Title"": ""Call the printer service"", ""Body"": ""Paper jam again"", ""ContentType"": ""Item""}]}";

    private static readonly string[] Served = { "/node_modules/", "/src/JQuery/", "/stubs/" };

    /// <summary>
    /// Sets up the site before listening, because the web part reads SPContext.Current when it
    /// renders. The loop then handles one request at a time and never ends, so a slow request
    /// delays every later one.
    /// </summary>
    public static void Main(string[] args)
    {
        // The list's display form URL assumes the site sits at "/"; the page's scripts get it from
        // the part.
        var list = new SPList { Title = "Tasks", DefaultDisplayFormUrl = "/Lists/Tasks/DispForm.aspx" };
        list.Fields.Add(new SPField { InternalName = "Title", TypeAsString = "Text" });
        list.Fields.Add(new SPField { InternalName = "Body", TypeAsString = "Note" });
        var web = new SPWeb { ServerRelativeUrl = "/" };
        web.Lists.Add(list);
        SPContext.Current = new SPContext { Web = web };

        // Walks four directories up from the build output folder. Every file path requested is
        // resolved under this root.
        var root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
        var address = $"http://127.0.0.1:{(args.Length > 0 ? args[0] : "8080")}/";
        var listener = new HttpListener();
        listener.Prefixes.Add(address);
        listener.Start();
        Console.WriteLine($"Serving the web part on {address}");

        while (true)
        {
            var context = listener.GetContext();
            var path = context.Request.Url.AbsolutePath;
            // Leading slashes are trimmed because Path.Combine drops root when its second argument
            // is rooted.
            var file = Path.Combine(root, HttpUtility.UrlDecode(path).TrimStart('/'));
            byte[] body;
            if (path == "/")
            {
                // Only the bare path renders the page. Its query string, such as
                // ?ListName=Tasks&QueryFields=Title;Body, sets the part's properties.
                body = Encoding.UTF8.GetBytes(RenderPage(context.Request.QueryString));
                context.Response.ContentType = "text/html; charset=utf-8";
            }
            else if (Array.Exists(Served, path.StartsWith) && File.Exists(file))
            {
                // A file is sent only if the path starts with one of the Served prefixes and the
                // file exists. Its content type comes from the file's extension.
                body = File.ReadAllBytes(file);
                context.Response.ContentType = MimeMapping.GetMimeMapping(file);
            }
            else
            {
                // Any other path, including a missing file under a served prefix, gets a 404 with
                // a short text body.
                body = Encoding.UTF8.GetBytes("Not found");
                context.Response.StatusCode = 404;
            }
            context.Response.OutputStream.Write(body, 0, body.Length);
            // Closing sends the response and ends the exchange so the client can finish loading.
            context.Response.Close();
        }
    }

    /// <summary>
    /// A new part is built for each request, so properties set by one query never carry over to the
    /// next. Its script and style paths point under the Served prefixes so this server can deliver
    /// them.
    /// </summary>
    private static string RenderPage(NameValueCollection query)
    {
        var part = new SearchSuggestWebPart
        {
            JQueryPath = "{0}/node_modules/jquery/tmp/jquery.js",
            JQueryUIPath = "{0}/node_modules/jquery-ui-dist/jquery-ui.min.js",
            CssFile = "{0}/node_modules/jquery-ui-themes/themes/ui-lightness/jquery-ui.css",
            SearchSuggestPath = "{0}/src/JQuery/SearchSuggest.js"
        };
        foreach (var key in query.AllKeys)
        {
            // A query item without a name has a null key, and GetProperty would throw on null, so
            // such items are skipped.
            var property = key == null ? null : typeof(SearchSuggestWebPart).GetProperty(key);
            // Only public properties marked WebBrowsable are set, as in the Edit Web Part pane.
            // Unknown keys are ignored.
            if (property != null && property.IsDefined(typeof(WebBrowsableAttribute), true))
            {
                property.SetValue(part, query[key]);
            }
        }
        // sp.js and the list items are placed in the head so they exist before the part's scripts
        // in the body run.
        return "<!DOCTYPE html><html><head><title>Search Suggest</title><script src=\"/stubs/sp.js\"></script>"
            + $"<script>var spListItems = {Items};</script></head><body>{Render(part)}</body></html>";
    }

    // SharePoint's chrome renders a part's contents; FindControl makes the part create them.
    public static string Render(SearchSuggestWebPart part)
    {
        part.FindControl("tags");
        var text = new StringWriter();
        var writer = new HtmlTextWriter(text);
        // Each child control renders in order into one writer. Only the part's own markup comes
        // back, without a page around it.
        foreach (Control control in part.Controls)
        {
            control.RenderControl(writer);
        }
        return text.ToString();
    }
}
