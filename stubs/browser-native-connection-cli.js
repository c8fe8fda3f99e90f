// Stand-in for the installed connection script: checks the connect message's token against the
// stored pairing, then answers each later frame. Frames are a 4-byte little-endian length and
// UTF-8 JSON, both ways.
'use strict';
const crypto = require('crypto');
const fs = require('fs');
const path = require('path');

const configRoot = process.argv[process.argv.indexOf('--config-root') + 1];

function writeFrame(value, done) {
  const body = Buffer.from(JSON.stringify(value), 'utf8');
  const length = Buffer.alloc(4);
  length.writeUInt32LE(body.length, 0);
  process.stdout.write(Buffer.concat([length, body]), done);
}

function paired(message) {
  try {
    const pairing = JSON.parse(fs.readFileSync(path.join(configRoot, 'browser-native-pairing.json'), 'utf8'));
    const hash = crypto.createHash('sha256').update(String(message.token)).digest('hex');
    return pairing.tokenSha256 === hash;
  } catch (error) {
    return false;
  }
}

let pending = Buffer.alloc(0);
let connected = false;
process.stdin.on('data', chunk => {
  pending = Buffer.concat([pending, chunk]);
  while (pending.length >= 4 && pending.length >= 4 + pending.readUInt32LE(0)) {
    const length = pending.readUInt32LE(0);
    const message = JSON.parse(pending.subarray(4, 4 + length).toString('utf8'));
    pending = pending.subarray(4 + length);
    if (connected) {
      writeFrame({ ok: true, received: message });
    } else if (paired(message)) {
      connected = true;
      writeFrame({ ok: true, connected: true });
    } else {
      writeFrame({ ok: false, code: 'BROWSER_NATIVE_NOT_PAIRED' }, () => process.exit(1));
      process.stdin.pause();
      return;
    }
  }
});
