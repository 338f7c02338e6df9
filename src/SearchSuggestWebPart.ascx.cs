/*
 * Renders a search box web part that connects client-side suggestion scripts to a SharePoint list
 * chosen in the editor pane. CreateChildControls emits, in order, the target list name, jQuery and
 * jQuery UI script tags, a stylesheet link, the input box with inline script globals, and finally
 * the SearchSuggest script. The inline globals are built on the server. GetFormatFields and
 * GetFieldsList turn the display format into a field list, GetQueryFields and GetCAMLQuery turn
 * the search fields into a CAML filter, and GenerateArgumentList turns the format into a
 * JavaScript String.format call. Failures are reported through AddSharePointNotification as a
 * status bar message rather than as an exception.
 */
using System;
using System.ComponentModel;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;

namespace SharePoint.Accelerators.Lists.SearchSuggest.SearchSuggestWebPart;

[ToolboxItemAttribute(false)]
public class SearchSuggestWebPart : WebPart
{
    #region Properties

    /// <summary>
    /// These fields are always prepended to the requested display fields, so they appear in
    /// displayFields even when the format names no fields.
    /// </summary>
    private readonly string _basicDisplayFields = "DisplayName, ContentType, File, Id, Created, Modified";
    /// <summary>
    /// Each resource path holds a {0} placeholder that CreateChildControls fills with the current
    /// web's server-relative URL.
    /// </summary>
    private string _jQueryPath = "{0}/JQuery/jquery-1.7.1.min.js";
    private string _jQueryUIPath = "{0}/JQuery/jquery-ui-1.8.17.custom.min.js";
    private string _searchSuggestPath = "{0}/JQuery/SearchSuggest.js";
    private string _cssFile = "{0}/JQuery/CSS/ui-lightness/jquery-ui-1.8.17.custom.css";
    /// <summary>
    /// Stays empty until the ListName setter is given a name that exists in the current web.
    /// </summary>
    private string _listName = "";
    private string _displayFieldsFormat = "Result: [Title]";
    /// <summary>
    /// Semicolon-separated internal field names, which GetQueryFields splits and trims.
    /// </summary>
    private string _queryFields = "Title";
    private string _searchLabel = "Search for: ";
    private string _textBoxWidth = "300px"; 

    public SearchSuggestWebPart()
    {
    }

    [Personalizable(PersonalizationScope.Shared)]
    [WebBrowsable(true)]
    [WebDisplayName("Search TextBox Width")]
    [WebDescription("Search TextBox Width.")]
    public string TextBoxWidth
    {
        get { return _textBoxWidth; }
        set { _textBoxWidth = value; }
    }

    [WebBrowsable(true)]
    [WebDisplayName("Search Label")]
    [WebDescription("Search Label.")]
    [Personalizable(PersonalizationScope.Shared)]
    public string SearchLabel
    {
        get { return _searchLabel; }
        set { _searchLabel = value; }
    }

    /// <summary>
    ///  The name of the list that will be searched.
    /// </summary>
    [Category("Search")]
    [WebDisplayName("List Name")]
    [WebDescription("Name of the list that will be searched")]
    [WebBrowsable(true)]
    [Personalizable(PersonalizationScope.Shared)]
    public string ListName
    {
        get { return _listName; }
        // The name is checked against the current web at assignment time, so this setter needs
        // SPContext.Current. An unknown name is stored as an empty string instead of being
        // rejected, and that later disables the search box.
        set
        {
            var web = SPContext.Current.Web;
            if (web.ListExists(value))
            {
                _listName = value;
            }
            else
            {
                _listName = "";
            }
        }
    }

    /// <summary>
    ///  Format to display the search results.
    ///  The fields in the format will be contained in square brackets [ ]
    /// </summary>
    [Category("Search")]
    [Personalizable(PersonalizationScope.Shared)]
    [WebBrowsable(true)]
    [WebDisplayName("Display Fields Format")]
    [WebDescription("Format output search results. Each field should be in square brackets.")]
    public string DisplayFieldsFormat
    {
        get { return _displayFieldsFormat; }
        set { _displayFieldsFormat = value; }
    }

