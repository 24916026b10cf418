const test = require('node:test');
const assert = require('node:assert');
const path = require('node:path');
const { spawnSync } = require('node:child_process');
const { sandbox, launch, until, running } = require('./helpers');

test('start shows the version and the default folder', async (t) => {
  const { page } = await launch(t, sandbox().env);
  assert.strictEqual(await page.locator('#version').textContent(), 'v1.0.0');
  assert.strictEqual(await page.locator('#installDirectory').inputValue(), 'Quametec/CashAudit');
});

test('"Examinar…" puts the normalized folder into the field', async (t) => {
  const { env } = sandbox();
  const { page } = await launch(t, env);
  // The home folder and a bare root each get Quametec\CashAudit under them.
  for (const folder of [env.HOME, '/']) {
    await page.locator('#installDirectory').fill(folder);
    await page.getByText('Examinar…').click();
    // Mono's folder dialog opens at the field's folder; its OK button accepts it, clicked until it
    // has been shown and taken the click.
    await until(async () => {
      const ok = spawnSync('xdotool', ['search', '--onlyvisible', '--name', '^OK$']).stdout.toString().split('\n')[0];
      if (ok) spawnSync('xdotool', ['mousemove', '--window', ok, '10', '10', 'click', '1']);
      return (await page.locator('#installDirectory').inputValue()) !== folder || (await page.locator('#status').textContent());
    }, 'directorySelected');
    assert.strictEqual(await page.locator('#installDirectory').inputValue(), path.join(folder, 'Quametec\\CashAudit'));
  }
});

test('close ends the installer and its Chromium', async (t) => {
  const { env } = sandbox();
  const { exited, page } = await launch(t, env);
  await page.locator('#close').click();
  assert.strictEqual(await exited, 0);
  await until(() => !running(env.XDG_DATA_HOME), 'Chromium to end');
});
