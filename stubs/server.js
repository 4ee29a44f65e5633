// Stand-in for the four servers the installer calls, which cannot be had here: the account service
// (api.habitat-network.example), the install API (api.prirodex.example), the package download host
// (download.packagehub.example) and the decommission service (api.installer-service.example).
// One HTTPS port, told apart by the Host header; all state is in memory. Mail cannot be sent: every
// code is appended to the outbox file and printed to the log instead.
"use strict";
const https = require("node:https");
const crypto = require("node:crypto");
const fs = require("node:fs");
const path = require("node:path");

const [stateDir, payloadZip, port = "443"] = process.argv.slice(2);
const outbox = path.join(stateDir, "outbox.txt");
const payload = fs.readFileSync(payloadZip);
const payloadName = path.basename(payloadZip);
// A key of the stand-in's own: the installer trusts another key, so it rightly refuses this package.
const { privateKey } = crypto.generateKeyPairSync("rsa", { modulusLength: 2048 });
const manifestBody = JSON.stringify({
  ok: true, releaseId: "stub-0.1.10", channel: "beta", version: "0.1.10",
  packageUrl: "https://download.packagehub.example/releases/" + payloadName,
  packageSha256: crypto.createHash("sha256").update(payload).digest("hex"),
  packageSize: payload.length,
  signature: crypto.sign("sha256", payload, privateKey).toString("base64"),
  signatureAlgorithm: "rsa-sha256-payload", minBootstrapperVersion: "0.1.0",
});
const manifestSha256 = crypto.createHash("sha256").update(manifestBody).digest("hex");

const accounts = new Map(); // e-mail (lower case) -> account
const cells = new Map(); // cell id -> cell
const installTokens = new Map(); // install token -> { account, cellId }

const random = (bytes) => crypto.randomBytes(bytes).toString("hex");
const code8 = () => String(crypto.randomInt(0, 100000000)).padStart(8, "0");
const fail = (status, code, message) => ({ status, body: { error: { code, message } } });
const ok = (body) => ({ status: 200, body });

function mail(account, kind, code) {
  const line = `${new Date().toISOString()} ${account.email} ${kind} ${code}\n`;
  fs.appendFileSync(outbox, line);
  process.stdout.write("outbox: " + line);
}
function byIdentity(identity) {
  const key = String(identity || "").trim().toLowerCase();
  return accounts.get(key) || [...accounts.values()].find((a) => a.username.toLowerCase() === key);
}
function byToken(token) {
  return token ? [...accounts.values()].find((a) => a.token === token) : undefined;
}
function login(account, password) {
  if (!account || account.password !== password) return fail(401, "login-failed", "E-Mail-Adresse oder Passwort ist falsch.");
  if (!account.confirmed) return fail(403, "not-confirmed", "Das Konto ist noch nicht bestätigt. Bitte gib zuerst den Code aus der E-Mail ein.");
  account.token = account.token || random(32);
  return ok({ ok: true, token: account.token, email: account.email, username: account.username });
}

