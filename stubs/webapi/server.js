// Stand-in for the HackAlarm web API (POST /api/email, POST /api/sms) and for the
// freegeoip.net service (GET /json/<ip>), on localhost:5080 only.
// Each message is appended as one JSON line to the outbox file (HACKALARM_OUTBOX).
'use strict';
const fs = require('fs');
const http = require('http');
const path = require('path');
const geoip = require('geoip-lite');

const port = 5080;
const outbox = process.env.HACKALARM_OUTBOX || path.join(__dirname, 'outbox.jsonl');
const countryNames = new Intl.DisplayNames(['en'], { type: 'region' });

// the freegeoip fields that GeoIpService reads; empty where the address is unknown
function geoIpAnswer(ip) {
  const geo = geoip.lookup(ip);
  return {
    ip: ip,
    country_code: geo ? geo.country : '',
    country_name: geo && geo.country ? countryNames.of(geo.country) : '',
    region_name: geo ? geo.region : '',
    city: geo ? geo.city : '',
    latitude: geo ? geo.ll[0] : '',
    longitude: geo ? geo.ll[1] : '',
  };
}

const recipients = { '/api/email': 'ToAddress', '/api/sms': 'ToNumber' };

function answer(res, status, body) {
  res.writeHead(status, { 'Content-Type': 'application/json' });
  res.end(JSON.stringify(body));
}

http.createServer((req, res) => {
  const url = req.url.split('?')[0];
  if (req.method === 'GET' && url.startsWith('/json/')) {
    return answer(res, 200, geoIpAnswer(decodeURIComponent(url.substring('/json/'.length))));
  }
  if (req.method !== 'POST' || !recipients[url]) {
    return answer(res, 404, { error: 'not found' });
  }
  let body = '';
  req.on('data', (chunk) => { body += chunk; });
  req.on('end', () => {
    let message;
    try {
      message = JSON.parse(body);
    } catch (e) {
      return answer(res, 400, { error: 'invalid JSON' });
    }
    if (!message || !message[recipients[url]]) {
      return answer(res, 400, { error: recipients[url] + ' is required' });
    }
    fs.appendFileSync(outbox, JSON.stringify(Object.assign({ api: url }, message)) + '\n');
    answer(res, 200, message);
  });
}).listen(port, '127.0.0.1', () => {
  console.log('HackAlarm web API stand-in on http://localhost:' + port + ', outbox ' + outbox);
});
