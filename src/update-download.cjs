// The one HTTP(S) client of the updater: get() gives a body, download() also checks the body's SHA-256 before writing it.
'use strict';
const crypto = require('crypto');
const fs = require('fs');
const path = require('path');

function get(url) {
  const client = require(url.startsWith('https:') ? 'https' : 'http');
  return new Promise((resolve, reject) => {
    client.get(url, (response) => {
      const chunks = [];
      response.on('data', (chunk) => chunks.push(chunk));
      response.on('error', reject);
      response.on('end', () => {
        if (response.statusCode === 200) resolve(Buffer.concat(chunks));
        else reject(new Error('下载失败（' + response.statusCode + '）：' + url));
      });
    }).on('error', reject);
  });
}

async function download(url, file, sha256) {
  const body = await get(url);
  if (crypto.createHash('sha256').update(body).digest('hex') !== sha256) throw new Error('文件校验失败：' + url);
  fs.mkdirSync(path.dirname(file), { recursive: true });
  fs.writeFileSync(file, body);
}

module.exports = { get, download };
