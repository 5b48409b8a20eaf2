/*
 * Part of the Azure stand-in (see server.js): the subset of the Kusto query language (KQL) that
 * Azure Resource Graph runs and that the library's queries use, evaluated over plain row objects.
 * Not Azure's engine. Tabular operators: where/filter, project, extend, project-away,
 * project-rename, mv-expand (bagexpansion=bag|array), distinct, join (kind=inner|innerunique|
 * leftouter, on columns), summarize (count/dcount/sum/min/max/make_list/make_set/any by ...),
 * count, limit/take, top, order/sort by. Scalar: ==, !=, =~, !~, <, <=, >, >=, +, -, *, /,
 * contains, has, startswith, endswith (and their ! forms), in, in~, !in, !in~, and, or, member
 * paths (a.b, a['b'], a[0]) and the functions listed in FUNCS.
 * run(query, tables) returns the result rows; tables maps a lower-cased table name to its rows.
 */
'use strict';

function tokenize(s) {
    const out = []; let i = 0;
    while (i < s.length) {
        const c = s[i];
        if (/\s/.test(c)) { i++; continue; }
        if (c === '/' && s[i + 1] === '/') { while (i < s.length && s[i] !== '\n') i++; continue; }
        if (c === "'" || c === '"' || (c === '@' && (s[i + 1] === "'" || s[i + 1] === '"'))) {
            const verbatim = c === '@'; if (verbatim) i++;
            const q = s[i++]; let v = '';
            while (i < s.length && s[i] !== q) {
                if (!verbatim && s[i] === '\\' && i + 1 < s.length) { i++; v += ({ n: '\n', t: '\t', r: '\r' })[s[i]] || s[i]; i++; }
                else v += s[i++];
            }
            i++; out.push({ t: 'str', v }); continue;
        }
        if (/[0-9]/.test(c)) { const m = /^[0-9]+(\.[0-9]+)?/.exec(s.slice(i)); out.push({ t: 'num', v: Number(m[0]) }); i += m[0].length; continue; }
        if (/[A-Za-z_$]/.test(c)) {
            let m = /^[A-Za-z_$][A-Za-z0-9_$]*/.exec(s.slice(i))[0];
            const dash = /^-(away|rename|expand|apply|keep|reorder)\b/.exec(s.slice(i + m.length));
            if (dash && /^(project|mv)$/i.test(m)) m += dash[0];
            out.push({ t: 'id', v: m }); i += m.length; continue;
        }
        const two = s.substr(i, 2);
        if (['==', '!=', '=~', '!~', '<=', '>=', '<>'].includes(two)) { out.push({ t: 'op', v: two }); i += 2; continue; }
        out.push({ t: 'op', v: c }); i++;
    }
    out.push({ t: 'eof' });
    return out;
}

class Parser {
    constructor(text) { this.text = text; this.toks = tokenize(text); this.p = 0; }
    peek(k = 0) { return this.toks[this.p + k]; }
    next() { return this.toks[this.p++]; }
    is(v, k = 0) { const t = this.peek(k); return (t.t === 'op' || t.t === 'id') && String(t.v).toLowerCase() === v; }
    accept(v) { if (this.is(v)) { this.p++; return true; } return false; }
    expect(v) { if (!this.accept(v)) throw new Error(`KQL: expected '${v}' near '${this.rest()}'`); }
    ident() { const t = this.next(); if (t.t !== 'id') throw new Error(`KQL: expected a name near '${this.rest()}'`); return t.v; }
    rest() { return this.toks.slice(this.p, this.p + 6).map(t => t.v === undefined ? '' : t.v).join(' '); }

