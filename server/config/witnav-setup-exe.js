// Helper script of the setup tool: `node witnav-setup-exe.js <command> [argument]` prints one line,
// ERROR on any failure or unknown command. Its files are found from its own folder.
const crypto = require('crypto');
const fs = require('fs');
const path = require('path');

const infoPath = path.join(__dirname, 'info.config');
const configPath = path.join(__dirname, 'config.json');
const [command, argument] = process.argv.slice(2);

function fromBase64(text) {
  return Buffer.from(text || '', 'base64').toString('utf8');
}

function readJson(file) {
  return JSON.parse(fs.readFileSync(file, 'utf8'));
}

function changeConfig(name, value) {
  const config = readJson(configPath);
  config[name] = value;
  fs.writeFileSync(configPath, JSON.stringify(config, null, 2));
  return 'OK';
}

/** Installs, starts or stops the gateway as a service; OK on that action's event. */
function service(action) {
  const { Service } = require('node-windows');
  const gateway = new Service({ name: 'witNAV-gateway-server-' + argument, script: path.join(__dirname, '..', 'app.js') });
  return new Promise((resolve, reject) => {
    gateway.on(action, () => resolve('OK'));
    gateway.on('alreadyinstalled', reject);
    gateway.on('error', reject);
    gateway[action]();
  });
}

const commands = {
  readInfoFile() {
    const text = fs.existsSync(infoPath) ? fs.readFileSync(infoPath, 'utf8') : '';
    return Buffer.from(text || 'ERROR').toString('base64');
  },
  writeInfoFile() {
    const json = fromBase64(argument);
    if (!(JSON.parse(json) instanceof Object)) throw new Error('not a JSON object');
    fs.writeFileSync(infoPath, json);
    return 'OK';
  },
  async sqlConnection() {
    const info = readJson(infoPath);
    const mysql = require('mysql2/promise');
    const connection = await mysql.createConnection({ host: info.server, database: info.database, user: info.user, password: info.password });
    await connection.end();
    return 'OK';
  },
  getPort() {
    return String(readJson(configPath).port);
  },
  changePort() {
    const port = Number(argument);
    if (!/^\d+$/.test(argument) || port < 1 || port > 65535) throw new Error('not a port');
    return changeConfig('port', port);
  },
  changePassword() {
    const password = fromBase64(argument);
    if (!password) throw new Error('empty password');
    return changeConfig('password', crypto.createHash('sha256').update(password).digest('hex'));
  },
  createService: () => service('install'),
  startService: () => service('start'),
  stopService: () => service('stop'),
};

Promise.resolve()
  .then(() => commands[Object.hasOwn(commands, command) ? command : 'none']())
  .then((answer) => console.log(answer), () => console.log('ERROR'));
