// Stand-in for the gateway server: listens on the port in config/config.json, answers each
// request with a line of text, and exits with code 1 when it cannot listen.
const http = require('http');
const { port } = require('./config/config.json');

http.createServer((req, res) => res.end('witNAV gateway server\n'))
  .on('error', (e) => {
    console.error(e.message);
    process.exit(1);
  })
  .listen(port);