    query() {
        let source;
        if (this.accept('(')) { source = this.query(); this.expect(')'); } else source = { table: this.ident() };
        const ops = [];
        while (this.accept('|')) ops.push(this.operator());
        return { source, ops };
    }
    options() { // name=value pairs such as kind=inner, bagexpansion=array
        const o = {};
        while (this.peek().t === 'id' && this.is('=', 1) && /^(kind|bagexpansion|hint\.\w+|with_itemindex)$/i.test(this.peek().v)) {
            const k = this.next().v.toLowerCase(); this.next(); o[k] = this.next().v;
        }
        return o;
    }
    assignList() { // [name =] expr, ...
        const items = [];
        do {
            let name = null;
            if (this.peek().t === 'id' && this.is('=', 1)) { name = this.next().v; this.next(); }
            const e = this.expr();
            items.push({ name: name || autoName(e, items.length), e });
        } while (this.accept(','));
        return items;
    }
    nameList() { const n = [this.ident()]; while (this.accept(',')) n.push(this.ident()); return n; }
    sortList() {
        const keys = [];
        do {
            const e = this.expr(); let desc = true;
            if (this.accept('asc')) desc = false; else this.accept('desc');
            if (this.accept('nulls')) this.next();
            keys.push({ e, desc });
        } while (this.accept(','));
        return keys;
    }
    operator() {
        const op = this.ident().toLowerCase();
        switch (op) {
            case 'where': case 'filter': return { op: 'where', e: this.expr() };
            case 'project': case 'extend': return { op, items: this.assignList() };
            case 'project-away': return { op, names: this.nameList() };
            case 'project-rename': {
                const items = [];
                do { const to = this.ident(); this.expect('='); items.push({ to, from: this.ident() }); } while (this.accept(','));
                return { op, items };
            }
            case 'mv-expand': {
                const o = this.options(); const items = this.assignList();
                if (this.accept('to')) { this.expect('typeof'); this.expect('('); this.ident(); this.expect(')'); }
                let limit = Infinity; if (this.accept('limit')) limit = this.next().v;
                return { op, bag: (o.bagexpansion || 'bag').toLowerCase(), items, limit };
            }
            case 'distinct': return { op, names: this.is('*') ? (this.next(), null) : this.nameList() };
            case 'join': {
                const o = this.options(); this.expect('(');
                const right = this.query(); this.expect(')'); this.expect('on');
                const keys = [];
                do {
                    if (this.peek().v === '$left') { this.next(); this.expect('.'); const l = this.ident(); this.expect('=='); this.next(); this.expect('.'); keys.push({ l, r: this.ident() }); }
                    else { const k = this.ident(); keys.push({ l: k, r: k }); }
                } while (this.accept(','));
                return { op, kind: (o.kind || 'innerunique').toLowerCase(), right, keys };
            }
            case 'summarize': {
                const aggs = this.is('by') ? [] : this.assignList(); let by = [];
                if (this.accept('by')) by = this.assignList();
                return { op, aggs, by };
            }
            case 'count': return { op };
            case 'limit': case 'take': return { op: 'take', n: this.expr() };
            case 'top': { const n = this.expr(); this.expect('by'); return { op: 'top', n, keys: this.sortList() }; }
            case 'order': case 'sort': this.expect('by'); return { op: 'order', keys: this.sortList() };
            default: throw new Error(`KQL: operator '${op}' is not served by the stand-in`);
        }
    }

