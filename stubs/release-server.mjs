// Stand-in for the release server at https://releases.example, not the real one. After
// stubs/release-setup it listens on 127.0.0.1:443 with the certificate made there (kept in
// /etc/ssl/releases.example/), and serves /downloads/latest.json, computed from the installer file
// it holds, and that file as /downloads/RAGE-MATE-Setup-<version>.exe.
//   node release-server.mjs [--version 5.0.2.live11] [--build 2026.12.17.live11] [--wrong sha256|size]
// --wrong puts a hash or size in the feed that the file does not have.
import { createServer } from 'node:https';
import { createHash } from 'node:crypto';
import { readFileSync } from 'node:fs';

const dir = new URL('.release/', import.meta.url).pathname;
const option = (name, fallback) => { const i = process.argv.indexOf('--' + name); return i > 0 ? process.argv[i + 1] : fallback; };
const version = option('version', '5.0.2.live11');
const build = option('build', '2026.12.17.live11');
const wrong = option('wrong', '');
const installer = readFileSync(dir + 'setup.exe');
const name = `/downloads/RAGE-MATE-Setup-${version}.exe`;
let sha256 = createHash('sha256').update(installer).digest('hex');
if (wrong === 'sha256') sha256 = createHash('sha256').update(sha256).digest('hex');
const feed = JSON.stringify({
  version, build, url: 'https://releases.example' + name, size: installer.length + (wrong === 'size' ? 1 : 0),
  sha256, platform: 'windows-x64', channel: 'production',
});

const certs = '/etc/ssl/releases.example/';
const server = createServer({ key: readFileSync(certs + 'release.key'), cert: readFileSync(certs + 'release.crt') }, (req, res) => {
  console.log(req.method, req.url);
  if (req.url === '/downloads/latest.json') {
    res.writeHead(200, { 'Content-Type': 'application/json', 'Content-Length': Buffer.byteLength(feed) });
    res.end(feed);
  } else if (req.url === name) {
    res.writeHead(200, { 'Content-Type': 'application/octet-stream', 'Content-Length': installer.length });
    res.end(installer);
  } else {
    res.writeHead(404);
    res.end();
  }
});
server.listen(443, '127.0.0.1', () => console.log('release server ready', version, build));
