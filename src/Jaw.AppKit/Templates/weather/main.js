// Weather: finds a town with Open-Meteo's geocoding, then asks for its weather now. The two hosts are listed under
// "network" in manifest.json; http calls return promises, so onAction is async.

/** @param {Session} session @returns {Screen} */
function onOpen(session) {
    return screen(session.state.town || "", null, "");
}

/** @param {Session} session @param {Action} action @returns {Promise<Screen>} */
async function onAction(session, action) {
    const town = String(action.values.town || "").trim();
    session.state.town = town;
    if (!town) {
        return screen("", null, "Type the name of a town first.");
    }
    const found = await http.getJson("https://geocoding-api.open-meteo.com/v1/search?count=1&name=" + encodeURIComponent(town));
    if (!found.results || found.results.length === 0) {
        return screen(town, null, "There's no town called " + town + ".");
    }
    const place = found.results[0];
    const forecast = await http.getJson("https://api.open-meteo.com/v1/forecast?latitude=" + place.latitude
        + "&longitude=" + place.longitude + "&current=temperature_2m,wind_speed_10m,weather_code");
    return screen(town, { place: place.name + (place.country ? ", " + place.country : ""), now: forecast.current, units: forecast.current_units }, "");
}

/** What the WMO weather code Open-Meteo gives means. */
function sky(code) {
    if (code === 0) return "Clear";
    if (code <= 3) return "Partly cloudy";
    if (code <= 48) return "Fog";
    if (code <= 67) return "Rain";
    if (code <= 77) return "Snow";
    if (code <= 86) return "Showers";
    return "Thunderstorm";
}

/** @returns {Screen} */
function screen(town, weather, note) {
    /** @type {ScreenElement[]} */
    const body = [
        {
            type: "group", children: [
                { type: "textbox", id: "town", label: "Town", value: town, placeholder: "Lisbon", maxLength: 100 },
                { type: "button", id: "look", text: "Show the weather", style: "primary" },
            ],
        },
    ];
    if (weather) {
        body.push(
            { type: "heading", text: weather.place, level: 2 },
            {
                type: "table", rows: [
                    ["Sky", sky(weather.now.weather_code)],
                    ["Temperature", weather.now.temperature_2m + " " + weather.units.temperature_2m],
                    ["Wind", weather.now.wind_speed_10m + " " + weather.units.wind_speed_10m],
                ],
            },
            { type: "text", text: "Weather data by Open-Meteo.com", style: "italic" });
    }
    if (note) {
        body.push({ type: "text", text: note });
    }
    return { title: "Weather", body: body };
}