    expr() { return this.or(); }
    or() { let l = this.and(); while (this.accept('or')) l = { k: 'or', l, r: this.and() }; return l; }
    and() { let l = this.cmp(); while (this.accept('and')) l = { k: 'and', l, r: this.cmp() }; return l; }
    cmp() {
        const l = this.add();
        let neg = false, op = null;
        const t = this.peek();
        if (t.t === 'op' && ['==', '!=', '=~', '!~', '<', '>', '<=', '>=', '<>'].includes(t.v)) { this.next(); return { k: 'cmp', op: t.v, l, r: this.add() }; }
        if (t.t === 'op' && t.v === '!' && this.peek(1).t === 'id') { neg = true; this.next(); }
        const w = this.peek();
        if (w.t === 'id' && /^(contains|contains_cs|has|has_cs|startswith|endswith|in|matches)$/i.test(w.v)) {
            this.next(); op = w.v.toLowerCase();
            if (op === 'matches') { this.expect('regex'); op = 'regex'; }
            if (op === 'in') {
                const ci = this.accept('~'); this.expect('(');
                const list = []; if (!this.is(')')) { do list.push(this.expr()); while (this.accept(',')); }
                this.expect(')');
                return { k: 'in', ci, neg, l, list };
            }
            return { k: 'str', op, neg, l, r: this.add() };
        }
        if (neg) throw new Error(`KQL: unknown operator near '${this.rest()}'`);
        return l;
    }
    add() { let l = this.mul(); while (this.is('+') || this.is('-')) { const op = this.next().v; l = { k: 'arith', op, l, r: this.mul() }; } return l; }
    mul() { let l = this.unary(); while (this.is('*') || this.is('/') || this.is('%')) { const op = this.next().v; l = { k: 'arith', op, l, r: this.unary() }; } return l; }
    unary() { if (this.accept('-')) return { k: 'arith', op: '-', l: { k: 'lit', v: 0 }, r: this.unary() }; return this.postfix(); }
    postfix() {
        let e = this.primary();
        for (;;) {
            if (this.accept('.')) e = { k: 'mem', e, key: { k: 'lit', v: this.ident() } };
            else if (this.accept('[')) { const key = this.expr(); this.expect(']'); e = { k: 'mem', e, key }; }
            else return e;
        }
    }
    primary() {
        const t = this.next();
        if (t.t === 'str' || t.t === 'num') return { k: 'lit', v: t.v };
        if (t.t === 'op' && t.v === '(') { const e = this.expr(); this.expect(')'); return e; }
        if (t.t !== 'id') throw new Error(`KQL: unexpected '${t.v}' near '${this.rest()}'`);
        const low = t.v.toLowerCase();
        if (low === 'true' || low === 'false') return { k: 'lit', v: low === 'true' };
        if (low === 'null') return { k: 'lit', v: null };
        if (low === 'dynamic' && this.is('(')) { // dynamic(<JSON>) literal: taken from the source text up to the matching ')'
            const start = this.toks[this.p]; this.next(); let depth = 1, body = [];
            while (depth > 0) { const x = this.next(); if (x.t === 'eof') throw new Error('KQL: unclosed dynamic('); if (x.v === '(') depth++; if (x.v === ')') depth--; if (depth > 0) body.push(x); }
            void start;
            return { k: 'lit', v: JSON.parse(body.map(x => x.t === 'str' ? JSON.stringify(x.v) : x.v).join('') || 'null') };
        }
        if (this.accept('(')) {
            const args = []; if (!this.is(')')) { do args.push(this.expr()); while (this.accept(',')); }
            this.expect(')');
            if (!FUNCS[low] && !AGGS[low]) throw new Error(`KQL: function '${t.v}' is not served by the stand-in`);
            return { k: 'call', f: low, args };
        }
        return { k: 'col', name: t.v };
    }
}

function autoName(e, i) {
    if (e.k === 'col') return e.name;
    if (e.k === 'mem' && e.key.k === 'lit' && typeof e.key.v === 'string') return e.key.v;
    if (e.k === 'call' && AGGS[e.f]) return AGGS[e.f].name(e.args[0] && autoName(e.args[0], i));
    if (e.k === 'call' && e.args.length === 1) return autoName(e.args[0], i);
    return 'Column' + (i + 1);
}

