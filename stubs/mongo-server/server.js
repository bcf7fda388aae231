// Stand-in for a MongoDB server: an in-memory store that answers the wire protocol as far as the
// MongoDB .NET driver 2.30 and this module use it. bson encodes documents; mingo runs query
// filters and aggregation pipelines. Usage: node server.js [port] (default 27017, on 127.0.0.1).
'use strict';
const net = require('net');
const { BSON, Long, ObjectId } = require('bson');
const mingo = require('mingo');

const OP_REPLY = 1;
const OP_QUERY = 2004;
const OP_MSG = 2013;
const databases = new Map();
let nextRequestId = 1;

function getCollection(db, name, create) {
  if (!databases.has(db)) {
    databases.set(db, new Map());
  }
  const collections = databases.get(db);
  if (!collections.has(name) && create) {
    collections.set(name, { docs: [], indexes: [{ v: 2, key: { _id: 1 }, name: '_id_' }] });
  }
  return collections.get(name);
}

function error(code, codeName, errmsg) {
  return { ok: 0, errmsg, code, codeName };
}

function cursor(db, name, batch) {
  return { cursor: { firstBatch: batch, id: Long.ZERO, ns: `${db}.${name}` }, ok: 1 };
}

function uniqueKey(doc, index) {
  return Buffer.from(BSON.serialize({ k: Object.keys(index.key).map((field) => field.split('.').reduce((value, part) => value?.[part], doc) ?? null) })).toString('hex');
}

// The index a document would break, ignoring the document it replaces.
function duplicateIndex(coll, doc, replaced) {
  return coll.indexes.find((index) => (index.unique || index.name === '_id_') &&
    coll.docs.some((other) => other !== replaced && uniqueKey(other, index) === uniqueKey(doc, index)));
}

function duplicateError(db, name, i, index) {
  return { index: i, code: 11000, errmsg: `E11000 duplicate key error collection: ${db}.${name} index: ${index.name}` };
}

function hello(isHello) {
  return {
    helloOk: true, [isHello ? 'isWritablePrimary' : 'ismaster']: true,
    maxBsonObjectSize: 16777216, maxMessageSizeBytes: 48000000, maxWriteBatchSize: 100000,
    localTime: new Date(), minWireVersion: 0, maxWireVersion: 21, readOnly: false, ok: 1,
  };
}

function insert(db, cmd) {
  const coll = getCollection(db, cmd.insert, true);
  const writeErrors = [];
  let n = 0;
  for (const [i, given] of cmd.documents.entries()) {
    const doc = '_id' in given ? given : { _id: new ObjectId(), ...given };
    const index = duplicateIndex(coll, doc, null);
    if (index) {
      writeErrors.push(duplicateError(db, cmd.insert, i, index));
      if (cmd.ordered !== false) break;
      continue;
    }
    coll.docs.push(doc);
    n++;
  }
  return writeErrors.length ? { n, writeErrors, ok: 1 } : { n, ok: 1 };
}

function update(db, cmd) {
  const coll = getCollection(db, cmd.update, false);
  const writeErrors = [];
  let n = 0;
  for (const [i, statement] of cmd.updates.entries()) {
    const old = coll && mingo.find(coll.docs, statement.q).all()[0];
    if (!old) continue;
    const doc = { _id: old._id, ...statement.u };
    const index = duplicateIndex(coll, doc, old);
    if (index) {
      writeErrors.push(duplicateError(db, cmd.update, i, index));
      break;
    }
    coll.docs[coll.docs.indexOf(old)] = doc;
    n++;
  }
  return writeErrors.length ? { n, nModified: n, writeErrors, ok: 1 } : { n, nModified: n, ok: 1 };
}

function remove(db, cmd) {
  const coll = getCollection(db, cmd.delete, false);
  let n = 0;
  for (const statement of cmd.deletes) {
    const matched = coll ? mingo.find(coll.docs, statement.q).all() : [];
    const removed = statement.limit === 1 ? matched.slice(0, 1) : matched;
    if (removed.length) coll.docs = coll.docs.filter((doc) => !removed.includes(doc));
    n += removed.length;
  }
  return { n, ok: 1 };
}

function createIndexes(db, cmd) {
  const coll = getCollection(db, cmd.createIndexes, true);
  const before = coll.indexes.length;
  for (const spec of cmd.indexes) {
    const existing = coll.indexes.find((index) => index.name === spec.name);
    if (!existing) {
      coll.indexes.push({ v: 2, key: spec.key, name: spec.name, ...(spec.unique ? { unique: true } : {}) });
    } else if (JSON.stringify(existing.key) !== JSON.stringify(spec.key)) {
      return error(86, 'IndexKeySpecsConflict', `An existing index has the same name as the requested index: ${spec.name}`);
    } else if (!!existing.unique !== !!spec.unique) {
      return error(85, 'IndexOptionsConflict', `An equivalent index already exists with the same name but different options: ${spec.name}`);
    }
  }
  return { numIndexesBefore: before, numIndexesAfter: coll.indexes.length, ok: 1 };
}