    /// <summary>
    ///  The list of fields that will be searched
    /// </summary>
    [Category("Search")]
    [Personalizable(PersonalizationScope.Shared)]
    [WebBrowsable(true)]
    [WebDisplayName("Search Fields")]
    [WebDescription("The list of fields that will be queried. Seperate multiple fields with semicolon.")]
    public string QueryFields
    {
        get { return _queryFields; }
        set { _queryFields = value; }
    }

    /// <summary>
    /// Path to CSS File
    /// </summary>
    [Category("Resources")]
    [WebBrowsable(true)]
    [WebDisplayName("CSS File Path")]
    [WebDescription("Path to CSS File.")]
    [Personalizable(PersonalizationScope.Shared)]
    public string CssFile
    {
        get { return _cssFile; }
        set { _cssFile = value; }
    }


    /// <summary>
    /// Path to SearchSuggest.Js File
    /// </summary>
    [Category("Resources")]
    [WebBrowsable(true)]
    [WebDisplayName("Search Suggest Path")]
    [WebDescription("Path to Search Sugest Library.")]
    [Personalizable(PersonalizationScope.Shared)]
    public string SearchSuggestPath
    {
        get { return _searchSuggestPath; }
        set { _searchSuggestPath = value; }
    }

    /// <summary>
    /// Path to JQuery UI Library
    /// </summary>
    [Category("Resources")]
    [WebBrowsable(true)]
    [WebDisplayName("JQuery UI Path")]
    [WebDescription("Path to JQuery UI Library.")]
    [Personalizable(PersonalizationScope.Shared)]
    public string JQueryUIPath
    {
        get { return _jQueryUIPath; }
        set { _jQueryUIPath = value; }
    }

    /// <summary>
    ///  Path to JQuery library file
    /// </summary>
    [Category("Resources")]
    [WebBrowsable(true)]
    [WebDisplayName("JQuery Path")]
    [WebDescription("Path to JQuery Library.")]
    [Personalizable(PersonalizationScope.Shared)]
    public string JQueryPath
    {
        get { return _jQueryPath; }
        set { _jQueryPath = value; }
    }

    #endregion
  
    /// <summary>
    /// Adds a script that shows a status bar message. The text is JavaScript-string encoded before
    /// it is placed inside the addStatus call.
    /// </summary>
    public void AddSharePointNotification(string text)
    {
        // text has to be single line javascript
        var script = new StringBuilder();
        script.AppendLine("<script>");
        script.AppendLine("ExecuteOrDelayUntilScriptLoaded(ShowNotification, \"sp.js\");");
        script.AppendLine("function ShowNotification()");
        script.AppendLine("{");
        script.AppendLine($"SP.UI.Status.addStatus(\"Search AutoComplete for Lists\", \"{HttpUtility.JavaScriptStringEncode(text)}\", true);");
        script.AppendLine("}");
        script.AppendLine("</script>");
        Controls.Add(new LiteralControl(script.ToString()));
    }

