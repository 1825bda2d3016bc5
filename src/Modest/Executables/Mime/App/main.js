// The runtime's main process: one window that shows mime's user interface, served by mime.exe
// over the WebSocket whose port comes as --port=N.
'use strict';

const electron = require('electron');
const app = electron.app;
const BrowserWindow = electron.BrowserWindow;

const portArgument = process.argv.filter(arg => arg.indexOf('--port=') === 0)[0] || '';
let mainWindow = null;

app.on('window-all-closed', () => app.quit());

app.on('ready', () => {
	mainWindow = new BrowserWindow({ width: 1200, height: 800, title: 'mime', webPreferences: { nodeIntegration: false } });
	mainWindow.loadURL('file://' + __dirname + '/index.html?port=' + portArgument.substring('--port='.length));
	mainWindow.on('closed', () => { mainWindow = null; });
});
