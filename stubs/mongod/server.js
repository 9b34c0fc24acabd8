// A small in-memory stand-in for the MongoDB server, used to run the TestMonitor service
// without a real database. It speaks the MongoDB wire protocol (OP_QUERY/OP_REPLY for the
// handshake, OP_MSG for everything else) for the commands the TestMonitor service's
// MongoDB.Driver 2.30 sends, with SCRAM-SHA-256 authentication for one configured user.
// It is NOT a MongoDB server: data lives in memory only and is lost when the process ends.
// Query matching, update operators, sort and projection are done by the `mingo` package,
// BSON encoding by the `bson` package; this file only holds the wire protocol, the command
// dispatch and the in-memory store.
//
// Usage: node server.js --port <port> --user <user> --password <password>   (port default 27018)

'use strict';

const net = require('net');
const crypto = require('crypto');
const { BSON, Binary, BSONRegExp, Double, EJSON, Long, ObjectId } = require('bson');
const mingo = require('mingo');
const { cloneDeep, compare, ensureArray, isEqual, resolve, setValue, typeOf } = require('mingo/util');

// ---------------------------------------------------------------------------------------------
// Command line

function parseArgs(argv) {
  const args = { port: 27018 };
  for (let i = 0; i < argv.length; i += 2) {
    const name = argv[i].replace(/^--/, '');
    if (!['port', 'user', 'password'].includes(name) || argv[i + 1] === undefined) usage();
    args[name] = name === 'port' ? Number(argv[i + 1]) : argv[i + 1];
  }
  if (!args.user || args.password === undefined || !Number.isInteger(args.port)) usage();
  return args;
}

function usage() {
  console.error('usage: node server.js --port <port> --user <user> --password <password>');
  process.exit(2);
}

const config = parseArgs(process.argv.slice(2));

// ---------------------------------------------------------------------------------------------
// Values: BSON <-> what mingo works on
//
// Documents are kept as plain JS values. A plain JS number cannot tell int32 from int64 or from
// a double with an integral value (2.0), so those two are kept in the wrapper below and written
// back with their own BSON type. The class is named "Number" on purpose: mingo's typeOf() goes by
// the constructor name, so it compares and sorts these as numbers; `<` and `>` go through
// valueOf() (a bigint for int64, which JS compares exactly with numbers and other bigints) and
// mingo's equality goes through toString(). Plain int32 and non-integral doubles stay JS numbers,
// so $inc on int32 counters keeps working and they keep their type.

