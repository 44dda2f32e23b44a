// Runs the built helper as its users do: under Mono, with the stand-ins of stubs/ and a fresh home each run.
'use strict';
const test = require('node:test');
const assert = require('node:assert');
const { spawn, spawnSync } = require('child_process');
const crypto = require('crypto');
const fs = require('fs');
const os = require('os');
const path = require('path');

const stubs = path.join(__dirname, '..', 'stubs');
const launcher = path.join(__dirname, '..', 'src', 'bin', 'Debug', 'net48', 'Launcher.exe');
const release = path.join(stubs, 'release');
const newApp = fs.readFileSync(path.join(release, '0.8.0', 'resources', 'app.asar'));

function home(t) {
  const folder = fs.mkdtempSync(path.join(os.tmpdir(), 'upgrade-'));
  for (const name of ['config', 'data', 'tmp']) fs.mkdirSync(path.join(folder, name));
  fs.cpSync(path.join(stubs, 'client'), path.join(folder, 'client'), { recursive: true });
  t.after(() => fs.rmSync(folder, { recursive: true, force: true }));
  return folder;
}

function feed(t, folder = release, key = path.join(stubs, 'update-private.pem')) {
  const server = spawn('node', [path.join(stubs, 'update-server.cjs'), '0', folder, key]);
  t.after(() => server.kill());
  return new Promise((resolve) => server.stdout.once('data', (line) => resolve(String(line).trim())));
}

function helper(folder, args, url) {
  const env = Object.assign({}, process.env, {
    MONO_IOMAP: 'all', XDG_CONFIG_HOME: path.join(folder, 'config'), XDG_DATA_HOME: path.join(folder, 'data'), TMPDIR: path.join(folder, 'tmp'),
    PATH: [stubs, path.join(os.homedir(), '.dotnet', 'tools'), process.env.PATH].join(path.delimiter)
  });
  delete env.SMILE_UPDATE_URL;
  if (url) env.SMILE_UPDATE_URL = url;
  return spawnSync('mono', [launcher, ...args], { env, encoding: 'utf8', timeout: 120000 });
}

const app = (folder) => fs.readFileSync(path.join(folder, 'client', 'resources', 'app.asar'));

test('a dropped client is upgraded, and this run\'s result is the one read', async (t) => {
  const folder = home(t);
  const stage = path.join(folder, 'config', 'GalvoVio', 'online-updates', 'release', 'legacy-upgrade');
  fs.mkdirSync(stage, { recursive: true });
  fs.writeFileSync(path.join(stage, 'result.json'), '{"error":"stale"}');
  const run = helper(folder, [path.join(folder, 'client', 'GalvoVio.exe')], await feed(t));
  assert.strictEqual(run.stdout, '已识别微笑工坊 0.7.15（修订 b52f0d4）。\n已更新到 0.8.0，新版已启动。\n', run.stderr);
  assert.strictEqual(run.status, 0);
  assert.deepStrictEqual(app(folder), newApp);
  assert.deepStrictEqual(fs.readdirSync(path.join(folder, 'tmp')), []);
});

test('with no argument, the client recorded in the second root is upgraded into that root', async (t) => {
  const folder = home(t);
  const root = path.join(folder, 'config', 'galvovio-desktop', 'online-updates', 'release');
  fs.mkdirSync(root, { recursive: true });
  fs.writeFileSync(path.join(root, 'state-v3.json'), JSON.stringify({ stableExecutable: path.join(folder, 'client', 'GalvoVio.exe') }));
  const run = helper(folder, [], await feed(t));
  assert.strictEqual(run.status, 0, run.stderr);
  assert.deepStrictEqual(app(folder), newApp);
  assert.ok(fs.existsSync(path.join(root, 'legacy-upgrade', 'result.json')));
});

test('two arguments, a path through a link and an unlisted client are refused', (t) => {
  const folder = home(t);
  const client = path.join(folder, 'client', 'GalvoVio.exe');
  fs.symlinkSync(path.join(folder, 'client'), path.join(folder, 'link'));
  const cases = [
    [[client, client], '请拖入一个 GalvoVio.exe，或双击运行。'],
    [[path.join(folder, 'link', 'GalvoVio.exe')], '升级路径包含目录链接：' + path.join(folder, 'link')]
  ];
  for (const [args, message] of cases) {
    const run = helper(folder, args);
    assert.deepStrictEqual([run.status, run.stderr], [1, message + '\n']);
  }
  fs.appendFileSync(path.join(folder, 'client', 'resources', 'app.asar'), '\n');
  const run = helper(folder, [client]);
  assert.deepStrictEqual([run.status, run.stderr], [1, '请选择 0.7.6 至 0.7.15 的正式客户端，程序文件需与发行清单一致。\n']);
});

test('a failed update ends with the scripts\' own message', async (t) => {
  const folder = home(t);
  const client = path.join(folder, 'client', 'GalvoVio.exe');
  const old = app(folder);
  const otherKey = path.join(folder, 'other.pem');
  fs.writeFileSync(otherKey, crypto.generateKeyPairSync('ed25519').privateKey.export({ type: 'pkcs8', format: 'pem' }));
  // A release whose new client exits at once; each case writes its own latest.json.
  const broken = path.join(folder, 'broken');
  const exitAtOnce = 'process.exit(3);\n';
  fs.mkdirSync(path.join(broken, '0.8.0', 'resources'), { recursive: true });
  fs.writeFileSync(path.join(broken, '0.8.0', 'resources', 'app.asar'), exitAtOnce);
  const manifest = (hash) => fs.writeFileSync(path.join(broken, 'latest.json'), JSON.stringify({ version: '0.8.0', deltas: hash ? { b52f0d4: { 'resources/app.asar': hash } } : {} }));
  const url = await feed(t, broken);
  const cases = [
    [null, undefined, '未设置更新源 SMILE_UPDATE_URL。'],
    [null, await feed(t, release, otherKey), '更新清单签名无效。'],
    [() => manifest(null), url, '没有适用于修订 b52f0d4 的增量更新。'],
    [() => manifest('0'.repeat(64)), url, '文件校验失败：' + url + '/0.8.0/resources/app.asar']
  ];
  for (const [prepare, feedUrl, message] of cases) {
    if (prepare) prepare();
    const run = helper(folder, [client], feedUrl);
    assert.deepStrictEqual([run.status, run.stderr.trim().split('\n').pop()], [1, message]);
    assert.deepStrictEqual(app(folder), old);
  }
  manifest(crypto.createHash('sha256').update(exitAtOnce).digest('hex'));
  const run = helper(folder, [client], url);
  assert.deepStrictEqual([run.status, run.stderr], [1, '升级未完成：新版客户端启动后即退出（3）。\n']);
});
