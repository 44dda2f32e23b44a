// Downloads the delta for the client's revision into <updateRoot>/legacy-upgrade/files and returns that stage.
'use strict';
const fs = require('fs');
const path = require('path');
const { download } = require('./update-download.cjs');

module.exports = async function deltaUpdate(feed, manifest, root, revision) {
  const delta = manifest.deltas[revision];
  if (!delta) throw new Error('没有适用于修订 ' + revision + ' 的增量更新。');
  const stage = path.join(root, 'legacy-upgrade');
  // Emptied first, so that an earlier run's result.json is never read as this run's.
  fs.rmSync(stage, { recursive: true, force: true });
  for (const name of Object.keys(delta)) {
    await download(feed + '/' + manifest.version + '/' + name, path.join(stage, 'files', name), delta[name]);
  }
  return stage;
};
