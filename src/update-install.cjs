// Hands the staged files to a detached worker, which can replace the client once this run has ended,
// and returns the result.json that the worker will write.
'use strict';
const { spawn } = require('child_process');
const fs = require('fs');
const path = require('path');

module.exports = function updateInstall(client, stage, version) {
  const result = path.join(stage, 'result.json');
  const job = path.join(stage, 'job.json');
  fs.writeFileSync(job, JSON.stringify({ client, files: path.join(stage, 'files'), version, pid: process.pid, result }));
  // Still Node mode; stdio is ignored, so the helper's wait on this run's output ends with it.
  spawn(process.execPath, [path.join(__dirname, 'update-install-worker.cjs'), job], { detached: true, stdio: 'ignore' }).unref();
  return result;
};
