// Stand-in for the PriroDex runtime (not part of this project). Started as
// `node main.js <runtimeDir> <lifeDir>`: makes its identity, genome and genesis from the installer's
// null state on the first start, then writes a heartbeat every two seconds until runtimeDir is gone.
"use strict";
const fs = require("node:fs");
const path = require("node:path");
const crypto = require("node:crypto");
const genesisApi = require("./core/cell-genesis-file.js");
const [runtimeDir, lifeDir] = process.argv.slice(2).map((p) => path.resolve(p));
const identityFile = path.join(runtimeDir, "geheimnisse", "cell-identitaet.json");
if (!fs.existsSync(identityFile)) {
  const nullState = JSON.parse(fs.readFileSync(path.join(lifeDir, "cell-identity.json"), "utf8"));
  const identity = { cellId: nullState.cellId, createdAt: nullState.createdAtUtc };
  const genome = { cellId: identity.cellId, seed: crypto.randomBytes(16).toString("hex") };
  fs.mkdirSync(path.dirname(identityFile), { recursive: true });
  fs.writeFileSync(identityFile, JSON.stringify(identity));
  fs.writeFileSync(path.join(runtimeDir, "cell-genome.json"), JSON.stringify(genome));
  genesisApi.ensureCellGenesisFile(runtimeDir, { identity, genome, createdAt: identity.createdAt });
}
function tick() {
  if (!fs.existsSync(runtimeDir)) process.exit(0);
  const state = { state: "running", pid: process.pid, lastTick: new Date().toISOString() };
  try { fs.writeFileSync(path.join(runtimeDir, "runtime-state.json"), JSON.stringify(state)); } catch { process.exit(0); }
}
tick();
setInterval(tick, 2000);
