/*
 * Stand-in for the Azure services the library reaches beside blob storage, so that its code can
 * run against 127.0.0.1: the Entra ID (Azure AD) token endpoint, the instance metadata service
 * (IMDS: managed-identity token and instance document), Azure Resource Manager (ARM) as a store of
 * resources with the long-running-operation protocol and the POST actions the library calls,
 * Azure Resource Graph (KQL subset in kql.js) and the Key Vault key/secret backup and restore
 * calls. It is not Azure: nothing here manages a machine. State starts from a JSON seed file and
 * lives in memory; every reply is computed from that state. The data of managed disks, snapshots
 * and disk restore points lives on the blob stand-in (Azurite) as page blobs; the SAS URLs handed
 * out point there, signed with the blob account key so that Azurite accepts them.
 *
 *   node server.js <seed.json> [port]      (port also from AZURE_STANDIN_PORT, default 8090)
 *   settings: seed "settings" {blobBaseUrl, blobAccountName, blobAccountKey}, overridden by
 *   AZURE_STANDIN_BLOB_BASE_URL / _BLOB_ACCOUNT_NAME / _BLOB_ACCOUNT_KEY (defaults: Azurite's
 *   http://127.0.0.1:10000/devstoreaccount1 and its well-known key).
 * Seed (see seed.example.json): tenants, subscriptions, servicePrincipals {appId, secret, tenant},
 * resources [{id, body, powerState?, keys?}], localVm (ARM id), keyVaults [{name, url, keys,
 * secrets}], and the service's catalogue: providers {"<ns>/<type>": [api-versions]}, skus [...],
 * locations [...] (else the locations in use), vmImages [{publisher, offer, sku, version, osType,
 * hyperVGeneration, locations}] (the marketplace image catalogue); users / groups [{id, displayName, mail}] answer
 * Microsoft Graph's /v1.0/users|groups/{id}.
 * Each request is logged to stdout in one line; SIGTERM / SIGINT close the server.
 */
'use strict';
const http = require('http');
const fs = require('fs');
const crypto = require('crypto');
const kql = require('./kql');

const seedPath = process.argv[2];
if (!seedPath) { console.error('usage: node server.js <seed.json> [port]'); process.exit(2); }
const seed = JSON.parse(fs.readFileSync(seedPath, 'utf8'));
const env = k => process.env['AZURE_STANDIN_' + k];
const settings = Object.assign({
    blobBaseUrl: 'http://127.0.0.1:10000/devstoreaccount1',
    blobAccountKey: 'Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==',
}, seed.settings || {}, JSON.parse(JSON.stringify({ blobBaseUrl: env('BLOB_BASE_URL'), blobAccountName: env('BLOB_ACCOUNT_NAME'), blobAccountKey: env('BLOB_ACCOUNT_KEY') })));
const port = Number(process.argv[3] || process.env.AZURE_STANDIN_PORT || 8090);

// ---- state -------------------------------------------------------------------------------------
const tenants = seed.tenants || [];
const subscriptions = seed.subscriptions || [];
const principals = seed.servicePrincipals || [];
const store = new Map();      // lower-cased ARM id -> resource body
const side = new Map();       // lower-cased ARM id -> state ARM keeps beside the body (power state, keys, disk state before SAS)
const operations = new Map(); // operation id -> { status, output }
const vaults = (seed.keyVaults || []).map(v => ({ name: v.name, url: v.url || `https://${v.name}.vault.azure.net`, keys: v.keys || {}, secrets: v.secrets || {} }));

const guid = () => crypto.randomUUID();
const now = () => new Date().toISOString();
const lc = s => String(s || '').toLowerCase();
const clone = o => JSON.parse(JSON.stringify(o));
const sideOf = id => { const k = lc(id); if (!side.has(k)) side.set(k, {}); return side.get(k); };

/** Splits an ARM path into its parts; type is the provider type (ns/t1/t2...), null for non-resources. */
function parse(path) {
    const segs = path.split('/').filter(Boolean);
    const r = { segs, sub: segs[0] === 'subscriptions' ? segs[1] : null, rg: null, type: null, name: null, collection: false };
    if (lc(segs[2]) === 'resourcegroups') r.rg = segs[3] || null;
    const pi = segs.map(lc).lastIndexOf('providers');
    if (pi < 0) {
        if (segs.length === 4 && r.rg) { r.type = 'Microsoft.Resources/resourceGroups'; r.name = r.rg; }
        r.collection = segs.length === 3 || (segs.length === 5 && lc(segs[4]) === 'resources');
        return r;
    }
    const rest = segs.slice(pi + 2);
    r.ns = segs[pi + 1];
    r.collection = rest.length % 2 === 1;
    const types = rest.filter((_, i) => i % 2 === 0);
    if (rest.length) r.type = [r.ns, ...types].join('/');
    if (!r.collection && rest.length) r.name = rest[rest.length - 1];
    return r;
}
const parentId = id => { const s = id.split('/'); s.splice(-2, 2); return s.join('/'); };
const childrenOf = (prefix) => [...store.keys()].filter(k => k.startsWith(lc(prefix) + '/')).filter(k => !k.slice(prefix.length + 1).includes('/')).map(k => store.get(k));
const ofType = (type, sub) => [...store.values()].filter(r => lc(r.type) === lc(type) && lc(parse(r.id).sub) === lc(sub));
const get = id => store.get(lc(id));
/** A resource of a resource group that Resource Graph's Resources table and the /resources lists hold. */
const isTopLevel = r => { const p = parse(r.id); return !!p.rg && r.id.split('/').length === 9 && lc(r.type) !== 'microsoft.resources/resourcegroups'; };

// ---- resource writes: what ARM fills in and keeps in step -----------------------------------------
const INLINE = { 'microsoft.network/virtualnetworks': 'subnets', 'microsoft.network/networksecuritygroups': 'securityRules', 'microsoft.network/networkinterfaces': 'ipConfigurations' };

