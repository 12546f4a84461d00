// Stand-in server, on loopback, for two servers that can't be had here:
// - Azure Key Vault (/keys/...): per key name, versions of RSA-2048 keys; get the newest or one
//   version, create a version, and RSA-OAEP (SHA-1) decrypt. Real keys, real decryption.
// - The platform's own Azure API (/api/...): the sessions and blob keys it knows, as they are put
//   to it; every request must carry the configured bearer token.
// STANDIN_PORT (default 10050) and STANDIN_API_TOKEN (default "standin-token") set it up.
'use strict';
const http = require('http');
const crypto = require('crypto');

const port = Number(process.env.STANDIN_PORT || 10050);
const apiToken = process.env.STANDIN_API_TOKEN || 'standin-token';

const keys = new Map(); // name -> [{ version, privateKey, jwk, created }]
const sessions = new Map(); // id -> session JSON text
const blobKeys = new Map(); // "session|<id>|<blob>" or "region|<region>|<blob>" -> key JSON text

function send(res, status, body) {
  res.writeHead(status, { 'Content-Type': 'application/json; charset=utf-8' });
  res.end(typeof body === 'string' ? body : JSON.stringify(body));
}

function keyBundle(req, name, entry) {
  return {
    key: { kid: `http://${req.headers.host}/keys/${name}/${entry.version}`, kty: 'RSA', key_ops: ['encrypt', 'decrypt'], n: entry.jwk.n, e: entry.jwk.e },
    attributes: { enabled: true, created: entry.created, updated: entry.created },
  };
}

function keyNotFound(res, name) {
  send(res, 404, { error: { code: 'KeyNotFound', message: `A key with (name/id) ${name} was not found in this key vault.` } });
}

// Form fields of a multipart/form-data body, by name.
function formFields(req, body) {
  const boundary = /boundary="?([^";]+)"?/.exec(req.headers['content-type'] || '');
  const fields = {};
  if (!boundary) return fields;
  for (const part of body.split('--' + boundary[1])) {
    const match = /name="?([^";\r\n]+)"?[^]*?\r\n\r\n([^]*)\r\n$/.exec(part);
    if (match) fields[match[1]] = match[2];
  }
  return fields;
}

function handleKeys(req, res, parts, body) {
  const [name, second, third] = parts;
  const versions = keys.get(name) || [];
  // KeyVaultClient first sends each request without its body, looking for an auth challenge.
  if (req.method === 'POST' && !body) return send(res, 400, { error: { code: 'BadParameter', message: 'The request has no body.' } });
  if (req.method === 'POST' && second === 'create') {
    const { privateKey, publicKey } = crypto.generateKeyPairSync('rsa', { modulusLength: 2048 });
    const entry = { version: crypto.randomBytes(16).toString('hex'), privateKey, jwk: publicKey.export({ format: 'jwk' }), created: Math.floor(Date.now() / 1000) };
    keys.set(name, versions.concat([entry]));
    return send(res, 200, keyBundle(req, name, entry));
  }
  const entry = second ? versions.find(v => v.version === second) : versions[versions.length - 1];
  if (!entry) return keyNotFound(res, name);
  if (req.method === 'GET' && !third) return send(res, 200, keyBundle(req, name, entry));
  if (req.method === 'POST' && third === 'decrypt') {
    const request = JSON.parse(body);
    if (request.alg !== 'RSA-OAEP') return send(res, 400, { error: { code: 'BadParameter', message: 'Only RSA-OAEP is supported.' } });
    try {
      const plain = crypto.privateDecrypt({ key: entry.privateKey, padding: crypto.constants.RSA_PKCS1_OAEP_PADDING, oaepHash: 'sha1' }, Buffer.from(request.value, 'base64url'));
      return send(res, 200, { kid: keyBundle(req, name, entry).key.kid, value: plain.toString('base64url') });
    } catch (e) {
      return send(res, 400, { error: { code: 'BadParameter', message: 'Decryption failed.' } });
    }
  }
  send(res, 405, { error: { code: 'MethodNotAllowed', message: req.method + ' ' + req.url } });
}

function handleApi(req, res, parts, url, body) {
  if (req.headers.authorization !== 'Bearer ' + apiToken) return send(res, 401, { error: 'Unauthorized' });
  if (parts[0] === 'session' && parts[1]) {
    if (req.method === 'PUT') { sessions.set(parts[1], body); return send(res, 200, {}); }
    return sessions.has(parts[1]) ? send(res, 200, sessions.get(parts[1])) : send(res, 404, { error: 'Session not found.' });
  }
  // The field that names whose key it is: the session, or the user's region.
  const field = { sessionblobkey: 'session', userblobkey: 'region' }[parts[1]];
  if (parts[0] === 'storage' && field) {
    // PUT ...?session=&blob= (or region=) stores the key JSON; POST asks with form fields.
    if (req.method === 'PUT') {
      blobKeys.set([field, url.searchParams.get(field), url.searchParams.get('blob')].join('|'), body);
      return send(res, 200, {});
    }
    const fields = formFields(req, body);
    const key = blobKeys.get([field, fields[field], fields.blob].join('|'));
    return key ? send(res, 200, key) : send(res, 404, { error: 'Key not found.' });
  }
  send(res, 404, { error: 'Not found.' });
}

http.createServer((req, res) => {
  const chunks = [];
  req.on('data', c => chunks.push(c));
  req.on('end', () => {
    const body = Buffer.concat(chunks).toString('utf8');
    const url = new URL(req.url, 'http://localhost');
    const parts = url.pathname.split('/').filter(p => p).map(decodeURIComponent);
    try {
      if (parts[0] === 'keys' && parts[1]) return handleKeys(req, res, parts.slice(1), body);
      if (parts[0] === 'api') return handleApi(req, res, parts.slice(1), url, body);
      send(res, 404, { error: 'Not found.' });
    } catch (e) {
      send(res, 500, { error: String(e) });
    }
  });
}).listen(port, '127.0.0.1');
