const test = require('node:test');
const assert = require('node:assert');
const fs = require('node:fs');
const path = require('node:path');
const { sandbox, launch, until } = require('./helpers');

const status = (page) => page.locator('#status').textContent();
const engineLog = (env) => path.join(env.XDG_DATA_HOME, 'Quametec/CashAudit/logs/installer.log');

async function install(page, folder, desktopIcon) {
  await page.locator('#installDirectory').fill(folder);
  await page.locator('#desktopIcon').setChecked(desktopIcon);
  await page.locator('#status').evaluate((element) => { element.textContent = ''; });
  await page.getByText('Instalar').click();
  return until(async () => { const text = await status(page); return text !== 'Instalando CashAudit…' && text; }, 'the install to end');
}

const installed = sandbox();

test('install into the home folder with a desktop icon, then launch CashAudit', async (t) => {
  const { env } = installed;
  const { exited, page } = await launch(t, env);
  assert.strictEqual(await install(page, env.HOME, true), 'CashAudit se ha instalado correctamente.');
  // The home folder itself gets Quametec\CashAudit under it.
  const folder = path.join(env.HOME, 'Quametec/CashAudit');
  assert.ok(fs.existsSync(path.join(folder, 'CashAudit.exe')) && fs.existsSync(path.join(folder, '_internal')));
  assert.match(fs.readFileSync(engineLog(env), 'utf8'), /Tareas: desktopicon/);

  await page.getByText('Abrir CashAudit').click();
  assert.strictEqual(await exited, 0);
  await until(() => fs.existsSync(path.join(folder, 'CashAudit.log')), 'CashAudit to start');
  assert.match(fs.readFileSync(path.join(folder, 'CashAudit.log'), 'utf8'), /CashAudit iniciado/);
});

test('upgrade: started again, it offers the installed folder', async (t) => {
  const { page } = await launch(t, installed.env);
  assert.strictEqual(await page.locator('#installDirectory').inputValue(), path.join(installed.env.HOME, 'Quametec\\CashAudit'));
});

test('install refuses bad folders and reports the engine failure', async (t) => {
  const { dir, env } = sandbox();
  const { page } = await launch(t, env);
  for (const folder of ['carpeta/relativa', path.join(dir, 'a"b')]) {
    assert.strictEqual(await install(page, folder, false), 'La carpeta de instalación no es válida.');
    assert.ok(!fs.existsSync(engineLog(env)));
  }
  fs.writeFileSync(path.join(dir, 'file'), '');
  const failure = await install(page, path.join(dir, 'file/CashAudit'), false);
  assert.match(failure, /^La instalación terminó con el código 4\. Error: /);
  assert.ok(fs.readFileSync(engineLog(env), 'utf8').includes(failure.slice('La instalación terminó con el código 4. '.length)));
});

test('close while installing is refused and the install completes', async (t) => {
  const { env } = sandbox();
  const { child, page } = await launch(t, env);
  await page.locator('#installDirectory').fill(path.join(env.HOME, 'CashAudit'));
  const seen = page.evaluate(() => new Promise((resolve) => {
    const texts = [];
    new MutationObserver(() => {
      texts.push(document.getElementById('status').textContent);
      if (!document.getElementById('launch').hidden) resolve(texts);
    }).observe(document.getElementById('status'), { childList: true });
    document.getElementById('install').click();
    document.getElementById('close').click();
  }));
  const texts = await seen;
  assert.ok(texts.includes('No se puede cerrar la ventana mientras se instala CashAudit.'), texts.join());
  assert.strictEqual(texts.at(-1), 'CashAudit se ha instalado correctamente.');
  assert.strictEqual(child.exitCode, null);
});