const isNull = v => v === null || v === undefined;
const str = v => isNull(v) ? '' : (typeof v === 'object' ? JSON.stringify(v) : String(v));
const lower = v => str(v).toLowerCase();
function sortKeys(v) {
    if (Array.isArray(v)) return v.map(sortKeys);
    if (v && typeof v === 'object') { const o = {}; for (const k of Object.keys(v).sort()) o[k] = sortKeys(v[k]); return o; }
    return v;
}
const num = v => (isNull(v) || v === '') ? null : (Number.isNaN(Number(v)) ? null : Number(v));
const FUNCS = {
    tolower: v => isNull(v) ? v : lower(v), toupper: v => isNull(v) ? v : str(v).toUpperCase(),
    tostring: v => str(v), toint: num, tolong: num, todouble: num, toreal: num, tobool: v => isNull(v) ? null : /^(true|1)$/i.test(str(v)),
    isnull: v => isNull(v), isnotnull: v => !isNull(v), isempty: v => isNull(v) || v === '', isnotempty: v => !(isNull(v) || v === ''),
    array_length: v => Array.isArray(v) ? v.length : null, strlen: v => str(v).length,
    dynamic_to_json: v => JSON.stringify(sortKeys(isNull(v) ? null : v)),
    parse_json: v => { if (typeof v !== 'string') return v; try { return JSON.parse(v); } catch (e) { return v; } },
    strcat: (...a) => a.map(str).join(''), split: (v, d) => str(v).split(str(d)),
    iff: (c, a, b) => c ? a : b, coalesce: (...a) => a.find(x => !isNull(x) && x !== ''),
    not: v => !v, bag_keys: v => (v && typeof v === 'object' && !Array.isArray(v)) ? Object.keys(v) : null,
};
FUNCS.todynamic = FUNCS.parse_json; FUNCS.iif = FUNCS.iff;

function hasTerm(hay, term) {
    const h = lower(hay), t = lower(term); if (!t) return true;
    for (let i = h.indexOf(t); i >= 0; i = h.indexOf(t, i + 1)) {
        const b = h[i - 1], a = h[i + t.length];
        if ((b === undefined || !/[a-z0-9_]/.test(b)) && (a === undefined || !/[a-z0-9_]/.test(a))) return true;
    }
    return false;
}
function equal(a, b) {
    if (isNull(a) || isNull(b)) return false;
    if (typeof a === 'number' || typeof b === 'number') return num(a) === num(b);
    if (typeof a === 'boolean' || typeof b === 'boolean') return str(a).toLowerCase() === str(b).toLowerCase();
    return str(a) === str(b);
}
function compare(a, b) {
    if (isNull(a) && isNull(b)) return 0; if (isNull(a)) return -1; if (isNull(b)) return 1;
    const na = num(a), nb = num(b);
    if (na !== null && nb !== null && typeof a !== 'string' && typeof b !== 'string') return na - nb;
    if (typeof a === 'number' && nb !== null) return na - nb;
    if (typeof b === 'number' && na !== null) return na - nb;
    return str(a) < str(b) ? -1 : (str(a) > str(b) ? 1 : 0);
}

