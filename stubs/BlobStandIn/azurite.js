/*
 * Blob storage stand-in: starts Azurite's blob service (arguments as for azurite's blob/main.js) with
 * the one operation the jobs call that Azurite lacks: Get Page Ranges against a previous snapshot
 * (query prevsnapshot=, or header x-ms-previous-snapshot-url naming another blob or snapshot of
 * the same stand-in, as managed disk snapshots do). Azurite answers such a request as a plain page
 * list; here the answer is computed from the two blobs instead: a page written in the current blob
 * is a PageRange when the previous one lacks it or holds other bytes, a page written only in the
 * previous one is a ClearRange. The previous URL's own SAS is not checked. It also copies a blob
 * (Copy Blob, x-ms-copy-source) from another account of the same stand-in, as a managed disk's SAS
 * URL names one: Azurite refuses a source on another host name; here a source host that differs
 * only in its account is read from that account's store, its SAS not checked. The tests' fixture
 * starts this file in place of azurite's blob/main.js.
 */
const BlobHandler = require('azurite/dist/src/blob/handlers/BlobHandler').default;
const PageBlobHandler = require('azurite/dist/src/blob/handlers/PageBlobHandler').default;
const BlobStorageContext = require('azurite/dist/src/blob/context/BlobStorageContext').default;
const { deserializePageBlobRangeHeader } = require('azurite/dist/src/blob/utils/utils');

const PAGE = 512;
const getPageRanges = PageBlobHandler.prototype.getPageRanges;

PageBlobHandler.prototype.getPageRanges = async function (options, context) {
    const request = context.request, prevSnapshot = request.getQuery('prevsnapshot'), prevUrl = request.getHeader('x-ms-previous-snapshot-url');
    const response = await getPageRanges.call(this, options, context); // checks the request as for a plain list
    if (!prevSnapshot && !prevUrl) return response;

    const blobCtx = new BlobStorageContext(context);
    let prev = { account: blobCtx.account, container: blobCtx.container, blob: blobCtx.blob, snapshot: prevSnapshot };
    if (prevUrl) {
        const url = new URL(prevUrl), path = url.pathname.split('/').filter(Boolean).map(decodeURIComponent);
        const hostStyle = url.hostname.includes('.blob.');
        prev = { account: hostStyle ? url.hostname.split('.')[0] : path.shift(), container: path.shift(), blob: path.join('/'), snapshot: url.searchParams.get('snapshot') || '' };
    }
    const current = await this.metadataStore.getPageRanges(context, blobCtx.account, blobCtx.container, blobCtx.blob, options.snapshot);
    const previous = await this.metadataStore.getPageRanges(context, prev.account, prev.container, prev.blob, prev.snapshot);
    const range = deserializePageBlobRangeHeader(request.getHeader('range'), request.getHeader('x-ms-range'), false) || [0, current.properties.contentLength - 1];
    const window = { start: range[0], end: Math.min(range[1], current.properties.contentLength - 1) };

    const pages = blob => new Set(this.rangesManager.cutRanges(blob.pageRangesInOrder || [], window).flatMap(r => Array.from({ length: (r.end + 1 - r.start) / PAGE }, (_, i) => r.start + i * PAGE)));
    const inCurrent = pages(current), inPrevious = pages(previous);
    const changed = [], cleared = [];
    for (const page of [...new Set([...inCurrent, ...inPrevious])].sort((a, b) => a - b)) {
        const list = !inCurrent.has(page) ? cleared : !inPrevious.has(page) || !(await this.readPage(current, page, context)).equals(await this.readPage(previous, page, context)) ? changed : null;
        if (!list) continue;
        const last = list[list.length - 1];
        if (last && last.end + 1 === page) last.end = page + PAGE - 1; else list.push({ start: page, end: page + PAGE - 1 });
    }
    return Object.assign(response, { pageRange: changed, clearRange: cleared });
};

/** The bytes of one page of a blob (zeros where nothing was written). */
PageBlobHandler.prototype.readPage = async function (blob, page, context) {
    const ranges = this.rangesManager.fillZeroRanges(blob.pageRangesInOrder || [], { start: page, end: page + PAGE - 1 });
    const chunks = [];
    for await (const chunk of await this.extentStore.readExtents(ranges.map(r => r.persistency), 0, PAGE, context.contextId)) chunks.push(chunk);
    return Buffer.concat(chunks);
};

const validateCopySource = BlobHandler.prototype.validateCopySource;

BlobHandler.prototype.validateCopySource = async function (copySource, sourceAccount, context) {
    const host = new BlobStorageContext(context).request.getHeader('Host') || '', source = this.NewUriFromCopySource(copySource, context).host;
    if (source !== host && source.replace(/^[^.]*/, '') === host.replace(/^[^.]*/, '')) return; // another account of this stand-in
    return validateCopySource.call(this, copySource, sourceAccount, context);
};

require('azurite/dist/src/blob/main');
