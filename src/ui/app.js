"use strict";
// The main page. It talks to MainWindow only through window.chrome.webview: commands go out as
// {cmd, ...}, messages come in as {type, data} (Post) or {type, args} (PostArgs).

const T = {
  sk: {
    refresh: "Obnoviť", web: "Web aerolínie", install: "Nainštalovať", resumeGo: "Pokračovať", resumeClose: "Uzavrieť let",
    resumeDrop: "Zahodiť", flight: "Let", booking: "Rezervácia", ofpBooking: "OFP rezervácie", ofpLatest: "Posledný OFP",
    start: "Štart letu", end: "Ukončiť let", summary: "Súhrn", reset: "Nový let", discard: "Zahodiť let", map: "Mapa",
    enlarge: "Zväčšiť", rules: "Pravidlá", flightLog: "Denník letu", appLog: "Záznam aplikácie", report: "Správa o lete",
    weather: "Počasie", metarAt: "METAR letiska", areaMetars: "METAR okolia", radar: "Radar", procedures: "Procedúry",
    load: "Načítať", traffic: "Prevádzka", vatall: "VATSIM všetci", airline: "Aerolínia", bookings: "Rezervácie",
    live: "Lety vo vzduchu", pireps: "Posledné lety", news: "Novinky", settings: "Nastavenia", apiKey: "API kľúč",
    sendFlights: "Odosielať lety", save: "Uložiť", topmost: "Vždy navrchu", scale: "Mierka", logFile: "Zápis do súboru",
    openLogs: "Otvoriť záznamy", lrm: "Okno pristátia", lrmTest: "Test okna", tablet: "Tablet v sieti", rekey: "Nový kľúč",
    sim: "Simulátor", webOn: "Web", phase: "Fáza", block: "blok", min: "min", keySet: "kľúč uložený", keyMissing: "kľúč chýba",
    alt: "Výška", agl: "AGL", ias: "IAS", gs: "GS", hdg: "Kurz", vs: "Stúpanie", fuel: "Palivo", flaps: "Klapky",
    gear: "Podvozok", lights: "Svetlá", brake: "Parkovacia brzda", engines: "Motory", paused: "Pauza", slew: "Slew",
    rate: "Rýchlosť simulácie", wind: "Vietor", pos: "Poloha", on: "zap", off: "vyp", down: "dole", up: "hore",
    score: "Skóre", profile: "Profil", status: "Stav", active: "aktívnych pravidiel", touchdown: "Dotyk", landing: "Pristátie",
    update: "Nová verzia", updating: "Aktualizujem na", updatefail: "Aktualizácia zlyhala", none: "žiadne", track: "Trasa",
    pilot: "Pilot", airport: "Letisko", fields: "Polia", flightTime: "Let", distance: "Vzdialenosť", landings: "Pristátia", refuel: "Dotankované", deductions: "Zrážky", interrupted: "Let prerušený",
    bounces: "odrazy", outage: "výpadok", teleports: "teleporty", pts: "body", route: "Trať",
    slot: { dep: "Odlet", pos: "Na trati", here: "Letisko" },
    resume: { ok: "Prerušený let je možné obnoviť.", wait: "Prerušený let čaká na simulátor.", type: "Iné lietadlo než v prerušenom lete.",
      far: "Lietadlo je príliš ďaleko od miesta prerušenia.", old: "Prerušený let je príliš starý.", closed: "Prerušený let bol uzavretý." },
    send: { ready: "Správa o lete je pripravená.", nobid: "Vyber rezerváciu.", noaircraft: "Rezervácia nemá lietadlo.", nofares: "Rezervácia nemá náklad; let pokračuje.",
      live: "Let sa odosiela na web.", shadow: "Let sa zaznamenáva len lokálne.", prefile: "Predbežné podanie zlyhalo.",
      cannot: "Let nie je možné odoslať.", filed: "Správa o lete odoslaná.", fail: "Odoslanie zlyhalo.", interrupted: "Prerušený let bol na webe zrušený." },
    sendBtn: "Odoslať správu", tabletFail: { net: "Žiadna sieť.", port: "Port 8743 je obsadený." },
    ofpFail: { id: "Chýba SimBrief ID v nastaveniach.", load: "OFP sa nepodarilo načítať." },
    procFail: { icao: "Neplatný kód letiska.", sim: "Simulátor nie je pripojený." }
  },
  en: {
    refresh: "Refresh", web: "Airline web", install: "Install", resumeGo: "Resume", resumeClose: "Close flight",
    resumeDrop: "Discard", flight: "Flight", booking: "Booking", ofpBooking: "Booking OFP", ofpLatest: "Latest OFP",
    start: "Start flight", end: "End flight", summary: "Summary", reset: "New flight", discard: "Discard flight", map: "Map",
    enlarge: "Enlarge", rules: "Rules", flightLog: "Flight log", appLog: "App log", report: "Flight report",
    weather: "Weather", metarAt: "Airport METAR", areaMetars: "Area METARs", radar: "Radar", procedures: "Procedures",
    load: "Load", traffic: "Traffic", vatall: "VATSIM all", airline: "Airline", bookings: "Bookings",
    live: "Flights in the air", pireps: "Recent flights", news: "News", settings: "Settings", apiKey: "API key",
    sendFlights: "Send flights", save: "Save", topmost: "Always on top", scale: "Scale", logFile: "Log to file",
    openLogs: "Open logs", lrm: "Landing window", lrmTest: "Test window", tablet: "Tablet on the network", rekey: "New key",
    sim: "Simulator", webOn: "Web", phase: "Phase", block: "block", min: "min", keySet: "key saved", keyMissing: "key missing",
    alt: "Altitude", agl: "AGL", ias: "IAS", gs: "GS", hdg: "Heading", vs: "Vertical speed", fuel: "Fuel", flaps: "Flaps",
    gear: "Gear", lights: "Lights", brake: "Parking brake", engines: "Engines", paused: "Paused", slew: "Slew",
    rate: "Sim rate", wind: "Wind", pos: "Position", on: "on", off: "off", down: "down", up: "up",
    score: "Score", profile: "Profile", status: "Status", active: "active rules", touchdown: "Touchdown", landing: "Landing",
    update: "New version", updating: "Updating to", updatefail: "Update failed", none: "none", track: "Track",
    pilot: "Pilot", airport: "Airport", fields: "Fields", flightTime: "Flight", distance: "Distance", landings: "Landings", refuel: "Refuelled", deductions: "Deductions", interrupted: "Flight interrupted",
    bounces: "bounces", outage: "outage", teleports: "teleports", pts: "pts", route: "Route",
    slot: { dep: "Departure", pos: "En route", here: "Airport" },
    resume: { ok: "The interrupted flight can be resumed.", wait: "The interrupted flight waits for the simulator.", type: "Another aircraft than in the interrupted flight.",
      far: "The aircraft is too far from where the flight stopped.", old: "The interrupted flight is too old.", closed: "The interrupted flight was closed." },
    send: { ready: "The flight report is ready.", nobid: "Choose a booking.", noaircraft: "The booking has no aircraft.", nofares: "The booking has no fares; the flight goes on.",
      live: "The flight is reported to the web.", shadow: "The flight is recorded locally only.", prefile: "Prefiling failed.",
      cannot: "The flight can't be sent.", filed: "Flight report sent.", fail: "Sending failed.", interrupted: "The interrupted flight was cancelled on the web." },
    sendBtn: "Send report", tabletFail: { net: "No network.", port: "Port 8743 is busy." },
    ofpFail: { id: "SimBrief ID missing in settings.", load: "Could not load the OFP." },
    procFail: { icao: "Invalid airport code.", sim: "The simulator is not connected." }
  }
};

