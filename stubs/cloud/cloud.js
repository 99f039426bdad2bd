// Stand-in for the gate helper's cloud, an HTTPS server outside this project, for one installation: the binding JSON
// that the installer stand-in protects. Its answers come from its settings file (read on every request) and from
// what it receives, which it keeps in its data folder. Usage: node cloud.js [BINDING_JSON] [SETTINGS_JSON]
const fs = require('fs'), https = require('https'), path = require('path');
const binding = JSON.parse(fs.readFileSync(process.argv[2] || path.join(__dirname, '../installer/example-binding.json'), 'utf8'));
const settingsFile = process.argv[3] || path.join(__dirname, 'settings.json');
const settings = () => JSON.parse(fs.readFileSync(settingsFile, 'utf8'));
const data = path.resolve(path.dirname(settingsFile), settings().dataDirectory);
const tls = path.join(__dirname, 'tls');
let handedOut = 0;
fs.mkdirSync(data, { recursive: true });

const routes = {
  '/portal-api/internal/doorking-bridge/heartbeat': (request, body, current) => request.headers['x-belvavan-bridge-id'] !== binding.installationId ? null : {
    protocolVersion: 3, executionEnabled: true, controllerExecutionEnabled: current.controllerExecutionEnabled,
    stagedCommandReleaseEnabled: current.stagedCommandReleaseEnabled, maxCommandsPerGrant: current.maxCommandsPerGrant },
  '/provider-events/doorking/local/code-snapshot': (request, body) => {
    fs.writeFileSync(path.join(data, 'code-snapshot.json'), JSON.stringify(body, null, 2) + '\n');
    return { received: true };
  },
  // A call without a commandId takes the next queued command; one with it reports that command's result.
  '/provider-events/doorking/local/commands': (request, body, current) => {
    if (body.commandId === undefined) return { command: current.commands[handedOut] === undefined ? null : current.commands[handedOut++] };
    fs.appendFileSync(path.join(data, 'command-results.jsonl'), JSON.stringify({ ...body, receivedAt: new Date().toISOString() }) + '\n');
    return { recorded: true };
  },
};

function answer(response, status, body) {
  response.writeHead(status, { 'Content-Type': 'application/json' });
  response.end(JSON.stringify(body));
}

const server = https.createServer({ key: fs.readFileSync(path.join(tls, 'key.pem')), cert: fs.readFileSync(path.join(tls, 'cert.pem')) }, (request, response) => {
  let text = '';
  request.setEncoding('utf8');
  request.on('data', chunk => { text += chunk; });
  request.on('end', () => {
    const route = request.method === 'POST' && routes[request.url];
    if (!route) return answer(response, 404, { error: 'NOT_FOUND' });
    if (request.headers.authorization !== 'Bearer ' + binding.token) return answer(response, 401, { error: 'UNAUTHORIZED' });
    let body;
    try { body = JSON.parse(text || '{}'); } catch { return answer(response, 400, { error: 'BODY_INVALID' }); }
    const result = route(request, body, settings());
    return result ? answer(response, 200, result) : answer(response, 401, { error: 'UNAUTHORIZED' });
  });
});
server.listen(Number(new URL(binding.cloudUrl).port) || 443, '127.0.0.1', () => console.log('cloud stand-in listening on ' + binding.cloudUrl + ', data in ' + data));