function storeResource(id, body, fromSeed) {
    const p = parse(id), key = lc(id), old = store.get(key);
    const r = Object.assign({ id: old ? old.id : id, name: p.name, type: p.type }, body, { id: old ? old.id : id, name: p.name, type: p.type });
    r.properties = r.properties || {};
    if (old) { // read-only values ARM keeps across a PUT that leaves them out
        for (const k of ['vmId', 'uniqueId', 'timeCreated', 'diskState', 'virtualMachine', 'ipConfiguration', 'macAddress']) if (old.properties && old.properties[k] !== undefined && r.properties[k] === undefined) r.properties[k] = old.properties[k];
        if (old.managedBy && r.managedBy === undefined) r.managedBy = old.managedBy;
    }
    if (!r.location && p.type.split('/').length > 2) { const parent = get(parentId(id)); if (parent && parent.location) r.location = parent.location; }
    r.properties.provisioningState = 'Succeeded';
    const t = lc(p.type);
    if (t === 'microsoft.compute/virtualmachines') {
        r.properties.vmId = r.properties.vmId || guid();
        r.properties.timeCreated = r.properties.timeCreated || now();
        if (!old && !fromSeed) sideOf(id).power = 'running';
        if (r.identity && /systemassigned/i.test(r.identity.type || '') && !r.identity.principalId) Object.assign(r.identity, { principalId: guid(), tenantId: (subscriptions.find(s => lc(s.subscriptionId) === lc(p.sub)) || {}).tenantId });
        vmDisks(r);
    }
    if (t === 'microsoft.compute/disks' || t === 'microsoft.compute/snapshots') {
        r.properties.uniqueId = r.properties.uniqueId || guid();
        r.properties.timeCreated = r.properties.timeCreated || now();
        const cd = r.properties.creationData || {}, src = get(cd.sourceResourceId || cd.sourceUri || '');
        if (src) {
            for (const k of ['diskSizeGB', 'osType', 'hyperVGeneration', 'supportedCapabilities']) if (r.properties[k] === undefined && src.properties[k] !== undefined) r.properties[k] = clone(src.properties[k]);
            cd.sourceUniqueId = src.properties.uniqueId;
            if (/^copy$/i.test(cd.createOption || '') && !cd.sourceResourceId) cd.sourceResourceId = src.id; // a copy given by sourceUri names its source as ARM does
        }
        if (r.properties.diskSizeGB === undefined && cd.uploadSizeBytes) r.properties.diskSizeGB = Math.ceil((cd.uploadSizeBytes - 512) / 1073741824);
        if (r.properties.diskSizeGB !== undefined) r.properties.diskSizeBytes = Number(r.properties.diskSizeGB) * 1073741824;
        r.properties.diskState = r.properties.diskState || (cd.createOption === 'Upload' ? 'ReadyToUpload' : (r.managedBy ? 'Attached' : 'Unattached'));
        if (!old) provisionBlob(r, src || (/^https?:/.test(cd.sourceUri || '') ? cd.sourceUri : null), fromSeed);
    }
    if (t === 'microsoft.storage/storageaccounts') {
        r.properties.primaryEndpoints = r.properties.primaryEndpoints || Object.fromEntries(['blob', 'queue', 'table', 'file'].map(s => [s, `https://${p.name}.${s}.core.windows.net/`]));
        const s = sideOf(id); s.keys = s.keys || [1, 2].map(() => crypto.randomBytes(64).toString('base64'));
    }
    const dbSuffix = { 'microsoft.dbforpostgresql': 'postgres.database.azure.com', 'microsoft.dbformysql': 'mysql.database.azure.com', 'microsoft.dbformariadb': 'mariadb.database.azure.com', 'microsoft.sql': 'database.windows.net' }[t.split('/')[0]];
    if (dbSuffix && /^[^/]+\/(servers|flexibleservers)$/.test(t)) { // database servers: the host name and state the service gives
        r.properties.fullyQualifiedDomainName = r.properties.fullyQualifiedDomainName || `${lc(p.name)}.${dbSuffix}`;
        delete r.properties.administratorLoginPassword; // never returned
        if (t.endsWith('flexibleservers')) r.properties.state = 'Ready'; else if (t.startsWith('microsoft.sql')) r.properties.state = 'Ready'; else r.properties.userVisibleState = 'Ready';
    }
    if (INLINE[t] && Array.isArray(r.properties[INLINE[t]])) {
        const kind = INLINE[t];
        for (const k of [...store.keys()]) if (k.startsWith(key + '/' + lc(kind) + '/')) store.delete(k);
        for (const c of r.properties[INLINE[t]]) { c.id = `${r.id}/${kind}/${c.name}`; c.properties = c.properties || {}; c.properties.provisioningState = 'Succeeded'; store.set(lc(c.id), Object.assign(clone(c), { type: `${p.type}/${kind}` })); }
    }
    store.set(key, r);
    const parent = p.type.split('/').length > 2 ? get(parentId(id)) : null;
    const kind = id.split('/').slice(-2)[0];
    if (parent && INLINE[lc(parent.type)] === kind) parent.properties[kind] = childrenOf(`${parent.id}/${kind}`).map(c => { const o = clone(c); delete o.type; return o; });
    if (t === 'microsoft.network/networkinterfaces') for (const ipc of r.properties.ipConfigurations || []) { const pip = get(ipc.properties && ipc.properties.publicIPAddress && ipc.properties.publicIPAddress.id); if (pip) pip.properties.ipConfiguration = { id: ipc.id }; }
    if (t === 'microsoft.compute/restorepointcollections/restorepoints' && !fromSeed) makeDiskRestorePoints(r);
    if (t === 'microsoft.marketplaceordering/offertypes/publishers/offers/plans/agreements') store.set(key, Object.assign(r, agreementTerms(id, !!r.properties.accepted), { properties: Object.assign(agreementTerms(id, false).properties, r.properties) }));
    return r;
}

/** Keeps disks, NICs, availability sets and proximity placement groups in step with the VM that names them, as ARM does. */
function vmDisks(vm) {
    const sp = vm.properties.storageProfile || {}, p = parse(vm.id);
    if (Array.isArray(sp.dataDisks)) sp.dataDisks = sp.dataDisks.filter(d => !d.toBeDetached);
    const disks = [sp.osDisk, ...(sp.dataDisks || [])].filter(Boolean);
    for (const d of disks) {
        if (!d.vhd && !(d.managedDisk && d.managedDisk.id) && /^(empty|fromimage)$/i.test(d.createOption || '')) {
            const name = d.name || `${p.name}_disk${d.lun === undefined ? 'os' : d.lun}_${guid().replace(/-/g, '')}`;
            const id = `/subscriptions/${p.sub}/resourceGroups/${p.rg}/providers/Microsoft.Compute/disks/${name}`;
            storeResource(id, { location: vm.location, sku: { name: (d.managedDisk && d.managedDisk.storageAccountType) || 'Standard_LRS' }, properties: { diskSizeGB: d.diskSizeGB || 30, creationData: { createOption: d.createOption === 'Empty' ? 'Empty' : 'FromImage' }, osType: d === sp.osDisk ? (d.osType || 'Linux') : undefined } });
            d.name = name; d.managedDisk = Object.assign(d.managedDisk || {}, { id });
        }
        if (!d.name && d.managedDisk && d.managedDisk.id) d.name = d.managedDisk.id.split('/').pop(); // ARM names an attached disk after it
    }
    const attached = new Set(disks.map(d => lc(d.managedDisk && d.managedDisk.id)).filter(Boolean));
    const state = sideOf(vm.id).power === 'deallocated' ? 'Reserved' : 'Attached';
    for (const r of store.values()) {
        if (lc(r.type) !== 'microsoft.compute/disks') continue;
        if (attached.has(lc(r.id))) { r.managedBy = vm.id; if (r.properties.diskState !== 'ActiveSAS') r.properties.diskState = state; }
        else if (lc(r.managedBy) === lc(vm.id)) { delete r.managedBy; r.properties.diskState = 'Unattached'; }
    }
    for (const n of (vm.properties.networkProfile || {}).networkInterfaces || []) { const nic = get(n.id); if (nic) nic.properties.virtualMachine = { id: vm.id }; }
    for (const k of ['availabilitySet', 'proximityPlacementGroup']) { const g = get((vm.properties[k] || {}).id); if (g && !(g.properties.virtualMachines || []).some(v => lc(v.id) === lc(vm.id))) g.properties.virtualMachines = [...(g.properties.virtualMachines || []), { id: vm.id }]; }
}

function makeDiskRestorePoints(rp) {
    const coll = get(parentId(rp.id)), vm = coll && get(coll.properties.source && coll.properties.source.id);
    if (!vm) return;
    const excluded = new Set((rp.properties.excludeDisks || []).map(d => lc(d.id)));
    const sp = clone(vm.properties.storageProfile || {});
    for (const d of [sp.osDisk, ...(sp.dataDisks || [])].filter(d => d && d.managedDisk && !excluded.has(lc(d.managedDisk.id)))) {
        const disk = get(d.managedDisk.id) || { properties: {} };
        const drpId = `${rp.id}/diskRestorePoints/${d.name}_${guid()}`;
        const drp = { id: drpId, name: drpId.split('/').pop(), type: 'Microsoft.Compute/restorePointCollections/restorePoints/diskRestorePoints', properties: { timeCreated: now(), sourceResourceId: disk.id || d.managedDisk.id, sourceUniqueId: disk.properties.uniqueId, osType: disk.properties.osType, hyperVGeneration: disk.properties.hyperVGeneration, familyId: disk.properties.uniqueId, supportedCapabilities: disk.properties.supportedCapabilities, diskSizeGB: disk.properties.diskSizeGB, provisioningState: 'Succeeded' } };
        store.set(lc(drpId), drp);
        provisionBlob(drp, disk.id ? disk : null);
        d.diskRestorePoint = { id: drpId };
    }
    rp.properties.timeCreated = rp.properties.timeCreated || now();
    rp.properties.consistencyMode = rp.properties.consistencyMode || 'CrashConsistent';
    rp.properties.sourceMetadata = { vmId: vm.properties.vmId, hardwareProfile: vm.properties.hardwareProfile, storageProfile: { osDisk: sp.osDisk, dataDisks: (sp.dataDisks || []).filter(d => d.diskRestorePoint) }, osProfile: vm.properties.osProfile, location: vm.location };
}

