// Shared by the tests: a sandbox per test and the packaged installer run under Mono.
const fs = require('node:fs');
const os = require('node:os');
const path = require('node:path');
const { spawn, spawnSync } = require('node:child_process');
const { chromium } = require('playwright-core');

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

const installer = path.join(output, 'CashAudit-Installer.exe');
const delay = (ms) => new Promise((resolve) => setTimeout(resolve, ms));

async function until(check, what) {
  for (let attempt = 0; attempt < 300; attempt++) {
    const value = await check();
    if (value) return value;
    await delay(100);
  }
  throw new Error('timed out waiting for ' + what);
}

// Starts the installer as a user does and attaches to the stand-in's Chromium once the page has
// had hostReady. t.after ends whatever is left of the process group.
async function launch(t, env) {
  const portFile = path.join(env.XDG_DATA_HOME, 'Quametec/CashAuditInstaller/WebView2/DevToolsActivePort');
  fs.rmSync(portFile, { force: true });
  const child = spawn('mono', [installer], { env, detached: true, stdio: 'ignore' });
  const exited = new Promise((resolve) => child.on('exit', resolve));
  t.after(() => { try { process.kill(-child.pid, 'SIGKILL'); } catch {} });
  const port = await until(() => fs.existsSync(portFile) && fs.readFileSync(portFile, 'utf8').split('\n')[0], 'DevToolsActivePort');
  const browser = await chromium.connectOverCDP('http://127.0.0.1:' + port);
  t.after(() => browser.close());
  const page = await until(() => browser.contexts()[0].pages().find((p) => p.url().startsWith('https://installer.cashaudit.local/')), 'the page');
  await until(() => page.locator('#version').textContent(), 'hostReady');
  return { child, exited, page };
}

const running = (pattern) => spawnSync('pgrep', ['-f', pattern]).status === 0;

module.exports = { output, standInEngine, sandbox, verify, launch, until, running };