    protected override void CreateChildControls()
    {
        try
        {
            var webUrl = SPContext.Current.Web.ServerRelativeUrl;

            // A root web reports "/", which is blanked so that "{0}/JQuery/..." becomes
            // "/JQuery/..." rather than "//JQuery/...".
            if (webUrl == "/")
            {
                webUrl = "";
            }

            // Set List Name
            var llist = new LiteralControl();
            // Emitted first so that the global targetList comes before every script tag added
            // below.
            llist.Text = $"<script type=\"text/javascript\">var targetList = '{HttpUtility.JavaScriptStringEncode(ListName)}';</script>";
            Controls.Add(llist);

            var jq = new HtmlGenericControl("script");
            jq.Attributes.Add("type", "text/javascript");
            jq.Attributes.Add("src", string.Format(JQueryPath, webUrl));
            Controls.Add(jq);

            var jqui = new HtmlGenericControl("script");
            jqui.Attributes.Add("type", "text/javascript");
            jqui.Attributes.Add("src", string.Format(JQueryUIPath, webUrl));
            Controls.Add(jqui);

            var css = new HtmlGenericControl("LINK");
            css.Attributes.Add("rel", "stylesheet");
            css.Attributes.Add("type", "text/css");
            css.Attributes.Add("href", string.Format(CssFile, webUrl));
            Controls.Add(css);

            // The input starts disabled and with no display form URL. These values change only
            // when the configured list exists in this web; otherwise the error message is appended
            // after the box.
            var disabled = "disabled='disabled'";
            var defaultDisplayFormUrl = "";
            var error = "";

            var web = SPContext.Current.Web;
            if (web.ListExists(ListName))
            {
                defaultDisplayFormUrl = web.Lists[ListName].DefaultDisplayFormUrl;
                disabled = "";
            }
            else
            {
                error = "<div style=\"color:red\">Please enter a list name (via Edit Web Part pane)!</div>";
            }

            var input = new LiteralControl();
            // The label and width are HTML-encoded because they come from editable web part
            // properties.
            input.Text =
                $"<div class=\"demo\"><div class=\"ui-widget\"><label for=\"tags\">{HttpUtility.HtmlEncode(SearchLabel)}</label><input title=\"Search...\" style=\"width:{HttpUtility.HtmlAttributeEncode(TextBoxWidth)}\" id=\"tags\" {disabled}></div></div>";

            input.Text += "<style>input.exampleText {color: #aaa;}</style>";

            input.Text += "<script type=\"text/javascript\">";
            input.Text += $"var defaultDisplayFormUrl = '{HttpUtility.JavaScriptStringEncode(defaultDisplayFormUrl)}';";
            // With the default format "Result: [Title]" this yields "DisplayName, ContentType,
            // File, Id, Created, Modified, Title". A format with no bracketed fields leaves a
            // trailing ", ".
            input.Text +=
                $"var displayFields = '{HttpUtility.JavaScriptStringEncode(_basicDisplayFields + ", " + GetFieldsList(GetFormatFields(DisplayFieldsFormat)))}';";
            // Built on the server from the list's field types. GetCAMLQuery supplies a Title-only
            // query when the list or a field cannot be resolved.
            input.Text += $"var camlQuery = '{HttpUtility.JavaScriptStringEncode(GetCAMLQuery(GetQueryFields(QueryFields), ListName))}';";
            // Emits a client function that formats one item's field values. For the default format
            // it returns String.format("Result: {0}", fieldValues["Title"]).
            input.Text +=
                $"function GetFieldValues(fieldValues) {{ return {GenerateArgumentList(DisplayFieldsFormat)}; }}";
            input.Text += "</script>";
            
            input.Text += error;

            Controls.Add(input);

            // Added last, after the inline globals and library tags, so those are already declared
            // when this script runs in document order.
            var ss = new HtmlGenericControl("script");
            ss.Attributes.Add("type", "text/javascript");
            ss.Attributes.Add("src", string.Format(SearchSuggestPath, webUrl));
            Controls.Add(ss);
        }
        catch (Exception ex)
        {
            // Any failure while building the controls becomes a status bar message instead of
            // breaking the page.
            AddSharePointNotification(ex.Message);
        }
        finally
        {
            // Runs after both success and failure, so the base control setup always happens.
            base.CreateChildControls();
        }
    }

    protected override void RenderContents(HtmlTextWriter writer)
    {
        base.RenderContents(writer);
    }

    /// <summary>
    /// Returns the text inside each bracket pair, in order. The lazy match makes "[Title] by
    /// [Author]" give Title and Author rather than one long match. No brackets gives an empty
    /// array, and "[]" gives an empty string.
    /// </summary>
    private string[] GetFormatFields(string FieldsFormat)
    {
        var expression = "\\[(.*?)\\]";
        var mc = Regex.Matches(FieldsFormat, expression);
        var ret = new string[mc.Count];
        var i = 0;
        foreach (Match m in mc)
        {
            ret[i++] = m.Groups[1].ToString();
        }
        return ret;
    }

