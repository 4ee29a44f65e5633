// Stand-in for the PriroDex application's genesis file module (not part of this project).
"use strict";
const fs = require("node:fs");
const path = require("node:path");
const crypto = require("node:crypto");
exports.readCellGenesisFile = function readCellGenesisFile(runtimeDir) {
  const file = path.join(runtimeDir, "cell-genesis.json");
  return fs.existsSync(file) ? JSON.parse(fs.readFileSync(file, "utf8")) : null;
};
exports.ensureCellGenesisFile = function ensureCellGenesisFile(runtimeDir, { identity, genome, createdAt }) {
  const genesisId = crypto.createHash("sha256").update(JSON.stringify([identity.cellId, genome])).digest("hex").slice(0, 32);
  const genesis = { cellId: identity.cellId, genesisId, createdAt: createdAt || new Date().toISOString() };
  fs.writeFileSync(path.join(runtimeDir, "cell-genesis.json"), JSON.stringify(genesis));
  return { genesis };
};