const accountRoutes = {
  "/v1/installer/account/availability.php": (b) => {
    const name = String(b.cellName || "").trim().toLowerCase();
    if (accounts.has(String(b.email || "").trim().toLowerCase())) return fail(409, "email-taken", "Für diese E-Mail-Adresse besteht bereits ein Konto.");
    if ([...cells.values()].some((c) => c.requested_name.toLowerCase() === name)) return fail(409, "cell-name-taken", "Dieser Cell-Name ist bereits vergeben.");
    return ok({ ok: true, available: true });
  },
  "/v1/installer/account/register.php": (b) => {
    const email = String(b.email || "").trim();
    if (!/^[^@\s]+@[^@\s]+\.[^@\s]+$/.test(email)) return fail(400, "invalid-email", "Die E-Mail-Adresse ist ungültig.");
    if (String(b.password || "").length < 12) return fail(400, "weak-password", "Das Passwort muss mindestens 12 Zeichen haben.");
    if (accounts.has(email.toLowerCase())) return fail(409, "email-taken", "Für diese E-Mail-Adresse besteht bereits ein Konto.");
    const account = { email, username: String(b.username || ""), country: b.country, ageGroup: b.ageGroup, password: b.password, confirmed: false, code: code8() };
    accounts.set(email.toLowerCase(), account);
    mail(account, "confirmation", account.code);
    return ok({ ok: true, email, confirmationRequired: true });
  },
  "/v1/installer/account/confirm.php": (b) => {
    const account = accounts.get(String(b.email || "").trim().toLowerCase());
    if (!account || !account.code || account.code !== String(b.code || "")) return fail(400, "invalid-code", "Der Bestätigungscode ist falsch oder abgelaufen.");
    account.confirmed = true;
    account.code = null;
    return ok({ ok: true, confirmed: true });
  },
  "/v1/installer/account/resend-confirmation.php": (b) => {
    const account = accounts.get(String(b.email || "").trim().toLowerCase());
    if (!account || account.password !== b.password) return fail(401, "login-failed", "E-Mail-Adresse oder Passwort ist falsch.");
    if (account.confirmed) return fail(409, "already-confirmed", "Das Konto ist bereits bestätigt.");
    account.code = code8();
    mail(account, "confirmation", account.code);
    return ok({ ok: true });
  },
  "/v1/installer/account/login.php": (b) => login(accounts.get(String(b.email || "").trim().toLowerCase()), b.password),
  "/v1/installer/account/login-identity.php": (b) => login(byIdentity(b.identity), b.password),
  "/v1/installer/account/cells.php": (b) => {
    const account = byToken(b.accountToken);
    if (!account) return fail(401, "invalid-token", "Die Anmeldung ist abgelaufen. Bitte melde dich erneut an.");
    const list = [...cells.values()].filter((c) => c.account === account).map((c) => ({
      cell_id: c.cell_id, requested_name: c.requested_name, installation_status: c.installation_status,
      canResume: c.installation_status !== "completed" && c.installation_status !== "decommissioned",
    }));
    return ok({ ok: true, cells: list });
  },
  "/v1/installer/account/password-reset-request.php": (b) => {
    const account = byIdentity(b.identity);
    if (account) {
      account.resetCode = code8();
      mail(account, "password-reset", account.resetCode);
    }
    return ok({ ok: true });
  },
  "/v1/installer/account/password-reset-confirm.php": (b) => {
    const account = byIdentity(b.identity);
    if (!account || !account.resetCode || account.resetCode !== String(b.resetCode || "")) return fail(400, "invalid-code", "Der Reset-Code ist falsch oder abgelaufen.");
    if (String(b.password || "").length < 12) return fail(400, "weak-password", "Das neue Passwort muss mindestens 12 Zeichen haben.");
    if (b.password !== b.passwordConfirmation) return fail(400, "password-mismatch", "Die Passwörter stimmen nicht überein.");
    account.password = b.password;
    account.resetCode = null;
    return ok({ ok: true });
  },
};

