// Stand-in for Electron, the host program of the TimeTracking Electron.NET app.
// Electron cannot be installed here, so this plain Node.js program takes its place: it listens for
// the app's socket.io bridge on a loopback port, launches the app the way Electron.NET does
// (/electronPort=N /electronWebPort=M), answers the bridge calls the app awaits and logs every window
// the app asks for ("window <id> opened: <url>"), so that a person or a test opens that URL in a browser.
// Standard input takes "press <accelerator>" (a global shortcut), "tray <label>" (a tray menu click) and
// "close <window id>" (a person closes the window).
// Settings (environment): ELECTRON_HOST_APP_DIR (the app's build output), ELECTRON_HOST_WEB_PORT,
// ELECTRON_HOST_USER_DATA_DIR (like Electron's --user-data-dir), ELECTRON_HOST_LAUNCH_APP=0 (the app is started
// by someone else, e.g. a test, with /electronPort=<the port logged at start>).
const http = require('http');
const fs = require('fs');
const os = require('os');
const path = require('path');
const readline = require('readline');
const { spawn } = require('child_process');
const { Server } = require('socket.io');

const appDir = path.resolve(process.env.ELECTRON_HOST_APP_DIR || path.join(__dirname, '../../src/bin/Debug/net10.0-windows10.0.17763.0'));
const manifest = JSON.parse(fs.readFileSync(path.join(appDir, 'electron.manifest.json'), 'utf8'));
const appName = manifest.build.productName || manifest.name;
const appData = process.env.XDG_CONFIG_HOME || path.join(os.homedir(), '.config');
const userData = path.resolve(process.env.ELECTRON_HOST_USER_DATA_DIR || path.join(appData, appName));
const paths = {
  appData,
  userData,
  home: os.homedir(),
  documents: path.join(os.homedir(), 'Documents'),
  temp: os.tmpdir(),
  exe: path.join(appDir, manifest.executable + '.dll')
};
fs.mkdirSync(userData, { recursive: true });

const display = {
  id: 1,
  bounds: { x: 0, y: 0, width: 1920, height: 1080 },
  workArea: { x: 0, y: 0, width: 1920, height: 1040 },
  size: { width: 1920, height: 1080 },
  workAreaSize: { width: 1920, height: 1040 },
  scaleFactor: 1,
  rotation: 0,
  touchSupport: 'unknown'
};

const log = (line) => console.log('[electron-host] ' + line);
const windows = new Map();
const closedListeners = new Set();
let trayItems = [];
let nextWindowId = 1;
let socket = null;
let app = null;

const server = http.createServer();
const io = new Server(server, { allowEIO3: true, pingTimeout: 60000 });

function closeWindow(id) {
  if (!windows.delete(id)) return;
  log(`window ${id} closed`);
  if (closedListeners.has(id)) socket.emit('browserWindow-closed' + id);
  socket.emit('BrowserWindowClosed', [...windows.keys()]);
}

function quit(code) {
  log('exit requested');
  if (app && app.exitCode === null) app.kill('SIGTERM');
  else process.exit(code || 0);
}

io.on('connection', (s) => {
  socket = s;
  log('app connected');
  s.use(([event, ...args], next) => {
    log(`event ${event} ${JSON.stringify(args)}`);
    next();
  });

  s.on('appGetPath', (name) => s.emit('appGetPathCompleted', paths[name] || userData));
  s.on('appGetVersion', () => s.emit('appGetVersionCompleted', manifest.build.buildVersion));
  s.on('screen-getPrimaryDisplay', () => s.emit('screen-getPrimaryDisplayCompleted', display));

  s.on('createBrowserWindow', (options, url) => {
    const id = nextWindowId++;
    windows.set(id, { url, minimized: false });
    log(`window ${id} opened: ${url}`);
    s.emit('BrowserWindowCreated', id);
  });
  s.on('browserWindowIsMinimized', (id) => s.emit('browserWindow-isMinimized-completed', !!windows.get(id)?.minimized));
  s.on('browserWindowMinimize', (id) => { if (windows.has(id)) { windows.get(id).minimized = true; log(`window ${id} minimized`); } });
  s.on('browserWindowRestore', (id) => { if (windows.has(id)) { windows.get(id).minimized = false; log(`window ${id} restored`); } });
  s.on('browserWindowDestroy', (id) => closeWindow(id));
  s.on('browserWindowClose', (id) => closeWindow(id));
  s.on('register-browserWindow-closed', (id) => closedListeners.add(id));

  s.on('webContents-session-clearCache', (id, guid) => s.emit('webContents-session-clearCache-completed' + guid));
  s.on('webContents-session-clearStorageData', (id, options, guid) => s.emit('webContents-session-clearStorageData-completed' + (guid || options)));

  s.on('shell-openExternal', (url) => { log(`open external: ${url}`); s.emit('shell-openExternalCompleted', ''); });
  s.on('createNotification', (options) => log(`notification: ${options.title} | ${options.body}`));
  s.on('create-tray', (image, items) => {
    trayItems = items || [];
    log(`tray created: ${trayItems.map((i) => i.label).join('/')}`);
  });
  s.on('globalShortcut-register', (accelerator) => log(`shortcut registered: ${accelerator}`));
  s.on('registerIpcMainChannel', (channel) => log(`ipc channel registered: ${channel}`));
  s.on('appSetLoginItemSettings', (settings) => log(`login item set: ${JSON.stringify(settings)}`));
  s.on('appExit', (code) => quit(code));
  s.on('appQuit', () => quit(0));
});

readline.createInterface({ input: process.stdin }).on('line', (line) => {
  const [command, ...rest] = line.trim().split(' ');
  const arg = rest.join(' ');
  if (!socket) return log('app not connected yet');
  if (command === 'press') {
    log(`shortcut pressed: ${arg}`);
    socket.emit('globalShortcut-pressed', arg);
  } else if (command === 'tray') {
    const item = trayItems.find((i) => i.label === arg);
    if (!item) return log(`no tray item ${arg}`);
    log(`tray item clicked: ${arg}`);
    socket.emit('trayMenuItemClicked', item.id);
  } else if (command === 'close') {
    closeWindow(Number(arg));
  } else {
    log('commands: press <accelerator> | tray <label> | close <window id>');
  }
});

function freePort() {
  return new Promise((resolve) => {
    const probe = http.createServer().listen(0, '127.0.0.1', () => {
      const { port } = probe.address();
      probe.close(() => resolve(port));
    });
  });
}

server.listen(0, '127.0.0.1', async () => {
  const socketPort = server.address().port;
  const webPort = process.env.ELECTRON_HOST_WEB_PORT || await freePort();
  log(`listening on 127.0.0.1:${socketPort}, userData ${userData}`);
  if (process.env.ELECTRON_HOST_LAUNCH_APP === '0') return;
  app = spawn('dotnet', [paths.exe, `/electronPort=${socketPort}`, `/electronWebPort=${webPort}`], { cwd: appDir, stdio: ['ignore', 'inherit', 'inherit'] });
  app.on('exit', (code) => {
    log(`app exited with code ${code}`);
    process.exit(code || 0);
  });
});

for (const signal of ['SIGINT', 'SIGTERM']) process.on(signal, () => quit(0));
