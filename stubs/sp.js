// A plain stand-in for the scripts that a SharePoint page loads (init.js, sp.js and MicrosoftAjax's
// String.format), since SharePoint can't run here. It holds only the members that the web part's
// scripts call. A query runs over the items that the page hands it in spListItems (list title:
// items), and keeps those that the view XML's <Where> (And, Or, Contains, Neq) matches.
function ExecuteOrDelayUntilScriptLoaded(func) {
    func();
}

String.format = function (format) {
    var args = arguments;
    return format.replace(/\{(\d+)\}/g, function (match, index) {
        var value = args[Number(index) + 1];
        return value == null ? "" : String(value);
    });
};

var SP = {
    UI: {
        Status: {
            // Shows the title and text in a status box at the top of the page.
            addStatus: function (title, text) {
                var status = document.createElement("div");
                status.className = "sp-status";
                status.style.cssText = "background:#ffc;border:1px solid #cc9;padding:4px";
                status.textContent = title + ": " + text;
                document.body.insertBefore(status, document.body.firstChild);
            }
        }
    },

    CamlQuery: function () {
        this.set_viewXml = function (xml) { this.viewXml = xml; };
    },

    ClientContext: {
        get_current: function () {
            var loaded = [];
            var ctx = {
                get_web: function () {
                    return { get_lists: function () { return { getByTitle: SP.getByTitle }; } };
                },
                load: function (items, include) {
                    items.fields = include.replace(/^Include\(|\)$/g, "").split(/\s*,\s*/);
                    loaded.push(items);
                },
                executeQueryAsync: function (succeeded, failed) {
                    setTimeout(function () {
                        try {
                            loaded.forEach(SP.runQuery);
                        } catch (e) {
                            failed(ctx, { get_message: function () { return e.message; } });
                            return;
                        }
                        succeeded(ctx, {});
                    });
                }
            };
            return ctx;
        }
    },

    getByTitle: function (title) {
        return {
            getItems: function (query) {
                return {
                    title: title,
                    query: query,
                    found: [],
                    getEnumerator: function () {
                        var found = this.found, index = -1;
                        return {
                            moveNext: function () { return ++index < found.length; },
                            get_current: function () { return found[index]; }
                        };
                    }
                };
            }
        };
    },

    // Fills a loaded item collection with the items of its list that its query matches.
    runQuery: function (items) {
        var lists = window.spListItems || {};
        var title = Object.keys(lists).filter(function (key) {
            return key.toLowerCase() === String(items.title).toLowerCase();
        })[0];
        if (title === undefined) {
            throw new Error("List '" + items.title + "' does not exist on this page's site.");
        }
        var view = new DOMParser().parseFromString(items.query.viewXml, "text/xml");
        var where = view.getElementsByTagName("Where")[0];
        if (view.getElementsByTagName("parsererror").length || !where || !where.firstElementChild) {
            throw new Error("The query's view XML has no valid <Where>.");
        }
        items.found = lists[title].filter(function (item) {
            return SP.matches(where.firstElementChild, item);
        }).map(function (item) {
            var values = {};
            items.fields.forEach(function (field) { values[field] = item[field]; });
            return {
                get_id: function () { return item.ID; },
                get_fieldValues: function () { return values; }
            };
        });
    },

    matches: function (node, item) {
        var children = Array.prototype.slice.call(node.children);
        var field = function () { return String(item[children[0].getAttribute("Name")] || ""); };
        switch (node.nodeName) {
            case "And":
                return children.every(function (child) { return SP.matches(child, item); });
            case "Or":
                return children.some(function (child) { return SP.matches(child, item); });
            case "Contains":
                return field().toLowerCase().indexOf(children[1].textContent.toLowerCase()) >= 0;
            case "Neq":
                return field() !== children[1].textContent;
        }
        throw new Error("The stand-in can't run the CAML element <" + node.nodeName + ">.");
    }
};
