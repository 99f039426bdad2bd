// Stand-in for the provider's snapshot uploader: reads the controller's entry codes and posts them to the cloud.
const { readCodes, post } = require('./controller.js');

post(process.env.BELVAVAN_DOORKING_SNAPSHOT_URL, { codes: readCodes(), readAt: new Date().toISOString() });
