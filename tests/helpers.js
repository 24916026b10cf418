// Shared by the tests: a sandbox per test and the packaged installer run under Mono.
const fs = require('node:fs');
const os = require('node:os');
const path = require('node:path');
const { spawnSync } = require('node:child_process');

const root = path.join(__dirname, '..');
const output = path.join(root, 'src/bin/Debug/net48');
const standInEngine = path.join(root, 'stubs/Engine/bin/Debug/net48/CashAudit-Engine.exe');

// Its own TMPDIR, local app data (XDG_DATA_HOME), Mono registry and HOME.
function sandbox() {
  const dir = fs.mkdtempSync(path.join(os.tmpdir(), 'cashaudit-'));
  const env = { ...process.env, MONO_IOMAP: 'all' };
  for (const [name, sub] of [['TMPDIR', 'tmp'], ['XDG_DATA_HOME', 'data'], ['MONO_REGISTRY_PATH', 'registry'], ['HOME', 'home']]) {
    env[name] = path.join(dir, sub);
    fs.mkdirSync(env[name]);
  }
  return { dir, env };
}

function verify(exe, env) {
  const json = path.join(env.TMPDIR, 'verify.json');
  const run = spawnSync('mono', [exe, '--verify-package', json], { env });
  const result = JSON.parse(fs.readFileSync(json, 'utf8'));
  // Mono (MONO_IOMAP) reads the code's backslashes as '/'.
  if (result.engine) result.engine = result.engine.replace(/\\/g, '/');
  return { code: run.status, result };
}

module.exports = { output, standInEngine, sandbox, verify };
