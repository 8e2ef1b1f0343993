// Stand-in for the bundled RageMate service (platform/server.mjs), run by the machine's Node.js.
// It does only what the launcher starts and reads: owner commands on a small accounts file, and a
// loopback web service with /health, the output lines REPLAY and RAGEMATE_OPEN_UPDATER, and the
// input lines CLIP and BUSY.
import fs from 'node:fs';
import http from 'node:http';
import path from 'node:path';
import readline from 'node:readline';

const [command, name] = process.argv.slice(2);
if (command) {
  if (!name) { console.error('No account name given.'); process.exit(2); }
  const file = path.join(process.env.RAGE_DATA || process.env.RAGE_ROOT || '.', 'accounts.json');
  const accounts = fs.existsSync(file) ? JSON.parse(fs.readFileSync(file, 'utf8')) : {};
  const roles = new Set(accounts[name] || []);
  if (command === '--grant-founder') roles.add('founder');
  else if (command === '--grant-admin') roles.add('admin');
  else if (command === '--revoke-founder' && roles.has('founder')) roles.delete('founder');
  else if (command === '--revoke-founder') { console.error(`${name} is not a founder.`); process.exit(1); }
  else { console.error(`Unknown command ${command}.`); process.exit(2); }
  accounts[name] = [...roles];
  fs.mkdirSync(path.dirname(file), { recursive: true });
  fs.writeFileSync(file, JSON.stringify(accounts, null, 2));
  console.log(`${name}: ${accounts[name].join(', ') || 'no roles'}`);
  process.exit(0);
}

// Lines the launcher writes to standard input, kept for GET /input and logged.
const input = [];
readline.createInterface({ input: process.stdin }).on('line', (line) => {
  input.push(line);
  console.error(`service received ${line}`);
});

// POST /replay?key=Ctrl+F9 and POST /updater ask the launcher, as the app's page would.
http.createServer((req, res) => {
  const url = new URL(req.url, 'http://localhost');
  let body = 'RageMate stand-in service\n';
  if (url.pathname === '/health') body = JSON.stringify({ ok: true, instance: process.env.RAGE_INSTANCE });
  else if (url.pathname === '/input') body = JSON.stringify(input);
  else if (url.pathname === '/replay' && req.method === 'POST') console.log(`REPLAY ${url.searchParams.get('key')}`);
  else if (url.pathname === '/updater' && req.method === 'POST') console.log('RAGEMATE_OPEN_UPDATER');
  else if (url.pathname !== '/') { res.writeHead(404); res.end(); return; }
  res.writeHead(200, { 'Content-Type': 'text/plain' });
  res.end(body);
}).listen(Number(process.env.RAGE_PORT), process.env.RAGE_BIND || '127.0.0.1');
