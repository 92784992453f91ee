// Stand-in for the Studio engine: refuses every argument it does not know, serves the files of
// NORREMEX_HMI_WEB_ROOT on 127.0.0.1, reports its port as the shell expects, and ends when its
// standard input ends.
import { createServer } from 'node:http';
import { readFile } from 'node:fs/promises';
import { extname, join, normalize, sep } from 'node:path';

const unknown = process.argv.slice(2);
if (unknown.length > 0) {
  for (const argument of unknown) console.error(`unknown argument: ${argument}`);
  process.exit(2);
}

const root = normalize(process.env.NORREMEX_HMI_WEB_ROOT ?? join(process.cwd(), 'wwwroot'));
const types = { '.html': 'text/html; charset=utf-8', '.js': 'text/javascript', '.mjs': 'text/javascript', '.css': 'text/css', '.json': 'application/json', '.svg': 'image/svg+xml', '.png': 'image/png', '.wasm': 'application/wasm' };

const server = createServer(async (request, response) => {
  const name = decodeURIComponent(new URL(request.url, 'http://127.0.0.1').pathname);
  const file = normalize(join(root, name.endsWith('/') ? name + 'index.html' : name));
  if (file !== root && !file.startsWith(root + sep)) {
    response.writeHead(403).end();
    return;
  }
  try {
    const body = await readFile(file);
    response.writeHead(200, { 'content-type': types[extname(file)] ?? 'application/octet-stream' }).end(body);
  } catch {
    response.writeHead(404).end();
  }
});

server.listen(0, '127.0.0.1', () => console.log(`NORREMEX_HMI_LISTENING ${server.address().port}`));

process.stdin.on('end', () => process.exit(0));
process.stdin.resume();
