// Stand-in for the PriroDex application's identity module (not part of this project): only what the
// installer's genesis repair calls.
"use strict";
exports.validateIdentity = function validateIdentity(identity) {
  if (!identity || typeof identity.cellId !== "string" || !identity.cellId) throw Error("Cell-Identität ohne cellId.");
  return identity;
};
