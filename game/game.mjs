// Serves the local match from this file's own folder on a free port of 127.0.0.1.
import { createServer } from 'node:http';
import { readFile } from 'node:fs/promises';

const types = { '/play.html': 'text/html; charset=utf-8', '/sdk.mjs': 'text/javascript; charset=utf-8' };

const server = createServer(async (request, response) => {
  const path = request.url.split('?')[0], type = types[path];
  if (!type) return response.writeHead(404).end('Not found');
  const body = await readFile(new URL('.' + path, import.meta.url));
  response.writeHead(200, { 'Content-Type': type }).end(body);
});

server.listen(0, '127.0.0.1', () =>
  console.log(`http://127.0.0.1:${server.address().port}/play.html`));