function deleteResource(id) {
    const key = lc(id), r = store.get(key);
    for (const k of [...store.keys()]) if (k === key || k.startsWith(key + '/')) { if (hasBlob(store.get(k))) deleteBlob(store.get(k)); store.delete(k); side.delete(k); }
    if (!r) return;
    if (lc(r.type) === 'microsoft.compute/virtualmachines') {
        for (const d of store.values()) if (lc(d.managedBy) === key) { delete d.managedBy; d.properties.diskState = 'Unattached'; }
        for (const n of store.values()) if (n.properties && n.properties.virtualMachine && lc(n.properties.virtualMachine.id) === key) delete n.properties.virtualMachine;
    }
    const parent = r.type.split('/').length > 2 ? get(parentId(r.id)) : null, kind = r.id.split('/').slice(-2)[0];
    if (parent && INLINE[lc(parent.type)] === kind) parent.properties[kind] = (parent.properties[kind] || []).filter(c => lc(c.id) !== key);
}

function merge(target, patch) {
    for (const [k, v] of Object.entries(patch)) {
        if (v && typeof v === 'object' && !Array.isArray(v) && target[k] && typeof target[k] === 'object' && !Array.isArray(target[k])) merge(target[k], v);
        else if (v === null) delete target[k];
        else target[k] = v;
    }
    return target;
}

/** Terms of a marketplace plan: .../offertypes/{type}/publishers/{p}/offers/{o}/plans/{plan}/agreements/current */
function agreementTerms(id, accepted) {
    const s = id.split('/'), at = k => s[s.map(lc).lastIndexOf(k) + 1];
    const link = `https://storeterms.example/${at('publishers')}/${at('offers')}/${at('plans')}`;
    return { id, name: at('plans'), type: 'Microsoft.MarketplaceOrdering/offertypes', properties: { publisher: at('publishers'), product: at('offers'), plan: at('plans'), licenseTextLink: link + '/license', privacyPolicyLink: link + '/privacy', marketplaceTermsLink: link + '/terms', retrieveDatetime: now(), signature: crypto.createHash('sha256').update(lc(id)).digest('hex').toUpperCase(), accepted } };
}

/** A provider namespace as ARM lists it: its resource types with the locations in use and the api-versions the seed names or the callers used. */
function providerView(ns, sub) {
    const types = new Map();
    const add = (full, ver, loc) => {
        const [n, ...rest] = String(full).split('/');
        if (lc(n) !== lc(ns) || !rest.length) return;
        const k = lc(rest.join('/'));
        if (!types.has(k)) types.set(k, { resourceType: rest.join('/'), locations: new Set(), apiVersions: new Set(), ns: n });
        if (ver) types.get(k).apiVersions.add(ver);
        if (loc) types.get(k).locations.add(loc);
    };
    for (const [t, vs] of Object.entries(seed.providers || {})) vs.forEach(v => add(t, v));
    for (const [t, vs] of apiVersionsSeen) vs.forEach(v => add(t, v));
    for (const r of store.values()) if (lc(parse(r.id).sub) === lc(sub)) add(r.type, null, r.location);
    if (!types.size) return null;
    const name = [...types.values()][0].ns;
    return { id: `/subscriptions/${sub}/providers/${name}`, namespace: name, registrationState: 'Registered', registrationPolicy: 'RegistrationRequired', resourceTypes: [...types.values()].map(e => ({ resourceType: e.resourceType, locations: [...e.locations], apiVersions: [...e.apiVersions].sort().reverse() })) };
}
const apiVersionsSeen = new Map(); // provider type -> api-versions callers sent

// ---- computed views ----------------------------------------------------------------------------
const POWER = { running: 'VM running', stopped: 'VM stopped', deallocated: 'VM deallocated', starting: 'VM starting' };
function instanceView(vm) {
    const power = sideOf(vm.id).power || 'running';
    const sp = vm.properties.storageProfile || {};
    return {
        computerName: (vm.properties.osProfile || {}).computerName, hyperVGeneration: hyperV(vm),
        disks: [sp.osDisk, ...(sp.dataDisks || [])].filter(Boolean).map(d => ({ name: d.name, statuses: [{ code: 'ProvisioningState/succeeded', level: 'Info', displayStatus: 'Provisioning succeeded' }] })),
        statuses: [{ code: 'ProvisioningState/succeeded', level: 'Info', displayStatus: 'Provisioning succeeded', time: vm.properties.timeCreated }, { code: `PowerState/${power}`, level: 'Info', displayStatus: POWER[power] }],
    };
}
function hyperV(vm) { const os = get((((vm.properties.storageProfile || {}).osDisk || {}).managedDisk || {}).id); return (os && os.properties.hyperVGeneration) || 'V1'; }

function view(r, expand) {
    const o = clone(r);
    const t = lc(r.type), ex = lc(expand);
    if (t === 'microsoft.compute/virtualmachines' && ex === 'instanceview') o.properties.instanceView = instanceView(r);
    if (t === 'microsoft.compute/restorepointcollections/restorepoints' && ex === 'instanceview')
        o.properties.instanceView = { statuses: [{ code: 'ProvisioningState/succeeded', level: 'Info', displayStatus: 'Provisioning succeeded' }], diskRestorePoints: childrenOf(r.id + '/diskRestorePoints').map(d => ({ id: d.id, replicationStatus: { status: { code: 'ReplicationState/succeeded', level: 'Info', displayStatus: 'Replication succeeded' }, completionPercent: 100 } })) };
    if (ex && t !== 'microsoft.compute/virtualmachines' && ex !== 'instanceview') { const kids = childrenOf(`${r.id}/${expand}`); if (kids.length || ex === 'restorepoints') o.properties[expand] = kids.map(clone); }
    return o;
}

/** One row of Resource Graph's "Resources" table for a stored top-level resource. */
function graphRow(r) {
    const p = parse(r.id), props = clone(r.properties || {});
    if (lc(r.type) === 'microsoft.compute/virtualmachines') {
        const power = sideOf(r.id).power || 'running';
        props.extended = { instanceView: { powerState: { code: `PowerState/${power}`, displayStatus: POWER[power], level: 'Info' }, hyperVGeneration: hyperV(r) } };
    }
    return { id: r.id, name: r.name, type: lc(r.type), tenantId: (subscriptions.find(s => lc(s.subscriptionId) === lc(p.sub)) || {}).tenantId || '', kind: r.kind || '', location: r.location || '', resourceGroup: lc(p.rg), subscriptionId: p.sub, managedBy: r.managedBy || '', sku: r.sku || null, plan: r.plan || null, properties: props, tags: r.tags || {}, identity: r.identity || null, zones: r.zones || null, extendedLocation: r.extendedLocation || null };
}

