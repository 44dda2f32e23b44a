// The updater's entry, run by the client in Node mode: run.cjs <client> <updateRoot> <revision>.
// Prints SMILE_RESULT=<result.json> for the helper to wait on; on failure its last stderr line is the message.
'use strict';
const onlineUpdate = require('./online-update.cjs');
const deltaUpdate = require('./delta-update.cjs');
const updateInstall = require('./update-install.cjs');

async function main() {
  const [client, root, revision] = process.argv.slice(2);
  const feed = process.env.SMILE_UPDATE_URL;
  if (!feed) throw new Error('未设置更新源 SMILE_UPDATE_URL。');
  const manifest = await onlineUpdate(feed);
  const stage = await deltaUpdate(feed, manifest, root, revision);
  console.log('SMILE_RESULT=' + updateInstall(client, stage, manifest.version));
}

main().catch((error) => {
  console.error(error.message);
  process.exit(1);
});
