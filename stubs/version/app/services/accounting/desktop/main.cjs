// Stand-in for the version's local accounting service: answers health and shutdown on 127.0.0.1.
const http = require('http');
const fs = require('fs');
const path = require('path');

const version = path.basename(path.resolve(__dirname, '../../../..'));
const installation = path.resolve(__dirname, '../../../../../..');
let settings = {};
try { settings = JSON.parse(fs.readFileSync(path.join(__dirname, 'desktop.json'), 'utf8')); } catch (error) { }

const server = http.createServer((request, response) => {
    response.setHeader('Content-Type', 'application/json');
    if (request.method === 'GET' && request.url === '/alnorix/desktop/health') {
        response.end(JSON.stringify({ ok: true, version, installation }));
    } else if (request.method === 'POST' && request.url === '/alnorix/desktop/shutdown') {
        if (request.headers['x-alnorix-installation'] !== installation) {
            response.statusCode = 403;
            response.end('{"ok": false}');
            return;
        }
        response.end('{"ok": true}', () => process.exit(0));
    } else {
        response.statusCode = 404;
        response.end('{"ok": false}');
    }
});
server.listen(settings.port || 41996, '127.0.0.1');