// ---- tokens ------------------------------------------------------------------------------------
const b64url = o => Buffer.from(JSON.stringify(o)).toString('base64url');
function makeToken(claims, lifetime) {
    const t = Math.floor(Date.now() / 1000);
    const body = Object.assign({ iat: t, nbf: t, exp: t + lifetime }, claims);
    const unsigned = b64url({ typ: 'JWT', alg: 'HS256', kid: 'azure-stand-in' }) + '.' + b64url(body);
    return { token: unsigned + '.' + crypto.createHmac('sha256', 'azure-stand-in').update(unsigned).digest('base64url'), exp: t + lifetime };
}
const principalOid = appId => { const h = crypto.createHash('sha1').update('oid:' + appId).digest('hex'); return `${h.slice(0, 8)}-${h.slice(8, 12)}-${h.slice(12, 16)}-${h.slice(16, 20)}-${h.slice(20, 32)}`; };
function aadError(res, status, error, code, text) {
    const trace = guid(), corr = guid(), ts = now();
    send(res, status, { error, error_description: `AADSTS${code}: ${text}\r\nTrace ID: ${trace}\r\nCorrelation ID: ${corr}\r\nTimestamp: ${ts}`, error_codes: [code], timestamp: ts, trace_id: trace, correlation_id: corr });
}
function tokenEndpoint(res, tenantArg, form, v2) {
    const tenant = tenants.find(t => lc(t.tenantId) === lc(tenantArg) || lc(t.defaultDomain) === lc(tenantArg) || (t.domains || []).map(lc).includes(lc(tenantArg)));
    if (!tenant) return aadError(res, 400, 'invalid_request', 90002, `Tenant '${tenantArg}' not found.`);
    if (form.grant_type !== 'client_credentials') return aadError(res, 400, 'unsupported_grant_type', 70003, `The app requested an unsupported grant type '${form.grant_type}'.`);
    const sp = principals.find(s => lc(s.appId) === lc(form.client_id) && lc(s.tenant) === lc(tenant.tenantId));
    if (!sp) return aadError(res, 400, 'unauthorized_client', 700016, `Application with identifier '${form.client_id}' was not found in the directory '${tenant.tenantId}'.`);
    if (form.client_secret !== sp.secret) return aadError(res, 401, 'invalid_client', 7000215, `Invalid client secret provided. Ensure the secret being sent in the request is the client secret value, not the client secret ID, for a secret added to app '${sp.appId}'.`);
    let aud;
    if (v2) { if (!/\/\.default$/.test(form.scope || '')) return aadError(res, 400, 'invalid_scope', 1002012, `The provided value for scope ${form.scope} is not valid. Client credential flows must have a scope value with /.default suffixed to the resource identifier.`); aud = form.scope.replace(/\/\.default$/, ''); }
    else { if (!form.resource) return aadError(res, 400, 'invalid_request', 900144, "The request body must contain the following parameter: 'resource'."); aud = form.resource; }
    const lifetime = 3599, tk = makeToken({ aud, iss: `https://sts.windows.net/${tenant.tenantId}/`, appid: sp.appId, oid: sp.objectId || principalOid(sp.appId), sub: sp.objectId || principalOid(sp.appId), tid: tenant.tenantId, idtyp: 'app', ver: v2 ? '2.0' : '1.0' }, lifetime);
    if (v2) return send(res, 200, { token_type: 'Bearer', expires_in: lifetime, ext_expires_in: lifetime, expires_on: tk.exp, access_token: tk.token });
    send(res, 200, { token_type: 'Bearer', expires_in: String(lifetime), ext_expires_in: String(lifetime), expires_on: String(tk.exp), not_before: String(tk.exp - lifetime), resource: aud, access_token: tk.token });
}

// ---- instance metadata -------------------------------------------------------------------------
function localVm() { return get(seed.localVm || ''); }
function imdsInstance() {
    const vm = localVm(), p = parse(vm.id), sp = vm.properties.storageProfile || {}, img = sp.imageReference || {};
    const disk = d => d && { name: d.name, caching: d.caching || 'None', createOption: d.createOption, diskSizeGB: String(d.diskSizeGB || ((get((d.managedDisk || {}).id) || { properties: {} }).properties.diskSizeGB) || ''), lun: d.lun === undefined ? undefined : String(d.lun), managedDisk: { id: (d.managedDisk || {}).id || '', storageAccountType: (d.managedDisk || {}).storageAccountType || '' }, osType: d.osType, vhd: { uri: (d.vhd || {}).uri || '' }, writeAcceleratorEnabled: String(!!d.writeAcceleratorEnabled) };
    const tags = vm.tags || {};
    const interfaces = ((vm.properties.networkProfile || {}).networkInterfaces || []).map(n => get(n.id)).filter(Boolean).map(nic => ({
        ipv4: {
            ipAddress: (nic.properties.ipConfigurations || []).map(c => ({ privateIpAddress: (c.properties || {}).privateIPAddress || '', publicIpAddress: ((get(((c.properties || {}).publicIPAddress || {}).id) || { properties: {} }).properties.ipAddress) || '' })),
            subnet: (nic.properties.ipConfigurations || []).map(c => get(((c.properties || {}).subnet || {}).id)).filter(Boolean).map(s => { const [address, prefix] = String(s.properties.addressPrefix || '/').split('/'); return { address, prefix }; }),
        },
        ipv6: { ipAddress: [] }, macAddress: String(nic.properties.macAddress || '').replace(/-/g, ''),
    }));
    return {
        compute: {
            azEnvironment: 'AzurePublicCloud', location: vm.location, name: vm.name, offer: img.offer || '', osType: (sp.osDisk || {}).osType || '', placementGroupId: '', plan: vm.plan || { name: '', product: '', publisher: '' },
            platformFaultDomain: '0', platformUpdateDomain: '0', provider: 'Microsoft.Compute', publisher: img.publisher || '', resourceGroupName: p.rg, resourceId: vm.id, sku: img.sku || '',
            storageProfile: { imageReference: { id: img.id || '', offer: img.offer || '', publisher: img.publisher || '', sku: img.sku || '', version: img.version || '' }, osDisk: disk(sp.osDisk), dataDisks: (sp.dataDisks || []).map(disk) },
            subscriptionId: p.sub, tags: Object.entries(tags).map(([k, v]) => `${k}:${v}`).join(';'), tagsList: Object.entries(tags).map(([name, value]) => ({ name, value })),
            version: img.exactVersion || img.version || '', vmId: vm.properties.vmId, vmScaleSetName: '', vmSize: (vm.properties.hardwareProfile || {}).vmSize, zone: (vm.zones || []).join(','),
        },
        network: { interface: interfaces },
    };
}

// ---- SAS URLs on the blob stand-in -------------------------------------------------------------
const blobBase = settings.blobBaseUrl.replace(/\/$/, '');
const blobAccount = settings.blobAccountName || new URL(blobBase).pathname.split('/').filter(Boolean)[0] || new URL(blobBase).hostname.split('.')[0];
function sasUrl(container, blob, perms, seconds) {
    const base = blobBase, account = blobAccount;
    const iso = d => d.toISOString().replace(/\.\d{3}Z$/, 'Z');
    const st = iso(new Date(Date.now() - 300000)), se = iso(new Date(Date.now() + seconds * 1000)), sv = '2019-07-07';
    const toSign = [perms, st, se, `/blob/${account}/${container}/${blob}`, '', '', '', sv, 'b', '', '', '', '', '', ''].join('\n');
    const sig = crypto.createHmac('sha256', Buffer.from(settings.blobAccountKey, 'base64')).update(toSign, 'utf8').digest('base64');
    const q = new URLSearchParams({ sv, sr: 'b', sp: perms, st, se, sig });
    return `${base}/${container}/${encodeURIComponent(blob)}?${q}`;
}

/*
 * The data of managed disks, snapshots and disk restore points lives on the blob stand-in as page
 * blobs <container>/<resource group>-<name> (containers disks, snapshots, diskrestorepoints), kept
 * in step with the store the way the service keeps a disk's data: a new disk or snapshot is a copy
 * of its source's blob, or an empty page blob of its size; deleting the resource deletes the blob.
 * Requests are signed with the account key (Shared Key). When the blob stand-in cannot be
 * reached, a line is logged and the ARM side goes on.
 */
