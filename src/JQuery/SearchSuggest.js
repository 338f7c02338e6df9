// Suggest as you type: jQuery UI autocomplete on the web part's box #tags. It reads the values that
// the web part writes before it: targetList, defaultDisplayFormUrl, displayFields, camlQuery and
// GetFieldValues.
$(function () {
    var box = $("#tags");

    box.autocomplete({
        source: function (request, response) {
            // The client object model lives in sp.js, so the query waits until that script has loaded.
            ExecuteOrDelayUntilScriptLoaded(function () {
                var ctx = SP.ClientContext.get_current();
                var query = new SP.CamlQuery();
                query.set_viewXml("<View><Query><Where>" + String.format(camlQuery, request.term) + "</Where></Query></View>");
                var items = ctx.get_web().get_lists().getByTitle(targetList).getItems(query);
                ctx.load(items, "Include(" + displayFields + ")");
                ctx.executeQueryAsync(function () {
                    var suggestions = [];
                    var enumerator = items.getEnumerator();
                    while (enumerator.moveNext()) {
                        var item = enumerator.get_current();
                        suggestions.push({ label: GetFieldValues(item.get_fieldValues()), id: item.get_id() });
                    }
                    response(suggestions);
                }, function (sender, args) {
                    SP.UI.Status.addStatus("Search AutoComplete for Lists", args.get_message(), true);
                    response([]);
                });
            }, "sp.js");
        },
        // Choosing a suggestion opens the item's display form.
        select: function (event, ui) {
            window.location.href = defaultDisplayFormUrl + "?ID=" + ui.item.id;
        }
    });

    // While the box is empty and not focused, it shows its title in grey (input.exampleText).
    function showTitle() {
        if (box.val() === "") {
            box.val(box.attr("title")).addClass("exampleText");
        }
    }

    box.focus(function () {
        if (box.hasClass("exampleText")) {
            box.val("").removeClass("exampleText");
        }
    }).blur(showTitle);
    showTitle();
});