function ev(e, row) {
    switch (e.k) {
        case 'lit': return e.v;
        case 'col': return row[e.name];
        case 'mem': {
            const base = ev(e.e, row), key = ev(e.key, row);
            if (isNull(base) || typeof base !== 'object') return null;
            if (Array.isArray(base)) { const i = num(key); return i === null ? null : base[i < 0 ? base.length + i : i] ?? null; }
            return base[key] ?? null;
        }
        case 'or': return !!ev(e.l, row) || !!ev(e.r, row);
        case 'and': return !!ev(e.l, row) && !!ev(e.r, row);
        case 'cmp': {
            const a = ev(e.l, row), b = ev(e.r, row);
            switch (e.op) {
                case '==': return equal(a, b);
                case '!=': case '<>': return !isNull(a) && !isNull(b) && !equal(a, b);
                case '=~': return !isNull(a) && !isNull(b) && lower(a) === lower(b);
                case '!~': return !(lower(a) === lower(b));
                case '<': return !isNull(a) && !isNull(b) && compare(a, b) < 0;
                case '>': return !isNull(a) && !isNull(b) && compare(a, b) > 0;
                case '<=': return !isNull(a) && !isNull(b) && compare(a, b) <= 0;
                case '>=': return !isNull(a) && !isNull(b) && compare(a, b) >= 0;
            }
            break;
        }
        case 'str': {
            const a = ev(e.l, row), b = ev(e.r, row); let r;
            switch (e.op) {
                case 'contains': r = lower(a).includes(lower(b)); break;
                case 'contains_cs': r = str(a).includes(str(b)); break;
                case 'has': r = hasTerm(a, b); break;
                case 'has_cs': r = hasTerm(a, b) && str(a).includes(str(b)); break;
                case 'startswith': r = lower(a).startsWith(lower(b)); break;
                case 'endswith': r = lower(a).endsWith(lower(b)); break;
                case 'regex': r = new RegExp(str(b)).test(str(a)); break;
            }
            return e.neg ? !r : r;
        }
        case 'in': {
            const a = ev(e.l, row);
            const vals = [].concat(...e.list.map(x => { const v = ev(x, row); return Array.isArray(v) ? v : [v]; }));
            const r = vals.some(v => e.ci ? (!isNull(a) && lower(a) === lower(v)) : equal(a, v));
            return e.neg ? !r : r;
        }
        case 'arith': {
            const a = num(ev(e.l, row)), b = num(ev(e.r, row));
            if (a === null || b === null) return null;
            return e.op === '+' ? a + b : e.op === '-' ? a - b : e.op === '*' ? a * b : e.op === '/' ? a / b : a % b;
        }
        case 'call': {
            if (AGGS[e.f]) throw new Error(`KQL: ${e.f}() is only allowed in summarize`);
            return FUNCS[e.f](...e.args.map(x => ev(x, row)));
        }
    }
    throw new Error('KQL: cannot evaluate ' + e.k);
}

const AGGS = {
    count: { name: () => 'count_', f: (rows) => rows.length },
    countif: { name: () => 'countif_', f: (rows, a) => rows.filter(r => ev(a[0], r)).length },
    dcount: { name: n => 'dcount_' + n, f: (rows, a) => new Set(rows.map(r => str(ev(a[0], r)))).size },
    sum: { name: n => 'sum_' + n, f: (rows, a) => rows.reduce((s, r) => s + (num(ev(a[0], r)) || 0), 0) },
    min: { name: n => 'min_' + n, f: (rows, a) => rows.map(r => ev(a[0], r)).filter(v => !isNull(v)).sort(compare)[0] ?? null },
    max: { name: n => 'max_' + n, f: (rows, a) => rows.map(r => ev(a[0], r)).filter(v => !isNull(v)).sort(compare).pop() ?? null },
    any: { name: n => 'any_' + n, f: (rows, a) => rows.length ? ev(a[0], rows[0]) : null },
    make_list: { name: n => 'list_' + n, f: (rows, a) => rows.map(r => ev(a[0], r)).filter(v => !isNull(v)) },
    make_set: { name: n => 'set_' + n, f: (rows, a) => { const m = new Map(); for (const r of rows) { const v = ev(a[0], r); if (!isNull(v)) m.set(str(v), v); } return [...m.values()]; } },
};
AGGS.take_any = AGGS.any;

function expand(rows, op) {
    const out = [];
    for (const row of rows) {
        const lists = op.items.map(it => {
            const v = ev(it.e, row);
            if (Array.isArray(v)) return v;
            if (v && typeof v === 'object') return Object.keys(v).map(k => op.bag === 'array' ? [k, v[k]] : { [k]: v[k] });
            return [v ?? null]; // null gives one row with null; an empty array or bag gives none
        });
        const n = Math.min(op.limit, Math.max(0, ...lists.map(l => l.length)));
        for (let i = 0; i < n; i++) {
            const r = { ...row };
            op.items.forEach((it, j) => { r[it.name] = lists[j][i] ?? null; });
            out.push(r);
        }
    }
    return out;
}