const blobWork = [];
const blobOf = r => ({ container: lc(r.type).split('/').pop(), blob: `${lc(parse(r.id).rg)}-${lc(r.name)}` });
async function blobCall(method, container, blob, query, headers, body) {
    const h = Object.assign({ 'x-ms-date': new Date().toUTCString(), 'x-ms-version': '2019-07-07' }, headers);
    const path = `/${container}${blob ? '/' + encodeURIComponent(blob) : ''}`;
    const canonH = Object.keys(h).filter(k => k.startsWith('x-ms-')).sort().map(k => `${k}:${h[k]}`).join('\n');
    const canonR = `/${blobAccount}${new URL(blobBase + path).pathname}` + Object.keys(query).sort().map(k => `\n${k}:${query[k]}`).join('');
    const toSign = [method, '', '', body ? String(body.length) : '', '', '', '', '', '', h['If-None-Match'] || '', '', '', canonH, canonR].join('\n');
    h.Authorization = `SharedKey ${blobAccount}:` + crypto.createHmac('sha256', Buffer.from(settings.blobAccountKey, 'base64')).update(toSign, 'utf8').digest('base64');
    const qs = new URLSearchParams(query).toString();
    return fetch(`${blobBase}${path}${qs ? '?' + qs : ''}`, { method, headers: h, body });
}
/** Copies the written pages of one page blob into a new one (a server-side copy would make the blob stand-in read every empty page). */
async function copyPages(src, dst, minSize) {
    const head = await blobCall('HEAD', src.container, src.blob, {}, {});
    if (!head.ok) return false;
    const size = Math.max(Number(head.headers.get('content-length')), minSize || 0);
    const c = await blobCall('PUT', dst.container, dst.blob, {}, { 'x-ms-blob-type': 'PageBlob', 'x-ms-blob-content-length': String(size) });
    if (!c.ok) throw new Error(`PUT ${dst.container}/${dst.blob} answered ${c.status}`);
    const list = await (await blobCall('GET', src.container, src.blob, { comp: 'pagelist' }, {})).text();
    const CHUNK = 4 * 1048576;
    for (const [, a, b] of list.matchAll(/<Start>(\d+)<\/Start>\s*<End>(\d+)<\/End>/g)) {
        for (let o = Number(a); o <= Number(b); o += CHUNK) {
            const range = `bytes=${o}-${Math.min(Number(b), o + CHUNK - 1)}`;
            const data = Buffer.from(await (await blobCall('GET', src.container, src.blob, {}, { 'x-ms-range': range })).arrayBuffer());
            const w = await blobCall('PUT', dst.container, dst.blob, { comp: 'page' }, { 'x-ms-page-write': 'update', 'x-ms-range': range }, data);
            if (!w.ok) throw new Error(`PUT page ${dst.container}/${dst.blob} answered ${w.status}`);
        }
    }
    return true;
}
/** Gives r its page blob: a copy of source's blob when there is one, else an empty blob of r's size. */
function provisionBlob(r, source, keepExisting) {
    const { container, blob } = blobOf(r);
    blobWork.push((async () => {
        await blobCall('PUT', container, null, { restype: 'container' }, {});
        const cd = r.properties.creationData || {};
        const size = cd.uploadSizeBytes || Number(r.properties.diskSizeBytes || Number(r.properties.diskSizeGB || 0) * 1073741824);
        let src = source && source.properties ? blobOf(source) : null;
        if (typeof source === 'string' && source.startsWith(blobBase + '/')) { const [c, ...b] = source.slice(blobBase.length + 1).split('?')[0].split('/'); src = { container: c, blob: decodeURIComponent(b.join('/')) }; }
        if (src && await copyPages(src, { container, blob }, size)) return;
        if (!src && typeof source === 'string' && (await blobCall('PUT', container, blob, {}, { 'x-ms-copy-source': source })).ok) { // a blob of another account of the blob stand-in, which copies it
            if (Number((await blobCall('HEAD', container, blob, {}, {})).headers.get('content-length')) < size) await blobCall('PUT', container, blob, { comp: 'properties' }, { 'x-ms-blob-content-length': String(size) });
            return;
        }
        const c = await blobCall('PUT', container, blob, {}, Object.assign({ 'x-ms-blob-type': 'PageBlob', 'x-ms-blob-content-length': String(size) }, keepExisting ? { 'If-None-Match': '*' } : {}));
        if (!c.ok && c.status !== 409) throw new Error(`PUT ${container}/${blob} answered ${c.status}`);
    })().catch(e => console.log(`${now()} blob stand-in ${blobBase}: ${e.cause ? e.cause.message || e.cause.code : e.message}`)));
}
function deleteBlob(r) {
    const { container, blob } = blobOf(r);
    blobWork.push(blobCall('DELETE', container, blob, {}, { 'x-ms-delete-snapshots': 'include' }).catch(e => console.log(`${now()} blob stand-in ${blobBase}: ${e.cause ? e.cause.message || e.cause.code : e.message}`)));
}
const hasBlob = r => r && /^microsoft\.compute\/(disks|snapshots|restorepointcollections\/restorepoints\/diskrestorepoints)$/.test(lc(r.type));

// ---- POST actions ------------------------------------------------------------------------------
/** Runs one action on a stored resource; returns [status, body, operationOutput] or an error tuple. */
function action(r, name, body, apiVersion) {
    const t = lc(r.type), s = sideOf(r.id), a = lc(name);
    if (t === 'microsoft.compute/virtualmachines' && ['start', 'poweroff', 'deallocate', 'restart'].includes(a)) {
        if (a === 'restart' && s.power !== undefined && s.power !== 'running') return armError(409, 'OperationNotAllowed', `Operation 'restart' is not allowed on VM '${r.name}' since the VM is ${s.power}.`);
        s.power = { start: 'running', poweroff: 'stopped', deallocate: 'deallocated', restart: 'running' }[a];
        vmDisks(r);
        return [202];
    }
    if (t === 'microsoft.compute/virtualmachines' && a === 'runcommand') {
        if ((s.power || 'running') !== 'running') return armError(409, 'OperationNotAllowed', `Cannot run command since VM '${r.name}' is not running.`);
        const os = ((r.properties.storageProfile || {}).osDisk || {}).osType || '', shell = { runpowershellscript: 'windows', runshellscript: 'linux' }[lc(body.commandId)];
        if (shell && shell !== lc(os)) return armError(400, 'BadRequest', `Run command '${body.commandId}' is not supported for ${os} VM '${r.name}'.`); // the built-in script commands are per OS
        return [202, null, { value: [{ code: 'ComponentStatus/StdOut/succeeded', level: 'Info', displayStatus: 'Provisioning succeeded', message: '' }, { code: 'ComponentStatus/StdErr/succeeded', level: 'Info', displayStatus: 'Provisioning succeeded', message: '' }] }];
    }
    if (['microsoft.compute/disks', 'microsoft.compute/snapshots', 'microsoft.compute/restorepointcollections/restorepoints/diskrestorepoints'].includes(t) && (a === 'begingetaccess' || a === 'endgetaccess')) {
        const st = r.properties.diskState;
        if (a === 'begingetaccess') {
            if (st === 'Attached') return armError(409, 'OperationNotAllowed', `Disk '${r.name}' is attached to VM '${r.managedBy}'.`);
            const write = lc(body.access) === 'write';
            if (st !== undefined) { if (st !== 'ActiveSAS' && st !== 'ActiveUpload') s.stateBeforeSas = st; r.properties.diskState = write && st === 'ReadyToUpload' ? 'ActiveUpload' : 'ActiveSAS'; }
            const container = t.split('/').pop();
            return [202, null, { accessSAS: sasUrl(container, `${parse(r.id).rg}-${r.name}`.toLowerCase(), write ? 'rcw' : 'r', Number(body.durationInSeconds) || 3600) }];
        }
        const before = s.stateBeforeSas; delete s.stateBeforeSas;
        if (st !== undefined) r.properties.diskState = before === 'ReadyToUpload' ? 'Unattached' : (before || (r.managedBy ? 'Reserved' : 'Unattached'));
        return [202];
    }
    if (t === 'microsoft.storage/storageaccounts' && a === 'listkeys') // api-versions before 2016-01-01 answer key1/key2, later ones a keys array
        return [200, apiVersion < '2016-01-01' ? { key1: s.keys[0], key2: s.keys[1] } : { keys: s.keys.map((value, i) => ({ keyName: `key${i + 1}`, value, permissions: 'FULL' })) }];
    return armError(400, 'InvalidResourceType', `The stand-in does not serve action '${name}' on resource type '${r.type}'.`);
}
const armError = (status, code, message) => [status, { error: { code, message } }];