const installRoutes = {
  "/v1/installer/register.php": (b) => {
    const account = byToken(b.accountToken);
    if (!account) return fail(401, "invalid-token", "Die Anmeldung ist abgelaufen. Bitte melde dich erneut an.");
    let cell;
    if (b.cellId) {
      cell = cells.get(b.cellId);
      if (!cell || cell.account !== account) return fail(404, "unknown-cell", "Diese Cell gehört nicht zu deinem Konto.");
      if (cell.installation_status === "decommissioned") return fail(409, "cell-decommissioned", "Diese Cell wurde stillgelegt.");
    } else {
      cell = { cell_id: "cell-" + random(8), requested_name: String(b.requestedName || "Cell"), installation_status: "registered", account };
      cells.set(cell.cell_id, cell);
    }
    const installToken = random(32);
    installTokens.set(installToken, { account, cellId: cell.cell_id });
    return ok({
      ok: true, cellId: cell.cell_id, installToken, manifestUrl: "https://api.prirodex.example/v1/installer/manifest.php", manifestSha256,
      expiresAt: new Date(Date.now() + 3600000).toISOString(), serverTime: new Date().toISOString(),
    });
  },
  "/v1/installer/manifest.php": (b) => (installTokens.has(b.installToken) ? { status: 200, raw: manifestBody } : fail(401, "invalid-install-token", "Der Installationszugang ist ungültig.")),
  "/v1/installer/complete.php": (b) => {
    const grant = installTokens.get(b.installToken);
    if (!grant) return fail(401, "invalid-install-token", "Der Installationszugang ist ungültig.");
    cells.get(grant.cellId).installation_status = "completed";
    return ok({ ok: true });
  },
};

function decommission(b, headers) {
  const account = byToken(String(headers.authorization || "").replace(/^Bearer\s+/i, ""));
  if (!account) return fail(401, "invalid-token", "Die Anmeldung ist abgelaufen.");
  const cell = cells.get(b.cellId);
  if (!cell || cell.account !== account) return fail(404, "unknown-cell", "Diese Cell gehört nicht zu deinem Konto.");
  cell.installation_status = "decommissioned";
  return ok({ ok: true, cellId: cell.cell_id, decommissionToken: random(16), serverReceipt: "receipt-" + random(8) });
}

function download(req, res, url) {
  if (url !== "/releases/" + payloadName) return send(res, fail(404, "not-found", "Paket nicht gefunden."));
  const range = /^bytes=(\d+)-$/.exec(req.headers.range || "");
  const start = range ? Math.min(Number(range[1]), payload.length) : 0;
  const headers = { "Content-Type": "application/zip", "Content-Length": payload.length - start, "Accept-Ranges": "bytes" };
  if (range) headers["Content-Range"] = `bytes ${start}-${payload.length - 1}/${payload.length}`;
  res.writeHead(range ? 206 : 200, headers);
  res.end(payload.subarray(start));
}

function send(res, result) {
  const text = result.raw !== undefined ? result.raw : JSON.stringify(result.body);
  res.writeHead(result.status, { "Content-Type": "application/json; charset=utf-8", "Content-Length": Buffer.byteLength(text) });
  res.end(text);
}

const options = { key: fs.readFileSync(path.join(stateDir, "server.key")), cert: fs.readFileSync(path.join(stateDir, "server.crt")) };
https.createServer(options, (req, res) => {
  const host = String(req.headers.host || "").replace(/:\d+$/, "").toLowerCase();
  const url = req.url.split("?")[0];
  const chunks = [];
  req.on("data", (c) => chunks.push(c));
  req.on("end", () => {
    console.log(`${new Date().toISOString()} ${req.method} ${host}${url}`);
    if (host === "download.packagehub.example" && req.method === "GET") return download(req, res, url);
    if (host === "api.prirodex.example" && req.method === "GET" && url === "/status.php") return send(res, ok({ ok: true }));
    let body;
    try { body = JSON.parse(Buffer.concat(chunks).toString("utf8") || "{}"); } catch { return send(res, fail(400, "invalid-json", "Ungültige Anfrage.")); }
    const routes = { "api.habitat-network.example": accountRoutes, "api.prirodex.example": installRoutes }[host] || {};
    if (req.method === "POST" && routes[url]) return send(res, routes[url](body));
    if (req.method === "POST" && host === "api.installer-service.example" && url === "/v1/installer/decommission") return send(res, decommission(body, req.headers));
    send(res, fail(404, "not-found", "Unbekannter Endpunkt."));
  });
}).listen(Number(port), "127.0.0.1", () => console.log("stub server listening on 127.0.0.1:" + port));
