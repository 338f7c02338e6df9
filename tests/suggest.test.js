// Starts the example host, opens its page with its scripts running, types in the box and reads the
// suggestions that SearchSuggest.js lists.
const { test } = require("node:test");
const assert = require("node:assert");
const { spawn } = require("node:child_process");
const { JSDOM } = require("jsdom");

test("typing lists the matching items, folders left out, formatted by DisplayFieldsFormat", { timeout: 120000 }, async () => {
    const host = spawn("dotnet", ["run", "--project", "example", "8181"], { cwd: `${__dirname}/..`, detached: true });
    try {
        await new Promise((resolve, reject) => {
            host.stdout.on("data", data => data.includes("Serving") && resolve());
            host.on("exit", reject);
        });
        const query = "?ListName=tasks&QueryFields=Title;Body&DisplayFieldsFormat=[Title]:%20[Body]";
        const dom = await JSDOM.fromURL(`http://127.0.0.1:8181/${query}`, { runScripts: "dangerously", resources: "usable" });
        await new Promise(resolve => dom.window.addEventListener("load", resolve));
        const box = dom.window.$("#tags");
        assert.strictEqual(box.val(), "Search...");

        box.focus().val("budget").trigger("keydown");
        let labels = [];
        for (let i = 0; i < 50 && labels.length === 0; i++) {
            await new Promise(resolve => setTimeout(resolve, 100));
            labels = [...dom.window.document.querySelectorAll("ul.ui-autocomplete li")].map(li => li.textContent);
        }
        assert.deepStrictEqual(labels, ["Book the meeting room: Budget review with the team", "Budget 2027: Draft the figures for next year"]);
        dom.window.close();
    } finally {
        process.kill(-host.pid);
    }
});