// ---- HTTP ----------------------------------------------------------------------------------------
function send(res, status, body, headers) {
    const text = body === undefined || body === null ? '' : JSON.stringify(body);
    res.writeHead(status, Object.assign(text ? { 'Content-Type': 'application/json; charset=utf-8' } : {}, { 'x-ms-request-id': guid() }, headers || {}));
    res.end(text);
}
function startOperation(req, res, status, output, body) {
    const id = guid(), base = `http://${req.headers.host}/subscriptions/${parse(new URL(req.url, 'http://h').pathname).sub}/providers/Microsoft.Compute/locations/standin/`;
    operations.set(id, { status: 'Succeeded', startTime: now(), endTime: now(), output });
    send(res, status, body, { 'Azure-AsyncOperation': `${base}operations/${id}?api-version=2022-08-01`, Location: `${base}operationresults/${id}?api-version=2022-08-01`, 'Retry-After': '0' });
}

function listQuery(rows, q) {
    const f = q.get('$filter');
    if (!f) return rows;
    const clauses = f.split(/\s+and\s+/i).map(c => /^\s*(\w+)\s+eq\s+'(.*)'\s*$/i.exec(c)).filter(Boolean);
    return rows.filter(r => clauses.every(([, k, v]) => {
        switch (lc(k)) {
            case 'resourcetype': return lc(r.type) === lc(v);
            case 'location': return lc(r.location) === lc(v);
            case 'name': return lc(r.name) === lc(v);
            case 'resourcegroup': return lc(parse(r.id).rg) === lc(v);
            case 'tagname': return Object.keys(r.tags || {}).some(t => lc(t) === lc(v));
            case 'tagvalue': { const tn = clauses.find(c => lc(c[1]) === 'tagname'); return Object.entries(r.tags || {}).some(([tk, tv]) => (!tn || lc(tk) === lc(tn[2])) && tv === v); }
            default: return true;
        }
    }));
}