const host = window.chrome && window.chrome.webview;
const send = (cmd, o) => host.postMessage(Object.assign({ cmd }, o || {}));
const $ = id => document.getElementById(id);
const esc = s => String(s == null ? "" : s).replace(/[&<>"']/g, c => ({ "&": "&amp;", "<": "&lt;", ">": "&gt;", '"': "&quot;", "'": "&#39;" }[c]));
const n = (v, d) => v == null || v === "" || isNaN(v) ? "–" : Number(v).toFixed(d || 0);
const table = (head, rows) => rows.length ? "<table><tr>" + head.map(h => "<th>" + esc(h) + "</th>").join("") + "</tr>" +
  rows.map(r => "<tr>" + r.map(c => "<td>" + c + "</td>").join("") + "</tr>").join("") + "</table>" : "<span class='muted'>" + esc(L().none) + "</span>";

const S = {
  cfg: { lang: "sk" }, tel: null, bids: [], ofp: null, path: [], track: null, traffic: {}, notices: {},
  status: null, phase: null, rules: null, send: null, resume: null, tablet: null, update: null, user: null, metar: {},
  flying: false, resumeGo: false, drawn: {}
};
const L = () => T[S.cfg.lang] || T.sk;

// ---- rendering ----------------------------------------------------

function labels() {
  for (const e of document.querySelectorAll("[data-t]")) e.textContent = L()[e.dataset.t];
  $("lang").value = S.cfg.lang;
  renderStatus(); renderPhase(); renderTel(); renderRules(); renderSend(); renderResume(); renderTablet(); renderUpdate();
  renderNotices(); renderMetar(); renderOfp(); renderUser(); renderBids(); renderTraffic();
  $("key-state").textContent = S.cfg.key ? L().keySet : L().keyMissing;
  for (const k in S.drawn) on[S.drawn[k][0]](S.drawn[k][1]);
  for (const e of $("alog").children) e.textContent = e.dataset.at + " " + (S.cfg.lang === "en" ? e.dataset.en : e.dataset.sk);
}

function renderStatus() {
  const s = S.status;
  if (!s) return;
  $("st-sim").className = "chip " + s.sim; $("st-sim").textContent = L().sim + ": " + s.simName;
  $("st-web").className = "chip " + s.web; $("st-web").textContent = L().webOn + ": " + s.webHost;
}

function renderPhase() {
  if (S.phase) $("st-phase").textContent = L().phase + ": " + S.phase[0] + " · " + L().block + " " + n(S.phase[1], 1) + " " + L().min;
}

function renderTel() {
  const t = S.tel, l = L();
  if (!t) return;
  const yes = v => v ? l.on : l.off;
  $("tel").innerHTML = [
    [l.pos, n(t.lat, 4) + ", " + n(t.lon, 4)], [l.alt, n(t.alt) + " ft"], [l.agl, n(t.agl) + " ft"], [l.ias, n(t.ias) + " kt"],
    [l.gs, n(t.gs) + " kt"], [l.hdg, n(t.hdg) + "°"], [l.vs, n(t.vs) + " fpm"], [l.fuel, n(t.fuel) + " kg"],
    [l.flaps, n(t.flaps) + " %"], [l.gear, t.gear ? l.down : l.up], [l.lights, lightNames(t.lights)], [l.brake, yes(t.brakeOn)],
    [l.engines, yes(t.engineOn)], [l.paused, yes(t.paused)], [l.slew, yes(t.slew)], [l.rate, t.simRate + "×"],
    [l.wind, n(t.windDir) + "° / " + n(t.windKt) + " kt"], ["ATC", t.atc + " " + t.title]
  ].map(c => "<div><span>" + esc(c[0]) + "</span><b>" + esc(c[1]) + "</b></div>").join("");
}

function lightNames(m) {
  const names = [[1, "NAV"], [2, "BCN"], [4, "LDG"], [8, "TAXI"], [16, "STRB"], [128, "WING"], [256, "LOGO"]];
  return names.filter(x => m & x[0]).map(x => x[1]).join(" ") || "–";
}

function renderRules() {
  const r = S.rules, l = L();
  if (!r) return;
  $("rules").innerHTML = "<div class='grid'><div><span>" + esc(l.score) + "</span><b>" + r.score + "</b></div><div><span>" + esc(l.profile) +
    "</span><b>" + esc(r.profile) + "</b></div><div><span>" + esc(l.status) + "</span><b>" + esc(r.status) + "</b></div><div><span>" +
    esc(l.active) + "</span><b>" + r.active + "</b></div></div>" +
    table([l.deductions, "×", l.pts], r.deductions.map(d => [esc(d.text), d.n, "−" + d.pts]));
}

function renderSend() {
  const s = S.send, l = L();
  if (!s) { $("sendstate").innerHTML = ""; return; }
  let text = l.send[s.state] || s.state;
  if (s.state === "filed" && s.flightState != null) text += " (" + s.flightState + ")";
  $("sendstate").innerHTML = "<b>" + esc(text) + "</b>" + (s.canSend ? " <button id='sendpirep'>" + esc(l.sendBtn) + "</button>" : "");
  if (s.canSend) $("sendpirep").onclick = () => send("sendpirep");
}

function renderResume() {
  const r = S.resume, l = L();
  $("resume").hidden = !r || r.ok === "done";
  if (!r || r.ok === "done") return;
  const standing = r.ok !== "closed";
  for (const b of $("resume").querySelectorAll("button")) b.hidden = !standing;
  if (!standing) { $("resume-text").textContent = l.resume.closed; return; }
  $("resume-text").innerHTML = "<b>" + esc(l.resume[r.ok] || r.ok) + "</b> " + esc(r.title) + " · " + esc(r.phase) + " · " +
    n(r.nm) + " nm (max " + n(r.maxNm) + ") · " + n(r.min) + " " + l.min + " (max " + n(r.maxMinutes) + ") · " + n(r.kt) + " kt";
  $("resume").querySelector("[data-cmd=resumego]").disabled = r.ok !== "ok";
}

function renderTablet() {
  const t = S.tablet, l = L();
  if (!t) return;
  $("tablet").checked = t.on;
  $("tablet-state").innerHTML = t.on ? "<b>" + esc(t.url) + "</b>" : esc(t.failure ? l.tabletFail[t.failure] || t.failure : "");
}

function renderUpdate() {
  const u = S.update, l = L();
  $("update").hidden = !u;
  if (!u) return;
  $("update-text").textContent = u.type === "update" ? l.update + " " + u.version + (u.notes ? " – " + u.notes : "")
    : (u.type === "updating" ? l.updating : l.updatefail) + " " + u.version;
  $("update-go").hidden = u.type === "updating";
}

function renderNotices() {
  $("notices").innerHTML = Object.values(S.notices).map(x =>
    "<div class='notice " + esc(x.level) + "'>" + esc(S.cfg.lang === "en" ? x.en : x.sk) + "</div>").join("");
}

function renderMetar() {
  $("metar").innerHTML = ["dep", "pos", "here"].filter(k => S.metar[k]).map(k => {
    const m = S.metar[k];
    return "<div><b>" + esc(L().slot[k]) + " " + esc(m.station) + "</b> <span class='muted'>" + esc(m.category) + " · " +
      n(m.distNm, 1) + " nm · " + esc(m.obsTime) + "</span><pre>" + esc(m.raw) + "</pre>" + (m.taf ? "<pre class='muted'>" + esc(m.taf) + "</pre>" : "") + "</div>";
  }).join("");
}

function renderOfp() {
  const o = S.ofp, l = L();
  if (!o) { $("ofp").textContent = ""; return; }
  if (!o.ok) { $("ofp").textContent = l.ofpFail[o.error] || o.error; return; }
  $("ofp").innerHTML = "<b>" + esc(o.flight) + "</b> " + esc(o.dep.icao) + " → " + esc(o.arr.icao) + " (ALT " + esc(o.alt) + ") · FL" +
    n(o.level / 100) + " · " + n(o.nm) + " nm · " + n(o.min) + " " + l.min + " · " + esc(o.icao) + " · " + n(o.blockFuel) + " lb / ZFW " +
    n(o.zfw) + " lb · AIRAC " + esc(o.airac) + "<br>" + esc(o.route);
}

function renderUser() {
  const u = S.user, l = L();
  if (u) $("user").textContent = l.pilot + ": " + (u.name || "") + " " + (u.ident || u.pilot_id || "") + " · " + l.airport + ": " + (u.curr_airport_id || u.curr_airport || "–");
}

function bidFlight(b) { return b && b.flight || {}; }

function renderBids() {
  const sel = $("bid"), keep = sel.value, l = L();
  sel.innerHTML = "<option value='-1'>–</option>" + S.bids.map((b, i) => {
    const f = bidFlight(b);
    return "<option value='" + i + "'>" + esc((f.ident || f.flight_number || "") + " " + f.dpt_airport_id + "–" + f.arr_airport_id) + "</option>";
  }).join("");
  if (keep && keep < S.bids.length) sel.value = keep;
  $("bids").innerHTML = table(["#", "DEP", "ARR", l.route], S.bids.map(b => {
    const f = bidFlight(b);
    return [esc(f.ident || f.flight_number), esc(f.dpt_airport_id), esc(f.arr_airport_id), esc(f.route)];
  }));
}

function flog(x) {
  const d = document.createElement("div");
  d.className = x.cat;
  d.textContent = x.t + " " + x.text;
  $("flog").appendChild(d);
  $("flog").scrollTop = 1e9;
}

// ---- map: a plain plot of the own position, the flown path, a live flight's track and traffic ----

function drawMap() {
  const pts = S.path.slice(), own = S.tel && [S.tel.lat, S.tel.lon];
  if (own) pts.push(own);
  if (S.track) pts.push(...S.track);
  let la0 = 90, la1 = -90, lo0 = 180, lo1 = -180;
  for (const p of pts) { la0 = Math.min(la0, p[0]); la1 = Math.max(la1, p[0]); lo0 = Math.min(lo0, p[1]); lo1 = Math.max(lo1, p[1]); }
  if (!pts.length) { la0 = 40; la1 = 55; lo0 = 0; lo1 = 25; }
  // At least two degrees around the middle, with the longitudes narrowed by latitude.
  const cla = (la0 + la1) / 2, clo = (lo0 + lo1) / 2, k = Math.cos(cla * Math.PI / 180);
  const span = Math.max(2, (la1 - la0) * 1.2, (lo1 - lo0) * k * 1.2 / 1.5);
  const x = lon => 300 + (lon - clo) * k / span * 400, y = lat => 200 - (lat - cla) / span * 400;
  const line = (list, cls) => list.length > 1 ? "<polyline class='" + cls + "' points='" + list.map(p => x(p[1]).toFixed(1) + "," + y(p[0]).toFixed(1)).join(" ") + "'/>" : "";
  let svg = "<style>.path{fill:none;stroke:#2bb3c0;stroke-width:2}.track{fill:none;stroke:#ffc107;stroke-width:1.5}.tr{fill:#9fb3c8}.tr.amv{fill:#ff8a65}text{fill:#9fb3c8;font-size:10px}</style>";
  svg += line(S.path, "path") + (S.track ? line(S.track, "track") : "");
  for (const src in S.traffic) for (const r of S.traffic[src]) {
    const p = trafficPos(r);
    if (!p) continue;
    const px = x(p[1]), py = y(p[0]);
    if (px < 0 || px > 600 || py < 0 || py > 400) continue;
    svg += "<circle class='tr" + (src === "vatsim" || src === "acars" ? " amv" : "") + "' cx='" + px.toFixed(1) + "' cy='" + py.toFixed(1) + "' r='3'><title>" + esc(p[2]) + "</title></circle>";
  }
  if (own) svg += "<path d='M0,-9 L6,7 L0,3 L-6,7 Z' fill='#fff' transform='translate(" + x(own[1]).toFixed(1) + "," + y(own[0]).toFixed(1) + ") rotate(" + n(S.tel.hdg) + ")'/>";
  svg += "<text x='6' y='394'>" + n(cla, 2) + ", " + n(clo, 2) + " · " + n(span * 60) + " nm</text>";
  $("map").innerHTML = svg;
}

/** [lat, lon, label] of a traffic row: VATSIM rows carry lat/lon, airline rows a position. */
function trafficPos(r) {
  const p = r.position || r;
  return p && typeof p.lat === "number" ? [p.lat, p.lon, r.cs || r.ident || r.flight_number || r.callsign || ""] : null;
}

function trackPoints(t) {
  const rows = t && (Array.isArray(t) ? t : t.data);
  return Array.isArray(rows) ? rows.filter(p => typeof p.lat === "number").map(p => [p.lat, p.lon]) : [];
}

// ---- tables of the airline and traffic lists ----

function renderTraffic() {
  $("traffic").innerHTML = Object.keys(S.traffic).map(src => "<h3>" + esc(src) + "</h3>" + table(["CS", "DEP", "ARR", "ALT", "GS", "ACFT"],
    S.traffic[src].map(r => {
      const p = r.position || r;
      return [esc(r.cs || r.ident || r.flight_number), esc(r.dep || r.dpt_airport_id), esc(r.arr || r.arr_airport_id), n(p.alt != null ? p.alt : p.altitude),
        n(p.gs), esc(r.acft || (r.aircraft && r.aircraft.icao))];
    }))).join("");
  drawMap();
}

// ---- messages from the host ----

const on = {
  status: d => { S.status = d; renderStatus(); },
  cfg: d => {
    S.cfg = d;
    $("send").checked = d.send; $("simbrief").value = d.simbrief || ""; $("topmost").checked = d.alwaysOnTop;
    $("scale").value = String(d.uiScale); $("logfile").checked = d.logFile;
    labels();
  },
  notice: d => { if (d.gone) delete S.notices[d.id]; else S.notices[d.id] = d; renderNotices(); },
  log: a => {
    const text = S.cfg.lang === "en" ? a[1] : a[0], line = document.createElement("div");
    line.dataset.at = new Date().toTimeString().substring(0, 8); line.dataset.sk = a[0]; line.dataset.en = a[1];
    line.textContent = line.dataset.at + " " + text;
    $("alog").appendChild(line); $("alog").scrollTop = 1e9;
    if (S.cfg.logFile) send("logline", { text });
  },
  flog: d => flog(d),
  floglist: d => { $("flog").innerHTML = ""; (d || []).forEach(flog); },
  phase: a => { S.phase = a; if (a[0] === "onblock") S.flying = false; renderPhase(); },
  telemetry: d => {
    S.tel = d;
    const last = S.path[S.path.length - 1];
    if (S.flying && (!last || Math.abs(last[0] - d.lat) + Math.abs(last[1] - d.lon) > 0.01)) S.path.push([d.lat, d.lon]);
    renderTel(); drawMap();
  },
  rules: d => { S.rules = d; renderRules(); },
  summary: d => {
    const l = L(), yes = v => v ? l.on : l.off;
    $("summary").innerHTML = (d.interrupted ? "<b>" + esc(l.interrupted) + "</b><br>" : "") + table(["", ""], [
      [l.score, d.score], [l.phase, esc(d.phase + " (" + d.status + ")")], [l.profile, esc(d.profile)], [l.block, n(d.blockMin) + " " + l.min],
      [l.flightTime, n(d.flightMin) + " " + l.min], [l.distance, n(d.nm, 1) + " nm"], [l.fuel, n(d.fuelKg) + " kg"], [l.landing, n(d.fpm) + " fpm · G " + n(d.g, 2)],
      [l.landings, d.landings + " / " + l.bounces + " " + d.bounces + " / GA " + d.goArounds], [l.ias + " / " + l.flaps, n(d.ias) + " kt / " + n(d.flaps) + " %"],
      [l.paused, n(d.paused) + " s · " + l.outage + " " + n(d.outage) + " s"], [l.rate, d.speed + "× · " + l.slew + " " + yes(d.slew) + " · " + l.teleports + " " + d.teleports],
      [l.refuel, n(d.refuelKg) + " kg"]
    ].map(r => [esc(r[0]), r[1]])) + "<h3>" + esc(l.deductions) + "</h3>" + table(["", l.pts], (d.deductions || []).map(x => [esc(x.text), "−" + x.pts])) +
      "<h3>" + esc(l.fields) + "</h3>" + table(["", ""], Object.keys(d.fields || {}).map(k => [esc(k), esc(d.fields[k])]));
  },
  sendstate: d => {
    S.send = d; renderSend();
    // A new tracker starts with each flight, so the plan goes again once it is running.
    if (d.state === "live" || d.state === "shadow") { S.path = []; S.flying = true; sendPlan(); send("tabletjob", { job: job() }); }
  },
  resume: d => {
    // "done" follows a resume and a discard alike; only the resume flies on.
    if (d.ok === "done" || d.mode === "closed") { S.flying = d.ok === "done" && S.resumeGo; S.resumeGo = false; }
    S.resume = d.mode === "closed" ? { ok: "closed" } : d; renderResume();
  },
  user: d => { S.user = d; renderUser(); },
  bids: d => { S.bids = Array.isArray(d) ? d : []; renderBids(); },
  pireps: d => {
    $("pireps").innerHTML = table(["#", "DEP", "ARR", "min", "fpm", L().score, "", ""], d.map(p =>
      [esc(p.flight), esc(p.dep), esc(p.arr), esc(p.duration), esc(p.fpm), esc(p.score), esc(p.state), esc((p.date || "").substring(0, 10))]));
  },
  news: d => {
    $("news").innerHTML = (d || []).slice(0, 5).map((x, i) => {
      const body = new DOMParser().parseFromString(x.body || "", "text/html");
      const links = [...body.querySelectorAll("a[href]")].map(a => "<a data-url='" + esc(a.href) + "'>" + esc(a.textContent || a.href) + "</a>");
      if (x.url) links.push("<a data-url='" + esc(x.url) + "'>" + esc(x.url) + "</a>");
      return "<div><b>" + esc(x.subject || x.title) + "</b> <span class='muted'>" + esc((x.created_at || "").substring(0, 10)) + "</span><div>" +
        esc(body.body.textContent.substring(0, 300)) + "</div>" + links.join(" ") + "</div>";
    }).join("") || "–";
  },
  live: d => {
    S.traffic.acars = d;
    $("live").innerHTML = table(["#", "DEP", "ARR", "ALT", ""], d.map(f => [esc(f.ident || f.flight_number), esc(f.dpt_airport_id), esc(f.arr_airport_id),
      n(f.position && f.position.altitude), "<a data-track='" + esc(f.id) + "'>" + esc(L().track) + "</a>"]));
    renderTraffic();
  },
  ofp: d => {
    S.ofp = d; renderOfp();
    if (!d.ok) return;
    if (d.dep && d.dep.icao) $("dep").value = d.dep.icao;
    if (d.arr && d.arr.icao) $("arr").value = d.arr.icao;
    sendPlan();
  },
  proc: d => {
    const l = L();
    if (!d.ok) { $("procs").textContent = (d.icao || "") + " – " + (l.procFail[d.error] || l.none); return; }
    const a = d.airac;
    $("airac").textContent = a ? "AIRAC " + a.simbrief + " · Navigraph " + (a.navigraph || "–") + (a.revision ? " rev " + a.revision : "") + (a.match ? " ✓" : " ✗") : "";
    $("procs").innerHTML = "<b>" + esc(d.icao) + "</b>" + ["SID", "STAR", "APP"].map(k => {
      const rows = d.rows.filter(r => r.k === k);
      return rows.length ? "<h3>" + k + "</h3>" + table(["", "RWY", ""], rows.map(r => [esc(r.n), esc(r.r.join(", ")),
        esc(r.f.map(t => t.n).filter(Boolean).join(", "))])) : "";
    }).join("");
  },
  metar: a => { S.metar[a[0]] = a[1]; renderMetar(); },
  mapmetars: d => {
    $("mapmetar-list").innerHTML = d.ok ? table(["", "METAR", ""], d.rows.slice(0, 30).map(m => [esc(m.Station), "<pre>" + esc(m.Raw) + "</pre>",
      esc(m.Category)])) : "–";
  },
  radar: d => {
    if (!d.ok) { $("radar").textContent = "–"; return; }
    const t = S.tel || { lat: 48, lon: 17 }, z = 6, k = 1 << z, r = t.lat * Math.PI / 180;
    const x = Math.floor((t.lon + 180) / 360 * k), y = Math.floor((1 - Math.log(Math.tan(r) + 1 / Math.cos(r)) / Math.PI) / 2 * k);
    $("radar").innerHTML = esc(new Date(d.time * 1000).toISOString().substring(11, 16)) + "Z<br><img width='256' height='256' src='" +
      esc(d.url.replace("{z}", z).replace("{x}", x).replace("{y}", y)) + "'>";
  },
  traffic: d => { if (d.ok) S.traffic[d.source] = d.rows; else delete S.traffic[d.source]; renderTraffic(); },
  atc: d => {
    if (!d.ok) return;
    $("atc").innerHTML = "<h3>ATC</h3>" + table(["CS", "MHz", ""], d.rows.map(a => [esc(a.cs + (a.letter ? " " + a.letter : "")), esc(a.freq), esc(a.text)]));
  },
  track: d => { S.track = d.ok ? trackPoints(d.track) : null; drawMap(); },
  flownpath: d => { S.path = (d || []).concat(S.path); drawMap(); },
  touchdown: d => { $("touch").textContent = L().touchdown + ": " + n(d.fpm) + " fpm · G " + n(d.g, 2); },
  landing: a => { $("touch").textContent = L().landing + ": " + n(a[0]) + " fpm"; },
  update: d => { S.update = Object.assign({ type: "update" }, d); renderUpdate(); },
  updating: d => { S.update = Object.assign({ type: "updating" }, d); renderUpdate(); },
  updatefail: d => { S.update = Object.assign({ type: "updatefail" }, d); renderUpdate(); },
  tablet: d => { S.tablet = d; renderTablet(); },
  appinfo: d => { $("appinfo").textContent = "VelleBex " + d.version; },
  topmost: d => { $("topmost").checked = d; },
  scale: d => { $("scale").value = String(d); },
  lrm: d => { $("lrm").checked = d; },
  fullscreen: d => { document.body.classList.toggle("full", d); $("full").textContent = d ? "×" : L().enlarge; drawMap(); }
};

// What these messages drew holds words, so it is kept and drawn again after a language switch.
const drawn = { summary: "summary", pireps: "pireps", live: "live", proc: "proc", mapmetars: "mapmetars", atc: "atc",
  touchdown: "touch", landing: "touch", fullscreen: "fullscreen" };

host.addEventListener("message", e => {
  const m = e.data, f = m && on[m.type], d = m && (m.args !== undefined ? m.args : m.data);
  if (f && drawn[m.type]) S.drawn[drawn[m.type]] = [m.type, d];
  if (f) f(d);
});

// ---- commands to the host ----

function sendPlan() {
  const o = S.ofp;
  if (o && o.ok) send("plan", { fl: o.level, lat: o.arr.lat, lon: o.arr.lon });
}

function job() {
  const o = S.ofp && S.ofp.ok ? S.ofp : {}, f = bidFlight(S.bids[+$("bid").value]);
  return { flight: f.ident || f.flight_number || o.flight || "", dep: $("dep").value.trim().toUpperCase(), arr: $("arr").value.trim().toUpperCase(), route: o.route || f.route || "" };
}

for (const b of document.querySelectorAll("[data-cmd]")) b.onclick = () => {
  if (b.dataset.cmd.indexOf("resume") === 0) S.resumeGo = b.dataset.cmd === "resumego";
  if (b.dataset.cmd === "endflight") S.flying = false;
  send(b.dataset.cmd);
};
for (const b of document.querySelectorAll("[data-src]")) b.onclick = () => send("traffic", { source: b.dataset.src });
document.addEventListener("click", e => {
  const a = e.target.closest("a");
  if (!a) return;
  e.preventDefault();
  if (a.dataset.url) send("open", { url: a.dataset.url });
  if (a.dataset.track) send("track", { id: a.dataset.track });
});

$("bid").onchange = () => {
  const f = bidFlight(S.bids[+$("bid").value]);
  if (f.dpt_airport_id) { $("dep").value = f.dpt_airport_id; $("arr").value = f.arr_airport_id; }
};
$("ofp-bid").onclick = () => {
  const f = bidFlight(S.bids[+$("bid").value]);
  if (f.simbrief && f.simbrief.id) send("ofp", { id: f.simbrief.id });
};
$("ofp-latest").onclick = () => send("ofp");
$("start").onclick = () => {
  const o = S.ofp && S.ofp.ok ? S.ofp : {}, j = job();
  send("start", { dep: j.dep, arr: j.arr, bid: +$("bid").value, route: o.route || j.route, level: o.level, alt: o.alt, blockFuel: o.blockFuel,
    zfw: o.zfw, nm: o.nm, min: o.min, icao: o.icao });
};
$("reset").onclick = () => {
  send("resetflight"); send("tabletjob", { job: null }); S.send = null; S.path = []; S.flying = false; S.resume = null; renderSend(); renderResume(); drawMap();
};
$("discard").onclick = () => {
  send("discardflight"); send("tabletjob", { job: null }); S.send = null; S.path = []; S.flying = S.resumeGo = false; renderSend(); drawMap();
};
$("full").onclick = () => send("fullscreen", { enabled: !document.body.classList.contains("full") });
document.addEventListener("keydown", e => { if (e.key === "Escape" && document.body.classList.contains("full")) send("fullscreen", { enabled: false }); });

$("proc").onclick = () => send("proc", { icao: $("proc-icao").value });
$("metarat").onclick = () => send("metarat", { icao: $("metar-icao").value.trim().toUpperCase() });
$("openmt").onclick = () => send("openmt", { icao: $("metar-icao").value.trim().toUpperCase() });
$("mapmetars").onclick = () => { if (S.tel) send("mapmetars", { lat: S.tel.lat, lon: S.tel.lon }); };

$("save").onclick = () => {
  const o = { send: $("send").checked, simbrief: $("simbrief").value.trim() };
  if ($("key").value.trim()) o.key = $("key").value;
  send("settings", o);
  $("key").value = "";
};
$("lang").onchange = () => { S.cfg.lang = $("lang").value; send("lang", { lang: S.cfg.lang }); labels(); };
$("topmost").onchange = () => send("topmost", { enabled: $("topmost").checked });
$("scale").onchange = () => send("scale", { pct: +$("scale").value });
$("logfile").onchange = () => { S.cfg.logFile = $("logfile").checked; send("logfile", { on: S.cfg.logFile }); };
$("lrm").onchange = () => send("lrm", { on: $("lrm").checked });
$("tablet").onchange = () => send("tablet", { on: $("tablet").checked });
$("rekey").onclick = () => send("tablet", { rekey: true });

labels();
drawMap();
const css = getComputedStyle(document.documentElement), color = v => css.getPropertyValue(v).trim();
send("ready");
send("chrome", { bar: color("--bar"), line: color("--line"), text: color("--text") });
