// A plain stand-in for SharePoint's server object model: SharePoint, the host program, can't run
// here. It holds only the members that the web part calls, and the host's code (the example, the
// tests) builds the site and sets SPContext.Current.
using System;
using System.Collections.Generic;

namespace Microsoft.SharePoint;

public class SPContext
{
    public static SPContext Current { get; set; }

    public SPWeb Web { get; set; }
}

public class SPWeb
{
    public string ServerRelativeUrl { get; set; } = "/";

    public SPListCollection Lists { get; } = new SPListCollection();
}

public class SPListCollection : List<SPList>
{
    /// <summary>
    /// Title match ignores case; a title that the site lacks throws ArgumentException.
    /// </summary>
    public SPList this[string title] =>
        Find(list => string.Equals(list.Title, title, StringComparison.OrdinalIgnoreCase))
        ?? throw new ArgumentException($"This site has no list titled '{title}'.");
}

public class SPList
{
    public string Title { get; set; }

    public string DefaultDisplayFormUrl { get; set; }

    public SPFieldCollection Fields { get; } = new SPFieldCollection();
}

public class SPFieldCollection : List<SPField>
{
    public SPField GetFieldByInternalName(string name)
    {
        return Find(field => field.InternalName == name)
            ?? throw new ArgumentException($"This list has no field named '{name}'.");
    }
}

public class SPField
{
    public string InternalName { get; set; }

    public string TypeAsString { get; set; }
}
