// The settings page: shows the state the server sends and sends the user's changes back.
// Session protocol (relative to the page): POST xapp/open, GET xapp/poll, POST xapp/send,
// POST xapp/close.
(function ()
{
    var session = null;
    var outbox = [];
    var sending = false;
    var apps = [];
    var states = [];

    function $(aId)
    {
        return document.getElementById(aId);
    }

    function text(aValue)
    {
        return aValue === null || aValue === undefined ? "" : String(aValue);
    }

    function yesNo(aValue)
    {
        return aValue ? "yes" : "no";
    }

    function status(aText)
    {
        $("status").textContent = aText;
    }

    function open()
    {
        session = null;
        fetch("xapp/open", { method: "POST" })
            .then(function (aResponse)
            {
                if (!aResponse.ok)
                {
                    throw new Error(aResponse.status);
                }
                return aResponse.json();
            })
            .then(function (aResult)
            {
                session = aResult.Session;
                status("");
                poll(session);
                pump();
            })
            .catch(function ()
            {
                status("Not connected");
                setTimeout(open, 2000);
            });
    }

    function poll(aSession)
    {
        if (session !== aSession)
        {
            return;
        }
        fetch("xapp/poll?session=" + encodeURIComponent(aSession), { cache: "no-store" })
            .then(function (aResponse)
            {
                if (aResponse.status === 404)
                {
                    if (session === aSession)
                    {
                        open();
                    }
                    return null;
                }
                if (!aResponse.ok)
                {
                    throw new Error(aResponse.status);
                }
                return aResponse.json();
            })
            .then(function (aMessages)
            {
                if (aMessages !== null)
                {
                    aMessages.forEach(receive);
                    poll(aSession);
                }
            })
            .catch(function ()
            {
                status("Not connected");
                setTimeout(function () { poll(aSession); }, 2000);
            });
    }

    // Messages go one at a time, in order.
    function send(aName, aValue)
    {
        outbox.push({ name: aName, value: String(aValue) });
        pump();
    }

    function pump()
    {
        if (sending || session === null || outbox.length === 0)
        {
            return;
        }
        sending = true;
        var message = outbox.shift();
        fetch("xapp/send?session=" + encodeURIComponent(session), { method: "POST", body: new URLSearchParams(message) })
            .catch(function () { })
            .then(function ()
            {
                sending = false;
                pump();
            });
    }

    function receive(aMessage)
    {
        var handler = handlers[aMessage.Name];

        if (handler)
        {
            handler(aMessage.Value);
        }
    }

    var handlers =
    {
        SetProduct: function (aValue)
        {
            $("product").textContent = text(aValue.Product);
            $("version").textContent = text(aValue.Version);
        },

        SetAdvancedAdapters: function (aValue)
        {
            var select = $("adapter");

            select.textContent = "";
            aValue.Adapters.forEach(function (aName)
            {
                var option = document.createElement("option");
                option.textContent = text(aName);
                select.appendChild(option);
            });
            select.selectedIndex = aValue.Current;
        },

        SetWebApps: function (aValue)
        {
            apps = aValue.Value;
            renderApps();
        },

        SetWebAppsState: function (aValue)
        {
            states = aValue.Value;
            renderApps();
        },

        SetTunesState: function (aValue)
        {
            $("tunes-enabled").checked = aValue.Enabled;
            $("tunes-refreshing").textContent = yesNo(aValue.Refreshing);
            $("tunes-last-scan").textContent = text(aValue.LastScan);
        },

        SetTunesLocation: function (aValue)
        {
            $("tunes-location").value = text(aValue);
        },

        SetTunesLocationButtons: function (aValue)
        {
            $("tunes-location-save").disabled = !aValue.Value.Save;
            $("tunes-location-revert").disabled = !aValue.Value.Revert;
            $("tunes-location-default").disabled = !aValue.Value.Default;
        },

        SetPlaylists: function (aValue)
        {
            $("playlists").checked = aValue;
        }
    };

    // A row per web app, joining its description (SetWebApps) and its state (SetWebAppsState) by Id.
    function renderApps()
    {
        var body = $("apps").tBodies[0];
        var rows = apps.length > 0 ? apps : states;

        body.textContent = "";
        rows.forEach(function (aRow)
        {
            var app = {};
            var field;

            for (field in aRow)
            {
                app[field] = aRow[field];
            }
            states.forEach(function (aState)
            {
                if (aState.Id === aRow.Id)
                {
                    for (field in aState)
                    {
                        app[field] = aState[field];
                    }
                }
            });

            var tr = document.createElement("tr");

            var enabled = document.createElement("input");
            enabled.type = "checkbox";
            enabled.checked = !!app.Enabled;
            enabled.addEventListener("change", function ()
            {
                send("plugin", (enabled.checked ? "" : "!") + app.Id);
            });
            cell(tr).appendChild(enabled);

            cell(tr).textContent = text(app.Name);
            cell(tr).textContent = text(app.Description);
            cell(tr).textContent = text(app.Type);
            cell(tr).textContent = "Enabled" in app ? yesNo(app.Active) : "";
            cell(tr).textContent = "Enabled" in app ? yesNo(app.Dormant) : "";

            var refresh = document.createElement("button");
            refresh.textContent = "Refresh";
            refresh.addEventListener("click", function ()
            {
                send("refresh", app.Id);
            });
            cell(tr).appendChild(refresh);

            body.appendChild(tr);
        });
    }

    function cell(aRow)
    {
        return aRow.appendChild(document.createElement("td"));
    }

    $("adapter").addEventListener("change", function ()
    {
        send("adapter", $("adapter").selectedIndex);
    });

    $("tunes-enabled").addEventListener("change", function ()
    {
        send("tunes-enabled", $("tunes-enabled").checked);
    });

    $("tunes-refresh").addEventListener("click", function ()
    {
        send("tunes-refresh", "");
    });

    $("tunes-location").addEventListener("input", function ()
    {
        send("tunes-location", $("tunes-location").value);
    });

    $("tunes-location-save").addEventListener("click", function ()
    {
        send("tunes-location-save", $("tunes-location").value);
    });

    $("tunes-location-revert").addEventListener("click", function ()
    {
        send("tunes-location-revert", "");
    });

    $("tunes-location-default").addEventListener("click", function ()
    {
        send("tunes-location-default", "");
    });

    $("playlists").addEventListener("change", function ()
    {
        send("playlists", $("playlists").checked);
    });

    window.addEventListener("pagehide", function ()
    {
        if (session !== null)
        {
            navigator.sendBeacon("xapp/close?session=" + encodeURIComponent(session));
            session = null;
        }
    });

    window.addEventListener("pageshow", function (aEvent)
    {
        if (aEvent.persisted)
        {
            open();
        }
    });

    open();
})();
