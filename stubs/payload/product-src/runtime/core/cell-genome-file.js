// Stand-in for the PriroDex application's genome file module (not part of this project).
"use strict";
const fs = require("node:fs");
const path = require("node:path");
exports.readCellGenomeFile = function readCellGenomeFile(runtimeDir) {
  const file = path.join(runtimeDir, "cell-genome.json");
  return fs.existsSync(file) ? JSON.parse(fs.readFileSync(file, "utf8")) : null;
};
