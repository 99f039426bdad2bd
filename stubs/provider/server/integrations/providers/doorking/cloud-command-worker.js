// Stand-in for the provider's command worker: checks readiness, or applies the cloud's next command to the controller.
const fs = require('fs');
const { fail, controllerFile, readCodes, writeCodes, post } = require('./controller.js');

if (process.env.BELVAVAN_DOORKING_READINESS_ONLY === 'true') {
  try { fs.accessSync(process.env.BELVAVAN_DOORKING_CONFIG_FILE, fs.constants.R_OK | fs.constants.W_OK); } catch { fail('PROVIDER_CONFIG_UNAVAILABLE'); }
  try { fs.accessSync(controllerFile(), fs.constants.R_OK | fs.constants.W_OK); } catch { fail('CONTROLLER_UNAVAILABLE'); }
} else {
  // The job ends before its deadline, whatever it is waiting for.
  const left = Number(process.env.BELVAVAN_DOORKING_JOB_DEADLINE_MS) - Date.now() - 1000;
  if (!(left > 0)) fail('JOB_DEADLINE_REACHED');
  setTimeout(() => fail('JOB_DEADLINE_REACHED'), left).unref();
  const url = process.env.BELVAVAN_DOORKING_COMMAND_URL;
  (async () => {
    const { command } = await post(url, {});
    if (!command) return console.log(JSON.stringify({ status: 'idle' }));
    if ((command.action !== 'add' && command.action !== 'remove') || typeof command.code !== 'string' || !command.code) fail('COMMAND_UNSUPPORTED');
    const codes = readCodes(), present = codes.includes(command.code);
    // The controller refuses to add a code that it holds or to remove one that it lacks.
    const status = (command.action === 'add') === present ? 'failed' : 'confirmed';
    if (status === 'confirmed') writeCodes(command.action === 'add' ? [...codes, command.code] : codes.filter(code => code !== command.code));
    await post(url, { commandId: command.id, status });
    console.log(JSON.stringify({ status, commandId: command.id }));
  })();
}