function join(left, right, op) {
    const keyOf = (r, side) => JSON.stringify(op.keys.map(k => str(r[k[side]])));
    if (op.kind === 'innerunique') { const seen = new Set(); left = left.filter(r => { const k = keyOf(r, 'l'); if (seen.has(k)) return false; seen.add(k); return true; }); }
    const index = new Map();
    for (const r of right) { const k = keyOf(r, 'r'); if (!index.has(k)) index.set(k, []); index.get(k).push(r); }
    const rightCols = [...new Set(right.flatMap(r => Object.keys(r)))];
    const merge = (l, r) => {
        const o = { ...l };
        for (const c of rightCols) {
            let name = c, n = 1;
            while (name in o) name = c + n++;
            o[name] = r ? (r[c] ?? null) : null;
        }
        return o;
    };
    const out = [];
    for (const l of left) {
        const matches = index.get(keyOf(l, 'l')) || [];
        if (matches.length) matches.forEach(r => out.push(merge(l, r)));
        else if (op.kind === 'leftouter') out.push(merge(l, null));
    }
    return out;
}

function execute(q, tables) {
    let rows = q.source.table !== undefined ? (tables[q.source.table.toLowerCase()] || null) : execute(q.source, tables);
    if (rows === null) throw new Error(`KQL: table '${q.source.table}' is not served by the stand-in`);
    rows = rows.map(r => ({ ...r }));
    for (const op of q.ops) {
        switch (op.op) {
            case 'where': rows = rows.filter(r => ev(op.e, r)); break;
            case 'project': rows = rows.map(r => { const o = {}; for (const it of op.items) o[it.name] = ev(it.e, r) ?? null; return o; }); break;
            case 'extend': rows = rows.map(r => { const o = { ...r }; for (const it of op.items) o[it.name] = ev(it.e, o) ?? null; return o; }); break;
            case 'project-away': rows = rows.map(r => { const o = { ...r }; op.names.forEach(n => delete o[n]); return o; }); break;
            case 'project-rename': rows = rows.map(r => {
                const o = {};
                for (const k of Object.keys(r)) { const it = op.items.find(x => x.from === k); o[it ? it.to : k] = r[k]; }
                return o;
            }); break;
            case 'mv-expand': rows = expand(rows, op); break;
            case 'distinct': {
                const seen = new Set(), out = [];
                for (const r of rows) {
                    const o = op.names ? Object.fromEntries(op.names.map(n => [n, r[n] ?? null])) : r;
                    const k = JSON.stringify(o); if (!seen.has(k)) { seen.add(k); out.push(o); }
                }
                rows = out; break;
            }
            case 'join': rows = join(rows, execute(op.right, tables), op); break;
            case 'summarize': {
                const groups = new Map();
                for (const r of rows) {
                    const keys = op.by.map(b => ev(b.e, r) ?? null), k = JSON.stringify(keys);
                    if (!groups.has(k)) groups.set(k, { keys, rows: [] });
                    groups.get(k).rows.push(r);
                }
                if (!op.by.length && !groups.size) groups.set('[]', { keys: [], rows: [] });
                rows = [...groups.values()].map(g => {
                    const o = {};
                    op.by.forEach((b, i) => { o[b.name] = g.keys[i]; });
                    for (const a of op.aggs) {
                        if (a.e.k !== 'call' || !AGGS[a.e.f]) throw new Error('KQL: summarize takes aggregation functions');
                        o[a.name] = AGGS[a.e.f].f(g.rows, a.e.args);
                    }
                    return o;
                });
                break;
            }
            case 'count': rows = [{ Count: rows.length }]; break;
            case 'take': rows = rows.slice(0, num(ev(op.n, {}))); break;
            case 'order': case 'top': {
                rows = rows.slice().sort((a, b) => {
                    for (const k of op.keys) { const c = compare(ev(k.e, a), ev(k.e, b)); if (c) return k.desc ? -c : c; }
                    return 0;
                });
                if (op.op === 'top') rows = rows.slice(0, num(ev(op.n, {})));
                break;
            }
        }
    }
    return rows;
}

function run(text, tables) {
    const p = new Parser(text);
    const q = p.query();
    if (p.peek().t !== 'eof') throw new Error(`KQL: unexpected text near '${p.rest()}'`);
    return execute(q, tables);
}

module.exports = { run };
