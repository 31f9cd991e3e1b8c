// Stand-in for the version's updater: confirms or rolls back the update named in ROOT/current.json,
// or asks the update manifest which version is offered. Each run adds a line to ROOT/update.log.
const fs = require('fs');
const path = require('path');

const args = process.argv.slice(2);
const option = (name) => { const at = args.indexOf(name); return at < 0 ? null : args[at + 1]; };
const root = option('--install-root');
const currentFile = path.join(root, 'current.json');
const log = (line) => fs.appendFileSync(path.join(root, 'update.log'), line + '\n');

function change(edit) {
    const current = JSON.parse(fs.readFileSync(currentFile, 'utf8'));
    edit(current);
    fs.writeFileSync(currentFile, JSON.stringify(current));
    return current;
}

if (args.includes('--confirm')) {
    log('confirm ' + change((current) => { current.pending = false; }).version);
} else if (args.includes('--rollback')) {
    const version = change((current) => {
        current.version = current.previous;
        current.pending = false;
        delete current.previous;
    }).version;
    log('rollback to ' + version + ': ' + option('--reason'));
} else if (args.includes('--check')) {
    const settings = JSON.parse(fs.readFileSync(path.join(__dirname, 'desktop.json'), 'utf8'));
    fetch(settings.updateManifestUrl)
        .then((response) => response.json())
        .then((manifest) => log('check: ' + manifest.version + ' offered'))
        .catch((error) => log('check failed: ' + error.message));
}
