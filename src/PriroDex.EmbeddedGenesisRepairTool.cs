/*
 * Holds a Node.js script as text that checks a cell's stored identity and genome against an
 * expected cell id and repairs its genesis file. The script takes the program folder, the runtime
 * folder and the expected id as its three arguments. It loads its validation and file helpers from
 * the program folder, and it throws as soon as the identity or genome is missing or belongs to
 * another cell.
 */
using System;

namespace PriroDex.PublicInstaller
{
    internal static class EmbeddedGenesisRepairTool
    {
        /// <summary>
        /// A genesis that fails to read counts as missing: the old file is renamed with a
        /// millisecond timestamp suffix, a new one is built from the identity's creation time, and
        /// the script prints JSON with status, cellId and genesisId.
        /// </summary>
        public const string Source = "\"use strict\";\nconst fs=require(\"node:fs\"),path=require(\"node:path\");\nconst program=path.resolve(process.argv[2]||\"\"),runtime=path.resolve(process.argv[3]||\"\"),expected=String(process.argv[4]||\"\").trim();\nif(!program||!runtime||!expected)throw Error(\"Genesis-Reparaturparameter fehlen.\");\nconst identityApi=require(path.join(program,\"cell-identity.js\"));\nconst genomeApi=require(path.join(program,\"product-src/runtime/core/cell-genome-file.js\"));\nconst genesisApi=require(path.join(program,\"product-src/runtime/core/cell-genesis-file.js\"));\nconst identityFile=path.join(runtime,\"geheimnisse/cell-identitaet.json\");\nif(!fs.existsSync(identityFile))throw Error(\"Cell-Identität fehlt.\");\nconst identity=identityApi.validateIdentity(JSON.parse(fs.readFileSync(identityFile,\"utf8\").replace(/^\\uFEFF/,\"\")));\nif(identity.cellId!==expected)throw Error(\"Cell-Identität stimmt nicht mit der Serverregistrierung überein.\");\nconst genome=genomeApi.readCellGenomeFile(runtime);\nif(!genome||genome.cellId!==expected)throw Error(\"Cell-Genom fehlt oder gehört zu einer anderen Cell.\");\nlet genesis=null;try{genesis=genesisApi.readCellGenesisFile(runtime)}catch{}\nif(genesis&&genesis.cellId!==expected)throw Error(\"Genesis gehört zu einer anderen Cell.\");\nif(!genesis){const file=path.join(runtime,\"cell-genesis.json\");if(fs.existsSync(file))fs.renameSync(file,file+\".ungueltig-\"+Date.now());genesis=genesisApi.ensureCellGenesisFile(runtime,{identity,genome,createdAt:identity.createdAt}).genesis}\nprocess.stdout.write(JSON.stringify({status:\"valid\",cellId:genesis.cellId,genesisId:genesis.genesisId}));";
    }
}