async function arm(req, res, path, q, body) {
    const p = parse(path), m = req.method;
    const sub = subscriptions.find(s => lc(s.subscriptionId) === lc(p.sub));
    if (!sub) return send(res, 404, { error: { code: 'SubscriptionNotFound', message: `The subscription '${p.sub}' could not be found.` } });
    if (p.segs.length === 2 && m === 'GET') return send(res, 200, subscriptionView(sub));
    if (p.segs.length === 3 && lc(p.segs[2]) === 'locations') {
        const names = seed.locations || [...new Set([...store.values()].map(r => r.location).filter(Boolean).map(lc))];
        return send(res, 200, { value: names.map(n => ({ id: `/subscriptions/${sub.subscriptionId}/locations/${n}`, name: n, displayName: n, regionalDisplayName: n, metadata: {} })) });
    }
    const opMatch = /\/(operations|operationresults)\/([0-9a-f-]{36})$/i.exec(path);
    if (opMatch && m === 'GET') {
        const op = operations.get(opMatch[2]);
        if (!op) return send(res, 404, { error: { code: 'NotFound', message: `Operation '${opMatch[2]}' was not found.` } });
        if (lc(opMatch[1]) === 'operationresults') return op.output ? send(res, 200, op.output) : send(res, 204);
        return send(res, 200, Object.assign({ startTime: op.startTime, endTime: op.endTime, status: op.status, name: opMatch[2] }, op.output ? { properties: { output: op.output } } : {}));
    }
    if (p.segs.length <= 5 && lc(p.segs[2]) === 'providers' && (p.segs.length < 5 || (m === 'POST' && lc(p.segs[4]) === 'register'))) {
        const nss = p.segs.length === 3 ? [...new Set([...Object.keys(seed.providers || {}), ...apiVersionsSeen.keys(), ...[...store.values()].map(r => r.type)].map(t => t.split('/')[0]))] : [p.segs[3]];
        const list = nss.map(n => providerView(n, p.sub)).filter(Boolean);
        if (p.segs.length === 3) return send(res, 200, { value: list });
        return list.length ? send(res, 200, list[0]) : send(res, 404, { error: { code: 'InvalidResourceNamespace', message: `The resource namespace '${p.segs[3]}' is invalid.` } });
    }
    if (p.type && q.get('api-version')) { if (!apiVersionsSeen.has(p.type)) apiVersionsSeen.set(p.type, new Set()); apiVersionsSeen.get(p.type).add(q.get('api-version')); }
    if (!q.get('api-version')) return send(res, 400, { error: { code: 'MissingApiVersionParameter', message: "The api-version query parameter (?api-version=) is required for all requests." } });
    if (p.rg && p.segs.length > 4) {
        const rg = get(`/subscriptions/${p.sub}/resourceGroups/${p.rg}`);
        if (!rg) return send(res, 404, { error: { code: 'ResourceGroupNotFound', message: `Resource group '${p.rg}' could not be found.` } });
    }
    // POST <resource>/<action>
    if (m === 'POST') {
        const target = get('/' + p.segs.slice(0, -1).join('/'));
        if (!target) return send(res, 404, { error: { code: 'ResourceNotFound', message: `The Resource '${p.segs.slice(0, -1).join('/')}' was not found.` } });
        const [status, out, output] = action(target, p.segs[p.segs.length - 1], body || {}, q.get('api-version'));
        await Promise.all(blobWork.splice(0));
        return status === 202 ? startOperation(req, res, 202, output) : send(res, status, out);
    }
    // GET {s}/providers/Microsoft.Compute/locations/{loc}/publishers[/{p}/artifacttypes/vmimage/offers[/{o}/skus[/{sku}/versions[/{v}]]]]
    if (m === 'GET' && p.segs.length >= 7 && lc(p.segs[3]) === 'microsoft.compute' && lc(p.segs[4]) === 'locations' && lc(p.segs[6]) === 'publishers') return vmImages(res, p.segs);
    // GET .../virtualMachines/{vm}/instanceView
    if (m === 'GET' && lc(p.segs[p.segs.length - 1]) === 'instanceview') {
        const vm = get('/' + p.segs.slice(0, -1).join('/'));
        if (vm && lc(vm.type) === 'microsoft.compute/virtualmachines') return send(res, 200, instanceView(vm));
    }
    if (m === 'GET' && p.collection) {
        let rows;
        if (lc(p.segs[p.segs.length - 1]) === 'resources' && !p.ns) rows = [...store.values()].filter(isTopLevel).filter(r => lc(parse(r.id).sub) === lc(p.sub) && (!p.rg || lc(parse(r.id).rg) === lc(p.rg)));
        else if (lc(p.type) === 'microsoft.compute/skus' && !p.rg) rows = (seed.skus || []).filter(k => !/location eq/i.test(q.get('$filter') || '') || (k.locations || []).map(lc).includes(lc(/location eq '([^']*)'/i.exec(q.get('$filter'))[1])));
        else if (lc(p.type) === 'microsoft.marketplaceordering/agreements' && !p.rg) rows = [...store.values()].filter(r => lc(r.type) === 'microsoft.marketplaceordering/offertypes' && lc(parse(r.id).sub) === lc(p.sub));
        else if (p.rg || p.segs.length === 3 || lc(p.segs[2]) !== 'providers') rows = childrenOf(path);
        else if (lc(p.segs[4]) === 'locations' && p.segs.length === 7) rows = ofType(`${p.ns}/${p.segs[6]}`, p.sub).filter(r => lc(r.location) === lc(p.segs[5]));
        else if (p.segs.length === 5) rows = ofType(`${p.ns}/${p.segs[4]}`, p.sub);
        else rows = childrenOf(path);
        if (lc(p.type) === 'microsoft.compute/skus') return send(res, 200, { value: rows });
        return send(res, 200, { value: listQuery(rows, q).map(r => view(r, q.get('$expand'))) });
    }
    if (!p.type) return send(res, 400, { error: { code: 'InvalidResourceType', message: `The stand-in does not serve '${m} ${path}'.` } });
    let existing = get(path);
    if (!existing && m === 'GET' && lc(p.type) === 'microsoft.marketplaceordering/offertypes/publishers/offers/plans/agreements') existing = agreementTerms(path, false);
    switch (m) {
        case 'GET': case 'HEAD':
            if (!existing) return m === 'HEAD' ? send(res, 404) : send(res, 404, { error: { code: lc(p.type) === 'microsoft.resources/resourcegroups' ? 'ResourceGroupNotFound' : 'ResourceNotFound', message: `The Resource '${p.type}/${p.name}' under resource group '${p.rg}' was not found.` } });
            return m === 'HEAD' ? send(res, 204) : send(res, 200, view(existing, q.get('$expand')));
        case 'PUT': case 'PATCH': {
            if (!body || typeof body !== 'object') return send(res, 400, { error: { code: 'InvalidRequestContent', message: 'The request content was invalid and could not be deserialized.' } });
            if (p.rg && p.type.split('/').length > 2 && !get(parentId(path))) return send(res, 404, { error: { code: 'ParentResourceNotFound', message: `Can not perform requested operation on nested resource. Parent resource '${parentId(path).split('/').pop()}' not found.` } });
            const props = body.properties || {}, source = (/^copy$/i.test((props.creationData || {}).createOption || '') && (props.creationData.sourceResourceId || props.creationData.sourceUri)) || (lc(p.type) === 'microsoft.compute/restorepointcollections' && (props.source || {}).id);
            if (source && source.startsWith('/') && !get(source)) return send(res, 404, { error: { code: 'NotFound', message: `Resource ${source} is not found.` } }); // a copy of a missing disk or snapshot, restore points of a missing VM
            if (m === 'PATCH' && !existing) return send(res, 404, { error: { code: 'ResourceNotFound', message: `The Resource '${p.type}/${p.name}' under resource group '${p.rg}' was not found.` } });
            const r = storeResource(path, m === 'PATCH' ? merge(clone(existing), body) : body);
            await Promise.all(blobWork.splice(0));
            if (lc(p.type) === 'microsoft.resources/resourcegroups') return send(res, existing ? 200 : 201, view(r));
            return startOperation(req, res, existing ? 200 : 201, null, view(r));
        }
        case 'DELETE':
            if (!existing) return send(res, 204);
            deleteResource(path);
            await Promise.all(blobWork.splice(0));
            return startOperation(req, res, 202, null);
    }
    send(res, 405, { error: { code: 'MethodNotAllowed', message: `${m} is not served by the stand-in.` } });
}
/** The seed's marketplace image catalogue, vmImages [{publisher, offer, sku, version, osType, hyperVGeneration, locations}], as ARM lists it: a bare array of {location, name, id} per level, one image for a version. */
function vmImages(res, segs) {
    const keys = ['publisher', 'offer', 'sku', 'version'], at = [7, 11, 13, 15], level = { 7: 0, 11: 1, 13: 2, 15: 3, 16: 4 }[segs.length];
    const rows = (seed.vmImages || []).filter(i => (i.locations || []).map(lc).includes(lc(segs[5])) && keys.every((k, n) => !segs[at[n]] || lc(i[k]) === lc(segs[at[n]])));
    if (level === undefined || (level > 0 && !rows.length)) return send(res, 404, { error: { code: 'NotFound', message: `Artifact: VMImage was not found.` } });
    const id = i => `/Subscriptions/${segs[1]}/Providers/Microsoft.Compute/Locations/${segs[5]}/Publishers/${i.publisher}` + ['', `/ArtifactTypes/VMImage/Offers/${i.offer}`, `/Skus/${i.sku}`, `/Versions/${i.version}`].slice(0, Math.min(level, 3) + 1).join('');
    const item = i => ({ location: lc(segs[5]), name: i[keys[Math.min(level, 3)]], id: id(i) });
    if (level === 4) return send(res, 200, Object.assign(item(rows[0]), { properties: { hyperVGeneration: rows[0].hyperVGeneration || 'V1', architecture: 'x64', osDiskImage: { operatingSystem: rows[0].osType }, dataDiskImages: [] } }));
    send(res, 200, [...new Map(rows.map(i => [lc(i[keys[level]]), item(i)])).values()]);
}
const subscriptionView = s => ({ id: `/subscriptions/${s.subscriptionId}`, subscriptionId: s.subscriptionId, tenantId: s.tenantId, displayName: s.displayName || s.subscriptionId, state: s.state || 'Enabled', subscriptionPolicies: { locationPlacementId: 'Public_2014-09-01', quotaId: 'PayAsYouGo_2014-09-01', spendingLimit: 'Off' }, authorizationSource: 'RoleBased' });

function graph(res, body) {
    const subs = (body.subscriptions || subscriptions.map(s => s.subscriptionId)).map(lc);
    const resources = [...store.values()].filter(isTopLevel).filter(r => subs.includes(lc(parse(r.id).sub))).map(graphRow);
    const containers = [...store.values()].filter(r => lc(r.type) === 'microsoft.resources/resourcegroups' && subs.includes(lc(parse(r.id).sub))).map(graphRow);
    let rows;
    try { rows = kql.run(String(body.query || ''), { resources, resourcecontainers: containers }); }
    catch (e) { return send(res, 400, { error: { code: 'BadRequest', message: 'Please provide below info when asking for support: timestamp = ' + now(), details: [{ code: 'InvalidQuery', message: e.message }] } }); }
    const opts = body.options || {}, top = Math.min(Number(opts.$top) || 1000, 1000);
    const skip = opts.$skipToken ? JSON.parse(Buffer.from(opts.$skipToken, 'base64').toString()).skip : (Number(opts.$skip) || 0);
    const page = rows.slice(skip, skip + top);
    const reply = { totalRecords: rows.length, count: page.length, data: page, facets: [], resultTruncated: 'false' };
    if (skip + top < rows.length) reply.$skipToken = Buffer.from(JSON.stringify({ skip: skip + top })).toString('base64');
    send(res, 200, reply);
}

function keyVault(req, res, path, body) {
    const m = /^\/(keys|secrets)\/([^/]+)\/backup$/i.exec(path);
    const host = lc(req.headers.host);
    const pick = (kind, name) => vaults.find(v => lc(new URL(v.url).host) === host && v[kind][name]) || vaults.find(v => v[kind][name]);
    if (/^\/(keys|secrets)\/restore$/i.test(path)) {
        const kind = lc(path.split('/')[1]);
        let item; try { item = JSON.parse(Buffer.from(body.value || '', 'base64').toString()); } catch (e) { item = null; }
        if (!item || !item.name) return send(res, 400, { error: { code: 'BadParameter', message: 'Backup blob contains invalid or corrupt version.' } });
        const v = vaults.find(x => lc(new URL(x.url).host) === host) || vaults[0];
        if (v[kind][item.name] !== undefined) return send(res, 409, { error: { code: 'Conflict', message: `There is another object with the same name '${item.name}' in this key vault.` } });
        v[kind][item.name] = item.value;
        const id = `${v.url.replace(/\/$/, '')}/${kind}/${item.name}`;
        return send(res, 200, kind === 'keys' ? { key: Object.assign({ kid: id }, item.value.key || {}), attributes: item.value.attributes || {} } : { id, attributes: (item.value || {}).attributes || {} });
    }
    const del = /^\/deleted(keys|secrets)\/([^/]+)\/recover$/i.exec(path);
    if (del) return send(res, 404, { error: { code: del[1] === 'keys' ? 'KeyNotFound' : 'SecretNotFound', message: `A deleted ${del[1].slice(0, -1)} with (name/id) ${del[2]} was not found in this key vault (the stand-in keeps no deleted items).` } });
    if (!m || req.method !== 'POST') return send(res, 400, { error: { code: 'BadParameter', message: `The stand-in does not serve '${req.method} ${path}'.` } });
    const kind = lc(m[1]), v = pick(kind, m[2]);
    if (!v) return send(res, 404, { error: { code: kind === 'keys' ? 'KeyNotFound' : 'SecretNotFound', message: `A ${kind.slice(0, -1)} with (name/id) ${m[2]} was not found in this key vault.` } });
    send(res, 200, { value: Buffer.from(JSON.stringify({ name: m[2], value: v[kind][m[2]] })).toString('base64url') });
}

const server = http.createServer((req, res) => {
    const chunks = [];
    req.on('data', c => chunks.push(c));
    req.on('end', () => {
        const started = Date.now(), url = new URL(req.url.replace(/^\/+/, '/'), 'http://h');
        const path = decodeURIComponent(url.pathname).replace(/\/{2,}/g, '/').replace(/\/+$/, '') || '/', q = url.searchParams, raw = Buffer.concat(chunks).toString().replace(/^\uFEFF/, '');
        res.on('finish', () => console.log(`${now()} ${req.method} ${req.url} ${res.statusCode} ${Date.now() - started}ms`));
        try {
            let body = null;
            if (raw && !/\/oauth2\//.test(path)) { try { body = JSON.parse(raw); } catch (e) { return send(res, 400, { error: { code: 'InvalidRequestContent', message: 'The request content is not valid JSON: ' + e.message } }); } }
            let mt;
            if (req.method === 'POST' && (mt = /^\/([^/]+)\/oauth2\/(v2\.0\/)?token$/i.exec(path))) return tokenEndpoint(res, mt[1], Object.fromEntries(new URLSearchParams(raw)), !!mt[2]);
            if (path.startsWith('/metadata/')) {
                if (lc(req.headers.metadata) !== 'true') return send(res, 400, { error: 'invalid_request', error_description: 'Required metadata header not specified' });
                const vm = localVm();
                if (!vm) return send(res, 404, { error: 'not_found', error_description: 'The instance metadata service is not available: no local VM in the store.' });
                if (path === '/metadata/instance') return send(res, 200, imdsInstance());
                if (path === '/metadata/identity/oauth2/token') {
                    if (!vm.identity || !/systemassigned|userassigned/i.test(vm.identity.type || '')) return send(res, 400, { error: 'invalid_request', error_description: 'Identity not found' });
                    const resource = q.get('resource'), lifetime = 86399;
                    if (!resource) return send(res, 400, { error: 'invalid_request', error_description: 'Required query variable resource is missing' });
                    const oid = vm.identity.principalId || principalOid(vm.properties.vmId), tid = vm.identity.tenantId || (subscriptions.find(s => lc(s.subscriptionId) === lc(parse(vm.id).sub)) || {}).tenantId;
                    const tk = makeToken({ aud: resource, iss: `https://sts.windows.net/${tid}/`, oid, sub: oid, tid, xms_mirid: vm.id, idtyp: 'app' }, lifetime);
                    return send(res, 200, { access_token: tk.token, client_id: vm.identity.clientId || oid, expires_in: String(lifetime), expires_on: String(tk.exp), ext_expires_in: String(lifetime), not_before: String(tk.exp - lifetime), resource, token_type: 'Bearer' });
                }
                return send(res, 404, { error: 'not_found', error_description: `'${path}' is not an instance metadata path.` });
            }
            if (!/^Bearer \S+/.test(req.headers.authorization || '')) return send(res, 401, { error: { code: 'AuthenticationFailed', message: "Authentication failed. The 'Authorization' header is missing." } });
            if (/^\/(deleted)?(keys|secrets)\//i.test(path)) return keyVault(req, res, path, body || {});
            if ((mt = /^\/v1\.0\/(users|groups)\/([^/]+)$/i.exec(path)) && req.method === 'GET') { // Microsoft Graph: directory users and groups of the seed
                const o = (seed[lc(mt[1])] || []).find(x => lc(x.id) === lc(mt[2]) || lc(x.userPrincipalName) === lc(mt[2]));
                return o ? send(res, 200, Object.assign({ '@odata.context': `https://graph.microsoft.com/v1.0/$metadata#${lc(mt[1])}/$entity` }, o)) : send(res, 404, { error: { code: 'Request_ResourceNotFound', message: `Resource '${mt[2]}' does not exist or one of its queried reference-property objects are not present.` } });
            }
            if (req.method === 'POST' && lc(path) === '/providers/microsoft.resourcegraph/resources') return graph(res, body || {});
            if (lc(path) === '/tenants') return send(res, 200, { value: tenants.map(t => ({ id: `/tenants/${t.tenantId}`, tenantId: t.tenantId, countryCode: t.countryCode || 'US', displayName: t.displayName || t.tenantId, domains: t.domains || [t.defaultDomain].filter(Boolean), tenantCategory: 'Home', defaultDomain: t.defaultDomain, tenantType: 'AAD' })) });
            if (lc(path) === '/subscriptions') return send(res, 200, { value: subscriptions.map(subscriptionView) });
            if (lc(path).startsWith('/subscriptions/')) return arm(req, res, path, q, body).catch(e => { console.error(e); send(res, 500, { error: { code: 'InternalServerError', message: String(e.message) } }); });
            send(res, 404, { error: { code: 'NotFound', message: `The stand-in does not serve '${req.method} ${path}'.` } });
        } catch (e) {
            console.error(e);
            send(res, 500, { error: { code: 'InternalServerError', message: String(e.message) } });
        }
    });
});

// ---- seed --------------------------------------------------------------------------------------
function loadSeed() {
    const items = (seed.resources || []).map(x => x.body ? Object.assign({}, x.body, { id: x.id || x.body.id, powerState: x.powerState, keys: x.keys }) : x);
    const rgIds = new Set(items.filter(r => parse(r.id).rg).map(r => `/subscriptions/${parse(r.id).sub}/resourceGroups/${parse(r.id).rg}`));
    for (const id of rgIds) if (!items.some(r => lc(r.id) === lc(id))) items.unshift({ id, location: (items.find(r => lc(r.id).startsWith(lc(id) + '/')) || {}).location });
    items.sort((a, b) => a.id.split('/').length - b.id.split('/').length);
    const vms = [];
    for (const x of items) {
        const { id, powerState, keys } = x, body = clone(x);
        delete body.powerState; delete body.keys;
        if (powerState) sideOf(id).power = powerState;
        if (keys) sideOf(id).keys = keys;
        const r = storeResource(id, body, true);
        if (lc(r.type) === 'microsoft.compute/virtualmachines') vms.push(r);
    }
    vms.forEach(vmDisks);
}
loadSeed();

/*
 * The port also speaks TLS, for the Key Vault calls (the library turns a key URL's vault into
 * https://host/): a connection that opens with a TLS handshake goes to an https server with the
 * certificate and key that AZURE_STANDIN_TLS_CERT / AZURE_STANDIN_TLS_KEY name, and the same handler.
 */
const tlsServer = env('TLS_CERT') ? require('https').createServer({ key: fs.readFileSync(env('TLS_KEY')), cert: fs.readFileSync(env('TLS_CERT')) }, (req, res) => server.emit('request', req, res)) : server;
const front = require('net').createServer(sock => sock.once('data', b => { sock.pause(); sock.unshift(b); (b[0] === 22 ? tlsServer : server).emit('connection', sock); process.nextTick(() => sock.resume()); }));
front.listen(port, '127.0.0.1', () => console.log(`${now()} Azure stand-in listening on http(s)://127.0.0.1:${port}/ (${store.size} resources from ${seedPath})`));
for (const sig of ['SIGTERM', 'SIGINT']) process.on(sig, () => { console.log(`${now()} ${sig}: stopping`); front.close(() => process.exit(0)); server.closeAllConnections(); tlsServer.closeAllConnections(); });
