// Gets the feed's manifest and accepts it only with a valid Ed25519 signature of the release signer.
'use strict';
const crypto = require('crypto');
const fs = require('fs');
const path = require('path');
const { get } = require('./update-download.cjs');

module.exports = async function onlineUpdate(feed) {
  const manifest = await get(feed + '/latest.json');
  const signature = Buffer.from((await get(feed + '/latest.json.sig')).toString(), 'base64');
  const key = crypto.createPublicKey(fs.readFileSync(path.join(__dirname, 'update-public.pem')));
  if (!crypto.verify(null, manifest, key, signature)) throw new Error('更新清单签名无效。');
  return JSON.parse(manifest);
};