const TypedNumber = class Number {
  #kind;
  #value;
  constructor(kind, value) {
    this.#kind = kind; // 'long' (value is a bigint) or 'double' (value is an integral number)
    this.#value = value;
  }
  get kind() { return this.#kind; }
  valueOf() { return this.#value; }
  toString() { return String(this.#value); }
  toBSON() { return this.#kind === 'long' ? Long.fromBigInt(this.#value) : new Double(this.#value); }
};

const isPlainObject = (v) => v !== null && typeof v === 'object' && v.constructor === Object;

// Decoded BSON (with promoteValues: false and bsonRegExp: true) -> stored/query value.
function fromBson(v) {
  if (v === null || typeof v !== 'object') return v;
  if (Array.isArray(v)) return v.map(fromBson);
  switch (v._bsontype) {
    case 'Int32': return v.value;
    case 'Double': return Number.isInteger(v.value) ? new TypedNumber('double', v.value) : v.value;
    case 'Long': return new TypedNumber('long', v.toBigInt());
    case 'BSONRegExp': return new RegExp(v.pattern, [...v.options].filter((f) => 'imsu'.includes(f)).join(''));
  }
  if (!isPlainObject(v)) return v; // Date, ObjectId, Binary, Timestamp, ...
  const out = {};
  for (const key of Object.keys(v)) out[key] = fromBson(v[key]);
  return out;
}

// Stored/reply value -> something bson serializes with the right types.
function toBson(v) {
  if (v instanceof TypedNumber) return v.toBSON();
  if (v instanceof RegExp) return new BSONRegExp(v.source, v.flags.replace(/[^imsu]/g, ''));
  if (Array.isArray(v)) return v.map(toBson);
  if (!isPlainObject(v)) return v;
  const out = {};
  for (const key of Object.keys(v)) out[key] = toBson(v[key]);
  return out;
}

const decode = (buf) => fromBson(BSON.deserialize(buf, { promoteValues: false, bsonRegExp: true }));
const encode = (doc) => BSON.serialize(toBson(doc));
const num = (v, dflt = 0) => (v === undefined || v === null ? dflt : Number(v));

// ---------------------------------------------------------------------------------------------
// Queries
//
// mingo compares embedded documents with their keys sorted by name; MongoDB compares them field by
// field in stored order (type, then field name, then value). DateTime fields are stored as
// {DateTime, Ticks} and filtered with $lt/$gt on such a whole sub-document, so those four
// operators get custom versions for document operands, which follow MongoDB's order.

const TYPE_ORDER = { null: 1, undefined: 1, number: 2, string: 3, object: 4, array: 5, binary: 6,
  objectid: 7, boolean: 8, date: 9, timestamp: 10, regexp: 11 };
const typeRank = (v) => TYPE_ORDER[typeOf(v)] ?? 12;

function compareDocuments(a, b) {
  const keysA = Object.keys(a);
  const keysB = Object.keys(b);
  for (let i = 0; i < Math.min(keysA.length, keysB.length); i++) {
    const [va, vb] = [a[keysA[i]], b[keysB[i]]];
    const order = Math.sign(typeRank(va) - typeRank(vb))
      || (keysA[i] < keysB[i] ? -1 : keysA[i] > keysB[i] ? 1 : 0)
      || (isPlainObject(va) && isPlainObject(vb) ? compareDocuments(va, vb) : compare(va, vb));
    if (order) return order;
  }
  return Math.sign(keysA.length - keysB.length);
}

const documentComparison = (test) => (selector, value) => (doc) =>
  ensureArray(resolve(doc, selector, { unwrapArray: true }))
    .some((v) => isPlainObject(v) && test(compareDocuments(v, value)));

const DOCUMENT_OPERATORS = {
  $docLt: documentComparison((c) => c < 0),
  $docLte: documentComparison((c) => c <= 0),
  $docGt: documentComparison((c) => c > 0),
  $docGte: documentComparison((c) => c >= 0),
};
const RENAMED = { $lt: '$docLt', $lte: '$docLte', $gt: '$docGt', $gte: '$docGte' };
const queryOptions = { context: mingo.Context.init({ query: DOCUMENT_OPERATORS }) };

// Points $lt/$lte/$gt/$gte with a sub-document operand at the operators above.
function rewriteFilter(filter) {
  const out = {};
  for (const [key, value] of Object.entries(filter || {})) {
    if (['$and', '$or', '$nor'].includes(key)) {
      out[key] = value.map(rewriteFilter);
    } else if (isPlainObject(value) && Object.keys(value).some((k) => k.startsWith('$'))) {
      out[key] = {};
      for (const [op, arg] of Object.entries(value)) {
        out[key][RENAMED[op] && isPlainObject(arg) ? RENAMED[op] : op] = arg;
      }
    } else {
      out[key] = value;
    }
  }
  return out;
}

const makeQuery = (filter) => new mingo.Query(rewriteFilter(filter), queryOptions);
const isEmptySpec = (spec) => !isPlainObject(spec) || Object.keys(spec).length === 0;
// Sort and projection specs: numbers as plain numbers (a 1.0 would arrive as a TypedNumber).
const plainSpec = (spec) =>
  Object.fromEntries(Object.entries(spec).map(([k, v]) => [k, v instanceof TypedNumber ? Number(v) : v]));

function findDocuments(docs, filter, { sort, skip, limit, projection } = {}) {
  const cursor = makeQuery(filter).find(docs, isEmptySpec(projection) ? undefined : plainSpec(projection));
  if (!isEmptySpec(sort)) {
    cursor.sort(Object.fromEntries(Object.entries(sort).map(([k, v]) => [k, Number(v) < 0 ? -1 : 1])));
  }
  if (num(skip) > 0) cursor.skip(num(skip));
  if (num(limit) !== 0) cursor.limit(Math.abs(num(limit)));
  return cursor.all();
}

const project = (doc, projection) =>
  doc && !isEmptySpec(projection) ? findDocuments([doc], {}, { projection })[0] : doc;

// ---------------------------------------------------------------------------------------------
// In-memory store: database name -> collection name -> { docs, ids, indexes }

const databases = new Map();

function collectionsOf(dbName, create = false) {
  if (!databases.has(dbName) && create) databases.set(dbName, new Map());
  return databases.get(dbName) || new Map();
}

function getCollection(dbName, name, create = false) {
  const collections = collectionsOf(dbName, create);
  if (!collections.has(name) && create) {
    collections.set(name, { docs: [], ids: new Map(), indexes: [{ v: 2, key: { _id: 1 }, name: '_id_' }] });
  }
  return collections.get(name);
}

const idKey = (id) => (typeof id === 'string' ? 's' + id : 'x' + EJSON.stringify(toBson(id), { relaxed: true }));

function commandError(code, codeName, errmsg) {
  return Object.assign(new Error(errmsg), { code, codeName });
}

function insertDocument(dbName, collName, doc) {
  const coll = getCollection(dbName, collName, true);
  if (doc._id === undefined) doc = { _id: new ObjectId(), ...doc };
  const key = idKey(doc._id);
  if (coll.ids.has(key)) {
    const shown = typeof doc._id === 'string' ? JSON.stringify(doc._id) : EJSON.stringify(toBson(doc._id));
    throw commandError(11000, 'DuplicateKey',
      `E11000 duplicate key error collection: ${dbName}.${collName} index: _id_ dup key: { _id: ${shown} }`);
  }
  coll.docs.push(doc);
  coll.ids.set(key, doc);
  return doc;
}

function removeDocuments(coll, removed) {
  const gone = new Set(removed);
  coll.docs = coll.docs.filter((d) => !gone.has(d));
  for (const doc of removed) coll.ids.delete(idKey(doc._id));
}

const isOperatorUpdate = (u) => Object.keys(u).some((k) => k.startsWith('$'));

// mingo's $inc only adds plain numbers: int64 and integral-double fields (and amounts) are
// unwrapped for it, and the sums get their BSON type back afterwards (any double makes a double,
// else any int64 makes an int64, summed exactly as bigints; else the sum stays int32).
function withTypedIncrements(doc, inc, runUpdate) {
  const retype = [];
  for (const [path, amount] of Object.entries(inc)) {
    const current = resolve(doc, path);
    const kinds = [current, amount].map((v) => (v instanceof TypedNumber ? v.kind : typeof v === 'number' && !Number.isInteger(v) ? 'double' : null));
    const kind = kinds.includes('double') ? 'double' : kinds.includes('long') ? 'long' : null;
    if (kind === 'long') retype.push([path, kind, BigInt(current ?? 0) + BigInt(amount)]);
    else if (kind) retype.push([path, kind]);
    if (current instanceof TypedNumber) setValue(doc, path, Number(current));
    inc[path] = Number(amount);
  }
  const changed = runUpdate();
  for (const [path, kind, exactSum] of retype) {
    const sum = resolve(doc, path);
    if (Number.isInteger(sum)) setValue(doc, path, new TypedNumber(kind, kind === 'long' ? exactSum : sum));
  }
  return changed;
}

// Applies an update (operator document or replacement) to a stored document in place.
// Returns true if the document changed.
function modifyDocument(doc, u, filter, arrayFilters) {
  if (isOperatorUpdate(u)) {
    const runUpdate = () => mingo.update(doc, u, arrayFilters, rewriteFilter(filter), { queryOptions }).length > 0;
    return isPlainObject(u.$inc) ? withTypedIncrements(doc, u.$inc, runUpdate) : runUpdate();
  }
  const before = cloneDeep(doc);
  const { _id, ...rest } = u;
  for (const key of Object.keys(doc)) if (key !== '_id') delete doc[key];
  Object.assign(doc, rest);
  return !isEqual(before, doc);
}

// Builds and inserts the document an upsert creates when nothing matched.
function upsertDocument(dbName, collName, filter, u, arrayFilters) {
  if (!isOperatorUpdate(u)) {
    const { _id, ...rest } = u;
    const id = _id !== undefined ? _id : filter._id !== undefined && !isPlainObject(filter._id) ? filter._id : undefined;
    return insertDocument(dbName, collName, id === undefined ? rest : { _id: id, ...rest });
  }
  const doc = {};
  const seed = {}; // equality fields of the filter become fields of the new document
  for (const [key, value] of Object.entries(filter || {})) {
    if (key.startsWith('$') || (isPlainObject(value) && Object.keys(value).some((k) => k.startsWith('$')))) continue;
    if (key === '_id') doc._id = value;
    else seed[key] = value;
  }
  if (Object.keys(seed).length) mingo.update(doc, { $set: seed });
  modifyDocument(doc, u, {}, arrayFilters);
  return insertDocument(dbName, collName, doc);
}

// ---------------------------------------------------------------------------------------------
// SCRAM-SHA-256 (RFC 5802 / RFC 7677), server side

function saslPrep(s) {
  return s
    .replace(/[\u00A0\u1680\u2000-\u200A\u202F\u205F\u3000]/g, ' ') // non-ASCII spaces -> space
    .replace(/[\u00AD\u034F\u1806\u180B-\u180D\u200B-\u200D\u2060\uFE00-\uFE0F\uFEFF]/g, '') // mapped to nothing
    .normalize('NFKC');
}

const hmac = (key, text) => crypto.createHmac('sha256', key).update(text).digest();
const sha256 = (data) => crypto.createHash('sha256').update(data).digest();

const scram = (() => {
  const salt = crypto.randomBytes(28);
  const iterations = 15000;
  const saltedPassword = crypto.pbkdf2Sync(saslPrep(config.password), salt, iterations, 32, 'sha256');
  return {
    salt, iterations,
    storedKey: sha256(hmac(saltedPassword, 'Client Key')),
    serverKey: hmac(saltedPassword, 'Server Key'),
  };
})();

const parseScram = (text) =>
  Object.fromEntries(text.split(',').map((part) => [part[0], part.slice(2)]));
const payloadText = (payload) => Buffer.from(payload.buffer.subarray(0, payload.position)).toString('utf8');
const authFailed = () => commandError(18, 'AuthenticationFailed', 'Authentication failed.');

function saslStart(cmd, conn) {
  if (cmd.mechanism !== 'SCRAM-SHA-256') throw authFailed();
  const clientFirst = payloadText(cmd.payload);
  const bare = clientFirst.slice(clientFirst.indexOf(',', clientFirst.indexOf(',') + 1) + 1); // drop GS2 header
  const attrs = parseScram(bare);
  const user = (attrs.n || '').replace(/=2C/g, ',').replace(/=3D/g, '=');
  if (user !== config.user || !attrs.r) throw authFailed();
  const nonce = attrs.r + crypto.randomBytes(24).toString('base64');
  const serverFirst = `r=${nonce},s=${scram.salt.toString('base64')},i=${scram.iterations}`;
  conn.sasl = { bare, serverFirst, nonce, skipEmptyExchange: !!cmd.options?.skipEmptyExchange, step: 1 };
  return { conversationId: 1, done: false, payload: new Binary(Buffer.from(serverFirst)), ok: 1 };
}

function saslContinue(cmd, conn) {
  const sasl = conn.sasl;
  if (!sasl) throw authFailed();
  if (sasl.step === 2) { // the client's empty message after the server-final one
    conn.sasl = null;
    return { conversationId: 1, done: true, payload: new Binary(Buffer.alloc(0)), ok: 1 };
  }
  conn.sasl = null;
  const clientFinal = payloadText(cmd.payload);
  const attrs = parseScram(clientFinal);
  if (attrs.r !== sasl.nonce || !attrs.p) throw authFailed();
  const authMessage = `${sasl.bare},${sasl.serverFirst},${clientFinal.slice(0, clientFinal.lastIndexOf(',p='))}`;
  const proof = Buffer.from(attrs.p, 'base64');
  const signature = hmac(scram.storedKey, authMessage);
  if (proof.length !== signature.length) throw authFailed();
  const clientKey = Buffer.from(proof.map((byte, i) => byte ^ signature[i]));
  if (!crypto.timingSafeEqual(sha256(clientKey), scram.storedKey)) throw authFailed();
  conn.authenticated = true;
  if (!sasl.skipEmptyExchange) conn.sasl = { step: 2 };
  const serverFinal = 'v=' + hmac(scram.serverKey, authMessage).toString('base64');
  return { conversationId: 1, done: sasl.skipEmptyExchange, payload: new Binary(Buffer.from(serverFinal)), ok: 1 };
}

// ---------------------------------------------------------------------------------------------
// Commands

function hello(cmd, conn) {
  const reply = {
    ismaster: true, isWritablePrimary: true, helloOk: true,
    maxBsonObjectSize: 16777216, maxMessageSizeBytes: 48000000, maxWriteBatchSize: 100000,
    localTime: new Date(), logicalSessionTimeoutMinutes: 30, connectionId: conn.id,
    minWireVersion: 0, maxWireVersion: 17, readOnly: false,
  };
  if (typeof cmd.saslSupportedMechs === 'string') {
    const dot = cmd.saslSupportedMechs.indexOf('.');
    if (cmd.saslSupportedMechs.slice(dot + 1) === config.user) reply.saslSupportedMechs = ['SCRAM-SHA-256'];
  }
  reply.ok = 1;
  return reply;
}

function writeLoop(items, ordered, apply) {
  const writeErrors = [];
  for (let index = 0; index < items.length; index++) {
    try {
      apply(items[index], index);
    } catch (e) {
      writeErrors.push({ index, code: e.code || 2, errmsg: e.message });
      if (ordered) break;
    }
  }
  return writeErrors;
}

const withWriteErrors = (reply, writeErrors) => (writeErrors.length ? { ...reply, writeErrors } : reply);

const COMMANDS = {
  isMaster: hello,
  ismaster: hello,
  hello,
  saslStart,
  saslContinue,
  ping: () => ({ ok: 1 }),
  buildInfo: () => ({ version: '6.0.0', versionArray: [6, 0, 0, 0], bits: 64, maxBsonObjectSize: 16777216, ok: 1 }),
  endSessions: () => ({ ok: 1 }),
  getLastError: () => ({ n: 0, err: null, ok: 1 }),

  usersInfo(cmd) {
    const db = cmd.$db;
    const wanted = cmd.usersInfo;
    const match = wanted === 1 || Number(wanted) === 1 ||
      (typeof wanted === 'string' ? wanted === config.user : wanted?.user === config.user && (wanted.db ?? db) === db);
    const user = { _id: `${db}.${config.user}`, user: config.user, db, roles: [{ role: 'dbOwner', db }],
      mechanisms: ['SCRAM-SHA-256'] };
    return { users: match ? [user] : [], ok: 1 };
  },

  insert(cmd) {
    let n = 0;
    const writeErrors = writeLoop(cmd.documents || [], cmd.ordered !== false, (doc) => {
      insertDocument(cmd.$db, cmd.insert, doc);
      n++;
    });
    return withWriteErrors({ n, ok: 1 }, writeErrors);
  },

  find(cmd) {
    const coll = getCollection(cmd.$db, cmd.find);
    const firstBatch = findDocuments(coll ? coll.docs : [], cmd.filter, cmd);
    return { cursor: { firstBatch, id: Long.ZERO, ns: `${cmd.$db}.${cmd.find}` }, ok: 1 };
  },

  count(cmd) {
    const coll = getCollection(cmd.$db, cmd.count);
    const matched = coll ? coll.docs.filter((d) => makeQuery(cmd.query).test(d)).length : 0;
    let n = Math.max(0, matched - num(cmd.skip));
    if (num(cmd.limit) !== 0) n = Math.min(n, Math.abs(num(cmd.limit)));
    return { n, ok: 1 };
  },

  update(cmd) {
    let n = 0;
    let nModified = 0;
    const upserted = [];
    const writeErrors = writeLoop(cmd.updates || [], cmd.ordered !== false, (op, index) => {
      const coll = getCollection(cmd.$db, cmd.update);
      const query = makeQuery(op.q);
      let matched = coll ? coll.docs.filter((d) => query.test(d)) : [];
      if (!op.multi) matched = matched.slice(0, 1);
      for (const doc of matched) {
        if (modifyDocument(doc, op.u, op.q, op.arrayFilters)) nModified++;
      }
      n += matched.length;
      if (matched.length === 0 && op.upsert) {
        upserted.push({ index, _id: upsertDocument(cmd.$db, cmd.update, op.q, op.u, op.arrayFilters)._id });
        n++;
      }
    });
    const reply = { n, nModified, ok: 1 };
    if (upserted.length) reply.upserted = upserted;
    return withWriteErrors(reply, writeErrors);
  },

  delete(cmd) {
    let n = 0;
    const writeErrors = writeLoop(cmd.deletes || [], cmd.ordered !== false, (op) => {
      const coll = getCollection(cmd.$db, cmd.delete);
      if (!coll) return;
      const query = makeQuery(op.q);
      let matched = coll.docs.filter((d) => query.test(d));
      if (num(op.limit) === 1) matched = matched.slice(0, 1);
      removeDocuments(coll, matched);
      n += matched.length;
    });
    return withWriteErrors({ n, ok: 1 }, writeErrors);
  },

  findAndModify(cmd) {
    const name = cmd.findAndModify;
    const coll = getCollection(cmd.$db, name);
    const [target] = coll ? findDocuments(coll.docs, cmd.query, { sort: cmd.sort, limit: 1 }) : [];
    let value = null;
    const lastErrorObject = { n: 0, updatedExisting: false };
    if (cmd.remove) {
      if (target) {
        removeDocuments(coll, [target]);
        value = target;
        lastErrorObject.n = 1;
      }
      delete lastErrorObject.updatedExisting;
    } else if (target) {
      const before = cloneDeep(target);
      modifyDocument(target, cmd.update || {}, cmd.query, cmd.arrayFilters);
      value = cmd.new ? target : before;
      Object.assign(lastErrorObject, { n: 1, updatedExisting: true });
    } else if (cmd.upsert) {
      const doc = upsertDocument(cmd.$db, name, cmd.query, cmd.update || {}, cmd.arrayFilters);
      value = cmd.new ? doc : null;
      Object.assign(lastErrorObject, { n: 1, upserted: doc._id });
    }
    return { lastErrorObject, value: project(value, cmd.fields), ok: 1 };
  },

  createIndexes(cmd) {
    const existed = !!getCollection(cmd.$db, cmd.createIndexes);
    const coll = getCollection(cmd.$db, cmd.createIndexes, true);
    const numIndexesBefore = coll.indexes.length;
    for (const index of cmd.indexes || []) {
      if (!coll.indexes.some((i) => i.name === index.name)) coll.indexes.push({ v: 2, ...index });
    }
    return { createdCollectionAutomatically: !existed, numIndexesBefore, numIndexesAfter: coll.indexes.length, ok: 1 };
  },

  listCollections(cmd) {
    const infos = [...collectionsOf(cmd.$db).keys()].map((name) =>
      ({ name, type: 'collection', options: {}, info: { readOnly: false } }));
    const firstBatch = findDocuments(infos, cmd.filter);
    return { cursor: { id: Long.ZERO, ns: `${cmd.$db}.$cmd.listCollections`, firstBatch }, ok: 1 };
  },

  renameCollection(cmd) {
    const split = (ns) => [ns.slice(0, ns.indexOf('.')), ns.slice(ns.indexOf('.') + 1)];
    const [fromDb, fromName] = split(String(cmd.renameCollection));
    const [toDb, toName] = split(String(cmd.to));
    const coll = getCollection(fromDb, fromName);
    if (!coll) throw commandError(26, 'NamespaceNotFound', 'source namespace does not exist');
    if (getCollection(toDb, toName)) {
      if (!cmd.dropTarget) throw commandError(48, 'NamespaceExists', 'target namespace exists');
      collectionsOf(toDb).delete(toName);
    }
    collectionsOf(fromDb).delete(fromName);
    collectionsOf(toDb, true).set(toName, coll);
    return { ok: 1 };
  },

  drop(cmd) {
    const coll = getCollection(cmd.$db, cmd.drop);
    collectionsOf(cmd.$db).delete(cmd.drop);
    return { ns: `${cmd.$db}.${cmd.drop}`, nIndexesWas: coll ? coll.indexes.length : 0, ok: 1 };
  },

  dropDatabase(cmd) {
    databases.delete(cmd.$db);
    return { dropped: cmd.$db, ok: 1 };
  },

  listDatabases() {
    const list = [...databases.keys()].map((name) => ({ name, sizeOnDisk: 0, empty: collectionsOf(name).size === 0 }));
    return { databases: list, totalSize: 0, ok: 1 };
  },
};

// Commands a connection may run before it has authenticated.
const OPEN_COMMANDS = new Set(['isMaster', 'ismaster', 'hello', 'saslStart', 'saslContinue', 'ping',
  'buildInfo', 'endSessions', 'getLastError']);

function runCommand(cmd, conn) {
  const name = Object.keys(cmd)[0];
  const handler = Object.hasOwn(COMMANDS, name) ? COMMANDS[name] : null;
  if (!handler) {
    return { ok: 0, errmsg: `no such command: '${name}'`, code: 59, codeName: 'CommandNotFound' };
  }
  if (!conn.authenticated && !OPEN_COMMANDS.has(name)) {
    return { ok: 0, errmsg: `command ${name} requires authentication`, code: 13, codeName: 'Unauthorized' };
  }
  try {
    return handler(cmd, conn);
  } catch (e) {
    return { ok: 0, errmsg: e.message, code: e.code || 2, codeName: e.codeName || 'BadValue' };
  }
}

// ---------------------------------------------------------------------------------------------
// Wire protocol

const OP_REPLY = 1;
const OP_QUERY = 2004;
const OP_MSG = 2013;
let nextRequestId = 1;

function header(length, responseTo, opCode) {
  const buf = Buffer.alloc(16);
  buf.writeInt32LE(length, 0);
  buf.writeInt32LE(nextRequestId++, 4);
  buf.writeInt32LE(responseTo, 8);
  buf.writeInt32LE(opCode, 12);
  return buf;
}

// OP_MSG: flagBits, then sections; kind 0 is the command body, kind 1 a document sequence
// (documents/updates/deletes) that belongs in the body under its identifier.
function parseOpMsg(msg) {
  const flags = msg.readUInt32LE(16);
  const end = msg.length - (flags & 1 ? 4 : 0); // checksumPresent: ignore the trailing CRC-32C
  let body = null;
  const sequences = [];
  let pos = 20;
  while (pos < end) {
    const kind = msg[pos++];
    if (kind === 0) {
      const size = msg.readInt32LE(pos);
      body = decode(msg.subarray(pos, pos + size));
      pos += size;
    } else if (kind === 1) {
      const sectionEnd = pos + msg.readInt32LE(pos);
      const nul = msg.indexOf(0, pos + 4);
      const identifier = msg.toString('utf8', pos + 4, nul);
      const docs = [];
      for (let p = nul + 1; p < sectionEnd; p += msg.readInt32LE(p)) {
        docs.push(decode(msg.subarray(p, p + msg.readInt32LE(p))));
      }
      sequences.push([identifier, docs]);
      pos = sectionEnd;
    } else {
      throw new Error(`unknown OP_MSG section kind ${kind}`);
    }
  }
  for (const [identifier, docs] of sequences) body[identifier] = docs;
  return { body, moreToCome: (flags & 2) !== 0 };
}

// OP_QUERY (handshake only): flags, fullCollectionName "<db>.$cmd", numberToSkip, numberToReturn, query.
function parseOpQuery(msg) {
  const nul = msg.indexOf(0, 20);
  const ns = msg.toString('utf8', 20, nul);
  const pos = nul + 1 + 8;
  let body = decode(msg.subarray(pos, pos + msg.readInt32LE(pos)));
  if (isPlainObject(body.$query)) body = body.$query;
  body.$db = ns.slice(0, ns.indexOf('.'));
  return body;
}

function opMsgReply(responseTo, doc) {
  const payload = encode(doc);
  const prefix = Buffer.alloc(5); // flagBits 0, section kind 0
  return Buffer.concat([header(16 + 5 + payload.length, responseTo, OP_MSG), prefix, payload]);
}

function opReply(responseTo, doc) {
  const payload = encode(doc);
  const fields = Buffer.alloc(20); // responseFlags, cursorID (int64), startingFrom, numberReturned
  fields.writeInt32LE(1, 16);
  return Buffer.concat([header(16 + 20 + payload.length, responseTo, OP_REPLY), fields, payload]);
}

function handleMessage(msg, conn) {
  const requestId = msg.readInt32LE(4);
  const opCode = msg.readInt32LE(12);
  if (opCode === OP_QUERY) return opReply(requestId, runCommand(parseOpQuery(msg), conn));
  if (opCode === OP_MSG) {
    const { body, moreToCome } = parseOpMsg(msg);
    const reply = runCommand(body, conn);
    return moreToCome ? null : opMsgReply(requestId, reply);
  }
  throw new Error(`unsupported opcode ${opCode}`);
}

let connectionCount = 0;

const server = net.createServer((socket) => {
  const conn = { id: ++connectionCount, authenticated: false, sasl: null };
  let pending = Buffer.alloc(0);
  socket.on('data', (chunk) => {
    pending = pending.length ? Buffer.concat([pending, chunk]) : chunk;
    while (pending.length >= 4) {
      const length = pending.readInt32LE(0);
      if (length < 16 || length > 48000000) return socket.destroy();
      if (pending.length < length) break;
      const msg = pending.subarray(0, length);
      pending = pending.subarray(length);
      try {
        const reply = handleMessage(msg, conn);
        if (reply) socket.write(reply);
      } catch (e) {
        console.error(`mongod stand-in: closing connection ${conn.id}: ${e.message}`);
        return socket.destroy();
      }
    }
  });
  socket.on('error', () => {});
});

server.listen(config.port, '127.0.0.1', () => {
  console.log(`mongod stand-in ready on port ${config.port}`);
});
