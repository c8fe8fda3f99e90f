// Stand-in for the installed pairing script: stores the pair message that the host hands it on
// stdin in the config root, and answers one JSON line on stdout.
'use strict';
const crypto = require('crypto');
const fs = require('fs');
const path = require('path');

function fail(code, phase, error) {
  const answer = { ok: false, code, phase };
  if (error) answer.exceptionType = error.name;
  process.stdout.write(JSON.stringify(answer) + '\n');
  process.exit(1);
}

const roots = {};
for (let i = 2; i + 1 < process.argv.length; i += 2) roots[process.argv[i]] = process.argv[i + 1];
const configRoot = roots['--config-root'];
if (!roots['--install-root'] || !configRoot || !roots['--state-root'] || process.env.GARTETIA !== '1') {
  fail('BROWSER_NATIVE_PAIRING_ARGUMENTS_INVALID', 'arguments');
}

let message;
try {
  message = JSON.parse(fs.readFileSync(0, 'utf8'));
  if (typeof message.token !== 'string' || !message.token) throw new TypeError('no token');
} catch (error) {
  fail('BROWSER_NATIVE_PAIRING_INPUT_INVALID', 'input', error);
}

try {
  fs.writeFileSync(path.join(configRoot, 'browser-native-pairing.json'), JSON.stringify({
    extensionId: message.extensionId,
    extensionVersion: message.extensionVersion,
    tokenSha256: crypto.createHash('sha256').update(message.token).digest('hex')
  }));
} catch (error) {
  fail('BROWSER_NATIVE_PAIRING_STORE_FAILED', 'pairing', error);
}
process.stdout.write(JSON.stringify({ ok: true }) + '\n');
