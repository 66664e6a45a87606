// Stand-in for the npm package node-windows off Windows, where there is no Service Control
// Manager: a Service({ name, script }) that keeps one JSON file a service ({ name, script, pid })
// in the folder "services" under $XDG_DATA_HOME (else ~/.local/share), the folder that
// stubs/ServiceController.cs reads. start runs `node script` detached; stop kills its pid.
const fs = require('fs');
const os = require('os');
const path = require('path');
const { spawn } = require('child_process');
const { EventEmitter } = require('events');

const folder = path.join(process.env.XDG_DATA_HOME || path.join(os.homedir(), '.local', 'share'), 'services');

class Service extends EventEmitter {
  constructor({ name, script }) {
    super();
    this.name = name;
    this.script = script;
    this.file = path.join(folder, name + '.json');
  }

  read() {
    return JSON.parse(fs.readFileSync(this.file, 'utf8'));
  }

  save(pid) {
    fs.writeFileSync(this.file, JSON.stringify({ name: this.name, script: this.script, pid }));
  }

  run(action) {
    try {
      action();
    } catch (e) {
      this.emit('error', e);
    }
  }

  install() {
    this.run(() => {
      if (fs.existsSync(this.file)) return this.emit('alreadyinstalled');
      fs.mkdirSync(folder, { recursive: true });
      this.save(0);
      this.emit('install');
    });
  }

  start() {
    this.run(() => {
      const { script } = this.read();
      const child = spawn(process.execPath, [script], { detached: true, stdio: 'ignore' });
      child.unref();
      this.save(child.pid);
      this.emit('start');
    });
  }

  stop() {
    this.run(() => {
      const { pid } = this.read();
      if (!pid) throw new Error(this.name + ' is not started');
      process.kill(pid);
      this.save(0);
      this.emit('stop');
    });
  }
}

module.exports = { Service };
