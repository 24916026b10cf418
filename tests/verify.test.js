const test = require('node:test');
const assert = require('node:assert');
const fs = require('node:fs');
const path = require('node:path');
const { output, standInEngine, sandbox, verify } = require('./helpers');

test('--verify-package extracts the packed engine', () => {
  const { env } = sandbox();
  const { code, result } = verify(path.join(output, 'CashAudit-Installer.exe'), env);
  assert.strictEqual(code, 0);
  assert.strictEqual(result.status, 'ok');
  assert.ok(result.engine.startsWith(env.TMPDIR));
  assert.deepStrictEqual(fs.readFileSync(result.engine), fs.readFileSync(standInEngine));
});

// Moves the trailer off 8-byte alignment, pads it with padByte and appends a certificate table
// that PE data directory entry 4 points at, as signing does.
function signed(packed, padByte) {
  const engineLength = Number(packed.readBigInt64LE(packed.length - 24));
  const engineStart = packed.length - 56 - engineLength;
  const body = Buffer.concat([packed.subarray(0, engineStart), Buffer.alloc(3), packed.subarray(engineStart)]);
  const padding = Buffer.alloc((8 - (body.length % 8)) % 8, padByte);
  const certificate = Buffer.alloc(16);
  certificate.writeUInt32LE(16, 0);
  const file = Buffer.concat([body, padding, certificate]);
  const optionalHeader = file.readUInt32LE(0x3c) + 24;
  const certificateEntry = optionalHeader + (file.readUInt16LE(optionalHeader) === 0x10b ? 96 : 112) + 32;
  file.writeUInt32LE(body.length + padding.length, certificateEntry);
  file.writeUInt32LE(certificate.length, certificateEntry + 4);
  return file;
}

test('trailer rules', async (t) => {
  const packed = fs.readFileSync(path.join(output, 'CashAudit-Installer.exe'));
  const cases = {
    'an engine byte changed': [(() => { const b = Buffer.from(packed); b[b.length - 100] ^= 0xff; return b; })(), 'La integridad del motor CashAudit no coincide.'],
    'a signed layout': [signed(packed, 0), null],
    'non-zero signature padding': [signed(packed, 1), 'El relleno de la firma del instalador no es válido.'],
    'the exe before packing': [fs.readFileSync(path.join(output, '../../../obj/Debug/net48/CashAudit-Installer.exe')), 'La tabla de firma del instalador no es válida.'],
  };
  for (const [name, [bytes, message]] of Object.entries(cases)) {
    await t.test(name, () => {
      const { dir, env } = sandbox();
      const folder = path.join(dir, 'installer');
      fs.cpSync(output, folder, { recursive: true });
      fs.writeFileSync(path.join(folder, 'CashAudit-Installer.exe'), bytes);
      const { code, result } = verify(path.join(folder, 'CashAudit-Installer.exe'), env);
      if (message === null) {
        assert.deepStrictEqual([code, result.status], [0, 'ok']);
        assert.deepStrictEqual(fs.readFileSync(result.engine), fs.readFileSync(standInEngine));
      } else {
        assert.deepStrictEqual([code, result], [1, { status: 'error', message }]);
        const left = fs.readdirSync(env.TMPDIR, { recursive: true });
        assert.ok(!left.some((f) => f.endsWith('CashAudit-Engine.exe')), left.join());
      }
    });
  }
});
