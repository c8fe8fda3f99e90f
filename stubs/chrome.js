// Stand-in for Chrome, the browser that starts a native-messaging host:
//   node stubs/chrome.js HOST_EXE ORIGIN MESSAGE_JSON [MESSAGE_JSON...]
// starts `mono HOST_EXE ORIGIN`, writes each message as one frame (4-byte little-endian length,
// then UTF-8 JSON), closes the host's stdin, prints each reply frame's JSON on a line of its own
// and exits with the host's exit code.
'use strict';
const { spawn } = require('child_process');

const [exe, origin, ...messages] = process.argv.slice(2);
const host = spawn('mono', [exe, origin], { stdio: ['pipe', 'pipe', 'inherit'] });
for (const message of messages) {
  const body = Buffer.from(message, 'utf8');
  const length = Buffer.alloc(4);
  length.writeUInt32LE(body.length, 0);
  host.stdin.write(Buffer.concat([length, body]));
}
host.stdin.end();

let pending = Buffer.alloc(0);
host.stdout.on('data', chunk => {
  pending = Buffer.concat([pending, chunk]);
  while (pending.length >= 4 && pending.length >= 4 + pending.readUInt32LE(0)) {
    const length = pending.readUInt32LE(0);
    console.log(pending.subarray(4, 4 + length).toString('utf8'));
    pending = pending.subarray(4 + length);
  }
});
host.on('close', code => process.exit(code === null ? 1 : code));
