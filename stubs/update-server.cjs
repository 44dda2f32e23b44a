// Stand-in for the client's update feed: node update-server.cjs [port] [folder] [private key].
// Serves the release folder on 127.0.0.1, signs its latest.json for latest.json.sig, prints its URL.
'use strict';
const crypto = require('crypto');
const fs = require('fs');
const http = require('http');
const path = require('path');

const [port = '0', folder = path.join(__dirname, 'release'), keyFile = path.join(__dirname, 'update-private.pem')] = process.argv.slice(2);
const key = crypto.createPrivateKey(fs.readFileSync(keyFile));

const server = http.createServer((request, response) => {
  const name = path.normalize(decodeURIComponent(request.url.split('?')[0]));
  const signature = name === '/latest.json.sig';
  fs.readFile(path.join(folder, signature ? 'latest.json' : name), (error, body) => {
    if (error) return response.writeHead(404).end();
    response.writeHead(200).end(signature ? crypto.sign(null, body, key).toString('base64') : body);
  });
});
server.listen(Number(port), '127.0.0.1', () => console.log('http://127.0.0.1:' + server.address().port));
