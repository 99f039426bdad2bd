// Stand-in for the provider's link to the gate controller (a device) and to the cloud: the controller is the JSON
// list of entry codes that the config names; the cloud is reached with the bridge token from the environment.
const fs = require('fs'), path = require('path');
const config = process.env.BELVAVAN_DOORKING_CONFIG_FILE;

function fail(code) { process.stderr.write(code + '\n'); process.exit(1); }

function controllerFile() {
  let settings;
  try { settings = JSON.parse(fs.readFileSync(config, 'utf8')); } catch { fail('PROVIDER_CONFIG_UNAVAILABLE'); }
  return path.resolve(path.dirname(config), settings.controllerCodesFile);
}

function readCodes() {
  try { return JSON.parse(fs.readFileSync(controllerFile(), 'utf8')); } catch { fail('CONTROLLER_UNAVAILABLE'); }
}

function writeCodes(codes) { fs.writeFileSync(controllerFile(), JSON.stringify(codes) + '\n'); }

async function post(url, body) {
  let response;
  try {
    response = await fetch(url, { method: 'POST', headers: { 'Content-Type': 'application/json', Authorization: 'Bearer ' + process.env.BELVAVAN_DOORKING_BRIDGE_TOKEN },
      body: JSON.stringify({ installationFingerprint: process.env.BELVAVAN_DOORKING_INSTALLATION_FINGERPRINT, ...body }) });
  } catch { fail('CLOUD_UNREACHABLE'); }
  if (response.status !== 200) fail('CLOUD_REFUSED_' + response.status);
  return response.json();
}

module.exports = { fail, controllerFile, readCodes, writeCodes, post };