function run(db, cmd) {
  const name = Object.keys(cmd)[0];
  const coll = getCollection(db, cmd[name], false);
  const docs = coll ? coll.docs : [];
  switch (name) {
    case 'hello':
    case 'isMaster':
    case 'ismaster':
      return hello(name === 'hello');
    case 'ping':
      return { ok: 1 };
    case 'insert':
      return insert(db, cmd);
    case 'update':
      return update(db, cmd);
    case 'delete':
      return remove(db, cmd);
    case 'find': {
      let found = mingo.find(docs, cmd.filter || {});
      if (cmd.sort) found = found.sort(cmd.sort);
      if (cmd.skip) found = found.skip(cmd.skip);
      if (cmd.limit) found = found.limit(Math.abs(cmd.limit));
      return cursor(db, cmd.find, found.all());
    }
    case 'count':
      return { n: mingo.find(docs, cmd.query || {}).all().length, ok: 1 };
    case 'aggregate':
      return cursor(db, cmd.aggregate, mingo.aggregate(docs, cmd.pipeline));
    case 'createIndexes':
      return createIndexes(db, cmd);
    case 'listIndexes':
      return coll ? cursor(db, cmd.listIndexes, coll.indexes) : error(26, 'NamespaceNotFound', `ns does not exist: ${db}.${cmd.listIndexes}`);
    default:
      return error(59, 'CommandNotFound', `no such command: '${name}'`);
  }
}

function execute(db, cmd) {
  try {
    return BSON.serialize(run(db, cmd));
  } catch (e) {
    return BSON.serialize(error(2, 'BadValue', e.message));
  }
}

function frame(responseTo, opCode, body) {
  const header = Buffer.alloc(16);
  header.writeInt32LE(16 + body.length, 0);
  header.writeInt32LE(nextRequestId++, 4);
  header.writeInt32LE(responseTo, 8);
  header.writeInt32LE(opCode, 12);
  return Buffer.concat([header, body]);
}

function readDocument(message, offset) {
  return BSON.deserialize(message.subarray(offset, offset + message.readInt32LE(offset)));
}

function handle(message) {
  const requestId = message.readInt32LE(4);
  const opCode = message.readInt32LE(12);
  if (opCode === OP_QUERY) {
    const nameEnd = message.indexOf(0, 20);
    const db = message.toString('utf8', 20, nameEnd).split('.')[0];
    const prefix = Buffer.alloc(20);
    prefix.writeInt32LE(1, 16);
    return frame(requestId, OP_REPLY, Buffer.concat([prefix, execute(db, readDocument(message, nameEnd + 9))]));
  }
  if (opCode !== OP_MSG) return null;
  const end = message.length - (message.readUInt32LE(16) & 1 ? 4 : 0);
  let body = null;
  const sequences = {};
  for (let offset = 20; offset < end;) {
    if (message[offset] === 0) {
      body = readDocument(message, offset + 1);
      offset += 1 + message.readInt32LE(offset + 1);
      continue;
    }
    const sectionEnd = offset + 1 + message.readInt32LE(offset + 1);
    const idEnd = message.indexOf(0, offset + 5);
    const docs = [];
    for (let at = idEnd + 1; at < sectionEnd; at += message.readInt32LE(at)) {
      docs.push(readDocument(message, at));
    }
    sequences[message.toString('utf8', offset + 5, idEnd)] = docs;
    offset = sectionEnd;
  }
  const cmd = { ...body, ...sequences };
  return frame(requestId, OP_MSG, Buffer.concat([Buffer.alloc(5), execute(cmd.$db, cmd)]));
}

const port = Number(process.argv[2] || 27017);
net.createServer((socket) => {
  let pending = Buffer.alloc(0);
  socket.on('data', (chunk) => {
    pending = Buffer.concat([pending, chunk]);
    while (pending.length >= 4 && pending.length >= pending.readInt32LE(0)) {
      const length = pending.readInt32LE(0);
      const reply = handle(pending.subarray(0, length));
      pending = pending.subarray(length);
      if (reply) socket.write(reply);
    }
  });
  socket.on('error', () => {});
}).listen(port, '127.0.0.1', () => console.log(`mongo stand-in listening on 127.0.0.1:${port}`));