    private string[] GetQueryFields(string FieldList)
    {
        // Splits on semicolons and trims each part, so "Title; Body" gives Title and Body. A
        // trailing semicolon leaves an empty entry.
        var extrafields = FieldList.Split(new[] { ';' });
        for (var i = 0; i < extrafields.Length; i++)
            extrafields[i] = extrafields[i].Trim();
        return extrafields;
    }

    /// <summary>
    /// Builds a CAML filter that matches the search text against every listed field and excludes
    /// folders.
    /// </summary>
    private string GetCAMLQuery(string[] FieldsList, string ListName)
    {
        string sRet;
        try
        {
            var list = SPContext.Current.Web.Lists[ListName];
            var sCamlFields = "";
            foreach (var internalField in FieldsList)
            {
                // Looks up each field by internal name to get its CAML value type. BusinessData
                // fields are queried as Text.
                var sType = list.Fields.GetFieldByInternalName(internalField).TypeAsString;

                if (sType == "BusinessData")
                    sType = "Text";
                
                // The doubled braces survive string.Format as a literal {0} placeholder in the
                // emitted query.
                var sCAML = string.Format(
                    @"<Contains><FieldRef Name=""{0}"" /><Value Type=""{1}"">{{0}}</Value></Contains>", internalField,
                    sType);

                if (sCamlFields.Length == 0)
                {
                    sCamlFields = sCAML;
                }
                else
                {
                    // Fields are nested from left to right, so A, B, C become <Or><Or>A
                    // B</Or>C</Or>.
                    sCamlFields = string.Format(@"<Or>{0}{1}</Or>", sCamlFields, sCAML);
                }
            }
            // The field conditions are combined with a ContentType not-equal-Folder test, so
            // folder items never match.
            sRet = string.Format(@"<And>{0}{1}</And>", sCamlFields, @"<Neq><FieldRef Name=""ContentType"" /><Value Type=""Computed"">Folder</Value></Neq>");
        }
        catch (Exception e)
        {
            // Apostrophes are removed from the message before it is shown. Any exception, such as
            // an unknown list or field, falls back to a Contains query on Title alone.
            AddSharePointNotification(e.Message.Replace("'", ""));
            sRet = @"<Contains><FieldRef Name=""Title"" /><Value Type=""Text"">{0}</Value></Contains>";
        }

        return sRet;
    }
    /// <summary>
    /// Joins the field names with ", ". An empty array yields an empty string.
    /// </summary>
    private string GetFieldsList(string[] FieldsList)
    {
        var sFieldsList = new StringBuilder();

        foreach (var internalField in FieldsList)
        {
            if (sFieldsList.Length == 0)
            {
                sFieldsList.Append(internalField);
            }
            else
            {
                sFieldsList.Append($", {internalField}");
            }
        }
        return sFieldsList.ToString();
    }

    /// <summary>
    /// Rewrites the format so each bracketed field becomes a numbered placeholder, and builds the
    /// matching fieldValues lookups as arguments. "Result: [Title]" becomes String.format("Result:
    /// {0}", fieldValues["Title"]).
    /// </summary>
    private string GenerateArgumentList(string FieldsFormat)
    {
        var sFields = GetFormatFields(FieldsFormat);
        var sAdapted = FieldsFormat;
        var sArgs = new StringBuilder();

        var par = 0;

        foreach (var field in sFields)
        {
            // Each field is replaced by its position index. With "[A] and [A]", the first pass
            // turns both occurrences into {0} and the second pass finds nothing, yet two arguments
            // are still appended.
            sAdapted = sAdapted.Replace("[" + field + "]", "{" + (par++) + "}");
            if (sArgs.Length == 0)
            {
                sArgs.Append($"fieldValues[\"{HttpUtility.JavaScriptStringEncode(field)}\"]");
            }
            else
            {
                sArgs.Append($", fieldValues[\"{HttpUtility.JavaScriptStringEncode(field)}\"]");
            }
        }
        // The adapted format is encoded because it sits inside a double-quoted JavaScript literal.
        // The arguments are emitted as code, with each field name encoded within its own lookup.
        return $"String.format(\"{HttpUtility.JavaScriptStringEncode(sAdapted)}\", {sArgs.ToString()})";
    }
}
