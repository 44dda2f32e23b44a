// The one HTTP(S) client of the updater: get() gives a body, download() also checks the file's SHA-256.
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
  fs.mkdirSync(path.dirname(file), { recursive: true });
  fs.writeFileSync(file, body);
  if (crypto.createHash('sha256').update(body).digest('hex') !== sha256) {
    fs.unlinkSync(file);
    throw new Error('文件校验失败：' + url);
  }
}

module.exports = { get, download };
