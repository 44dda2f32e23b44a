// Detached from the updater run: installs the staged files with update-install.ps1, restarts the client
// and writes result.json, the outcome that the helper waits for.
'use strict';
const { spawn } = require('child_process');
const fs = require('fs');
const path = require('path');

const job = JSON.parse(fs.readFileSync(process.argv[2], 'utf8'));

function install() {
  const script = path.join(__dirname, 'update-install.ps1');
  const args = ['-NoProfile', '-ExecutionPolicy', 'Bypass', '-File', script, '-ProcessId', String(job.pid), '-Source', job.files, '-Target', path.dirname(job.client)];
  return new Promise((resolve, reject) => {
    const powershell = spawn('powershell', args, { stdio: ['ignore', 'ignore', 'pipe'] });
    let errors = '';
    powershell.stderr.on('data', (chunk) => { errors += chunk; });
    powershell.on('error', reject);
    powershell.on('close', (code) => {
      if (code === 0) resolve();
      else reject(new Error(errors.trim().split(/\r?\n/).pop() || '安装失败（' + code + '）。'));
    });
  });
}

function restart() {
  const env = Object.assign({}, process.env);
  delete env.ELECTRON_RUN_AS_NODE;
  return new Promise((resolve, reject) => {
    const client = spawn(job.client, [], { detached: true, stdio: 'ignore', env });
    client.on('error', reject);
    client.on('exit', (code) => reject(new Error('新版客户端启动后即退出（' + code + '）。')));
    // Still running after 3 seconds counts as a verified restart.
    setTimeout(() => {
      client.removeAllListeners('exit');
      client.unref();
      resolve();
    }, 3000);
  });
}

function finish(outcome) {
  // Written aside and renamed, so that the helper never reads a half-written file.
  fs.writeFileSync(job.result + '.tmp', JSON.stringify(outcome));
  fs.renameSync(job.result + '.tmp', job.result);
}

install().then(restart).then(() => finish({ version: job.version, restartVerified: true }), (error) => finish({ error: error.message }));
