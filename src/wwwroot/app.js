'use strict';
/* RendaTia page. Talks only to the local server: /api/* and /proxy/*. All text goes in through textContent. */

const $ = sel => document.querySelector(sel);
const S = { state: null, rev: null, plKey: '', tab: 'home', detail: null, detailKey: '', loading: false };

/* ---------- helpers ---------- */
function el(tag, attrs, ...kids) {
  const e = document.createElement(tag);
  for (const k in attrs || {}) {
    const v = attrs[k];
    if (v == null || v === false) continue;
    if (k === 'class') e.className = v;
    else if (k.startsWith('on')) e.addEventListener(k.slice(2), v);
    else if (k in e) e[k] = v;
    else e.setAttribute(k, v === true ? '' : v);
  }
  for (const c of kids.flat(9)) if (c != null && c !== false) e.append(c instanceof Node ? c : String(c));
  return e;
}

function qs(o) {
  const p = new URLSearchParams();
  for (const k in o) if (o[k] != null && o[k] !== '') p.set(k, o[k]);
  const s = p.toString();
  return s ? '?' + s : '';
}

async function api(path, body) {
  const r = await fetch(path, body === undefined ? { cache: 'no-store' }
    : { method: 'POST', headers: { 'Content-Type': 'application/json' }, body: JSON.stringify(body) });
  if (!r.ok) throw new Error(r.status === 404 ? 'Not found' : 'Server error ' + r.status);
  const d = await r.json();
  if (d && typeof d.error === 'string' && d.error) throw new Error(d.error === 'error' ? 'Not available' : d.error);
  return d;
}

let sayTimer = 0;
function say(msg, isErr) {
  const t = $('#toast');
  t.textContent = msg;
  t.className = isErr ? 'show err' : 'show';
  clearTimeout(sayTimer);
  sayTimer = setTimeout(() => { t.className = ''; }, isErr ? 7000 : 3000);
}
const report = e => say((e && e.message) || String(e), true);
const run = fn => (...a) => { try { return Promise.resolve(fn(...a)).catch(report); } catch (e) { report(e); } };
const submit = fn => run(e => { e.preventDefault(); return fn(e.target); });
const btn = (label, fn, cls) => el('button', { type: 'button', class: cls, onclick: run(fn) }, label);
const hideImg = function () { this.style.visibility = 'hidden'; };
const pad = n => String(n).padStart(2, '0');
const hm = s => s ? new Date(s * 1000).toLocaleTimeString([], { hour: '2-digit', minute: '2-digit' }) : '';
const date = s => s ? new Date(s * 1000).toLocaleDateString() : '';
const clock = ms => { const t = Math.floor(ms / 1000), h = Math.floor(t / 3600); return (h ? h + ':' + pad(Math.floor(t / 60) % 60) : Math.floor(t / 60)) + ':' + pad(t % 60); };
const splitList = s => String(s || '').split(/[\s,;|]+/).filter(Boolean);
const absUrl = u => u && u.startsWith('/') ? (S.state && S.state.baseUrl || location.origin) + u : u;

function select(opts, value, onPick) {
  const s = el('select', { onchange: run(() => onPick && onPick(s.value)) },
    opts.map(o => Array.isArray(o) ? el('option', { value: o[0] }, o[1]) : el('option', { value: o }, o)));
  s.value = value;
  return s;
}

function modal(title, kids, onClose) {
  const bg = el('div', { class: 'mbg', onclick: e => { if (e.target === bg) close(); } },
    el('div', { class: 'modal' }, el('div', { class: 'bar' }, el('b', {}, title), btn('✕', () => close())), kids));
  function close() { if (bg.isConnected) { bg.remove(); if (onClose) onClose(); } }
  document.body.append(bg);
  return close;
}

function askPin() {
  return new Promise(resolve => {
    const inp = el('input', { type: 'password', inputMode: 'numeric', autocomplete: 'off' });
    const msg = el('div', { class: 'err' });
    const ok = async () => {
      const d = await api('/api/pin', { mode: 'verify', pin: inp.value });
      if (d.ok) { resolve(true); close(); } else { msg.textContent = 'Wrong PIN'; inp.value = ''; inp.focus(); }
    };
    const close = modal('Enter PIN', [el('form', { class: 'bar', onsubmit: submit(ok) }, inp, el('button', {}, 'OK')), msg], () => resolve(false));
    inp.focus();
  });
}
const guard = it => it && it.isLocked ? askPin() : Promise.resolve(true);

/* ---------- status ---------- */
async function loadState() {
  if (S.loading) return;
  S.loading = true;
  try {
    const s = await api('/api/state');
    S.state = s;
    $('#conn').textContent = '';
    if (s.stateRevision !== S.rev) {
      S.rev = s.stateRevision;
      drawStatus();
      const p = s.activePlaylist, key = p ? p.id + ':' + p.lastSyncedAt : '-';
      if (S.plKey && S.plKey !== key && S.tab !== 'settings') reload();
      S.plKey = key;
    }
  } catch (e) {
    $('#conn').textContent = 'Server not reachable';
  } finally {
    S.loading = false;
  }
}

function drawStatus() {
  const s = S.state, p = s.activePlaylist;
  $('#stLine').textContent = p ? `${p.name} · ${p.channelCount} live · ${p.vodCount} movies · ${p.seriesCount} series` : 'No active playlist';
  $('#stSync').textContent = s.isSyncing ? (s.syncMessage || 'Syncing…') : (s.syncMessage || '');
  $('#stCode').textContent = s.activeLinkCode ? 'Link code ' + s.activeLinkCode : '';
  $('#pinMsg').textContent = s.pinStatusMessage || '';
  $('#stInfo').textContent = `Version ${s.appVersion} (${s.appVersionCode}) · downloaded items: ${s.downloadsCount}`;
  const act = (action, pl) => run(async () => {
    if (action === 'delete' && !confirm(`Delete playlist "${pl.name}"?`)) return;
    if (action === 'sync') say('Sync started');
    await api('/api/playlist/action', { action, playlistId: pl.id });
    await loadState();
  });
  $('#stPlaylists').replaceChildren((s.playlists || []).length ? el('table', {}, s.playlists.map(pl => {
    const on = p && p.id === pl.id;
    return el('tr', {},
      el('td', {}, el('b', {}, (on ? '● ' : '') + pl.name),
        el('div', { class: 'muted small' }, [pl.type, pl.status, `${pl.channelCount} live / ${pl.vodCount} movies / ${pl.seriesCount} series`,
          pl.expDateEpochSec ? 'expires ' + date(pl.expDateEpochSec) : '', pl.lastSyncedAt ? 'synced ' + date(pl.lastSyncedAt) + ' ' + hm(pl.lastSyncedAt) : ''].filter(Boolean).join(' · '))),
      el('td', {}, on ? null : el('button', { onclick: act('switch', pl) }, 'Switch'),
        el('button', { onclick: act('sync', pl), disabled: !!s.isSyncing }, 'Sync'),
        el('button', { onclick: act('delete', pl) }, 'Delete')));
  })) : el('p', { class: 'muted' }, 'No playlists yet.'));
  const pr = s.pairing;
  $('#stPair').replaceChildren(!pr ? '' : pr.isLoading ? el('p', {}, 'Creating a pairing code…') : !pr.code ? (pr.pairUrl ? el('p', { class: 'err' }, 'No pairing code could be created.') : '') :
    el('div', {}, el('p', {}, 'Pairing code: ', el('b', {}, pr.code), ` (${pr.status})`),
      el('p', {}, 'Open ', el('b', {}, pr.pairUrl), ' on another device. ', btn('Open here', () => api('/api/open-browser', { url: pr.pairUrl }))),
      pr.challengeNumbers && pr.challengeNumbers.length ? el('p', {}, 'Confirm these numbers: ', el('b', {}, pr.challengeNumbers.join('  '))) : null));
  $('#stPairBtn').textContent = pr && pr.code ? 'New pairing code' : 'Get pairing code';
}

/* ---------- item widgets ---------- */
const flags = it => (it.isLocked ? '🔒 ' : '') + (it.isFavorite ? '★ ' : '') + (it.isPinned ? '📌 ' : '');
const label = (type, it) => type === 'EPISODE' ? `${it.seriesName} S${it.seasonNumber}E${it.episodeNumber}` : it.name || it.title || '';
const idOf = (type, it) => type.endsWith('_CATEGORY') ? it.categoryId : type === 'SERIES' ? it.seriesId : type === 'EPISODE' ? it.episodeId : it.streamId;
const menuBtn = (type, it, extra) => el('button', { type: 'button', class: 'more', title: 'Actions', onclick: e => { e.stopPropagation(); itemMenu(type, it, extra); } }, '⋯');
const empty = text => el('p', { class: 'muted' }, text);

function card(type, it, extra) {
  const name = label(type, it), img = it.posterUrl || it.logoUrl;
  const pr = it.watchDurationMs > 0 ? Math.min(1, it.watchProgressMs / it.watchDurationMs) : 0;
  let bar = null;
  if (pr > 0) { const i = el('i'); i.style.width = (pr * 100).toFixed(1) + '%'; bar = el('div', { class: 'prog' }, i); }
  return el('div', { class: type === 'LIVE_CHANNEL' ? 'card logo' : 'card', title: name, onclick: run(() => openItem(type, it)) },
    img ? el('img', { src: img, loading: 'lazy', alt: '', onerror: function () { this.replaceWith(el('div', { class: 'noimg' }, name)); } }) : el('div', { class: 'noimg' }, name),
    bar, el('div', { class: 'ct' }, flags(it) + name), menuBtn(type, it, extra));
}
const cardsEl = (type, items, extra, cls) => items && items.length ? el('div', { class: cls || 'cards' }, items.map(x => card(type, x, extra))) : empty('Nothing here.');
const listEl = (items, fn, none) => items && items.length ? el('div', {}, items.map(x => fn(x))) : empty(none);
const row = (title, type, items, extra) => el('div', {}, el('h3', {}, title), cardsEl(type, items, extra, 'strip'));

function chRow(ch, note) {
  const n = ch.nowProgram, x = ch.nextProgram;
  const line = note || [n && `${hm(n.startEpochSec)}–${hm(n.endEpochSec)} ${n.title}`, x && `Next ${hm(x.startEpochSec)} ${x.title}`].filter(Boolean).join('   ·   ');
  return el('div', { class: 'ch' },
    ch.logoUrl ? el('img', { src: ch.logoUrl, loading: 'lazy', alt: '', onerror: hideImg }) : el('span', { class: 'logo' }),
    el('div', { class: 'cn', onclick: run(() => openItem('LIVE_CHANNEL', ch)) },
      el('b', {}, flags(ch) + (ch.num ? ch.num + '. ' : '') + ch.name + (ch.hasCatchup ? '  ⟲' : '')),
      el('div', { class: 'muted' }, line || ch.categoryName || '')),
    btn('Guide', () => channelGuide(ch)), menuBtn('LIVE_CHANNEL', ch));
}

async function openItem(type, it) {
  if (!await guard(it)) return;
  if (type === 'MOVIE') return openMovie(it.streamId);
  if (type === 'SERIES') return openSeries(it.seriesId);
  if (type === 'LIVE_CHANNEL') return play(chItem(it));
  if (type === 'EPISODE') return play(epItem({ seriesId: it.seriesId, name: it.seriesName, posterUrl: it.posterUrl },
    { id: it.episodeId, seasonNumber: it.seasonNumber, episodeNumber: it.episodeNumber, title: it.title, streamUrl: it.streamUrl, watchDurationMs: it.watchDurationMs }, it.watchProgressMs));
}

async function control(body) {
  const d = await api('/api/control', body);
  if (!d.ok) throw new Error('No active playlist');
  say('Done');
  reload();
}

async function download(body) {
  const d = await api('/api/download', body);
  if (d.ok) say(`Downloading ${d.message} item(s) to ${d.directory}`);
  else say(typeof d.message === 'string' ? d.message : 'Nothing to download', true);
}

function itemMenu(type, it, extra) {
  const id = idOf(type, it), title = label(type, it) || id, posterUrl = it.posterUrl || it.logoUrl || '';
  const isCat = type.endsWith('_CATEGORY');
  const ctl = (op, text, needPin) => btn(text, async () => {
    if (needPin && !await askPin()) return;
    close();
    await control({ op, targetType: type, targetId: id, title, posterUrl });
  });
  const acts = [
    !isCat && type !== 'EPISODE' ? ctl('fav', it.isFavorite ? 'Remove from favourites' : 'Add to favourites') : null,
    type !== 'EPISODE' ? [ctl('pin', it.isPinned ? 'Unpin' : 'Pin'), ctl('lock', it.isLocked ? 'Unlock' : 'Lock', it.isLocked), ctl('hide', 'Hide')] : null,
    extra && extra.cw ? ctl('remove_cw', 'Remove from continue watching') : null,
    ['MOVIE', 'SERIES', 'VOD_CATEGORY', 'SERIES_CATEGORY'].includes(type) ? btn('Download' + (isCat ? ' category' : ''), async () => { close(); await download({ targetType: type, targetId: id, title }); }) : null,
    type === 'LIVE_CHANNEL' ? [btn('Guide', () => { close(); return channelGuide(it); }), btn('Multiview…', () => { close(); mvPick(it); })] : null,
    type === 'EPISODE' ? btn('Open series', () => { close(); return openSeries(it.seriesId); }) : null
  ];
  const close = modal(title, [el('div', { class: 'acts' }, acts)]);
}

function catList(box, ctype, virt, cats, st, redraw) {
  const pick = (id, c) => run(async () => { if (c && c.isLocked && !await askPin()) return; st.cat = id; await redraw(); });
  box.replaceChildren(
    ...virt.map(([id, name, n]) => el('div', { class: st.cat === id ? 'cat on' : 'cat', onclick: pick(id) }, name + (n != null ? ` (${n})` : ''))),
    ...(cats || []).map(c => el('div', { class: st.cat === c.categoryId ? 'cat on' : 'cat', onclick: pick(c.categoryId, c) },
      el('span', {}, flags(c) + c.name + (c.itemCount ? ` (${c.itemCount})` : '')), menuBtn(ctype, c))));
}

/* ---------- home ---------- */
const HOME_ROWS = [['topMovies', 'Top movies', 'MOVIE'], ['mediaPlatforms', 'Platforms', 'PLATFORM'], ['continueMovies', 'Continue watching', 'MOVIE'],
  ['episodeResumeRows', 'Continue episodes', 'EPISODE'], ['mediaControls', 'Hidden items', 'CONTROL'], ['forYouMovies', 'For you', 'MOVIE', 'forYouReason'],
  ['forYouSeries', 'Series for you', 'SERIES', 'forYouSeriesReason'], ['liveChannels', 'Favourite channels', 'LIVE_CHANNEL'],
  ['favoriteMovies', 'Favourite movies', 'MOVIE'], ['favoriteSeries', 'Favourite series', 'SERIES'], ['newestMovies', 'Newest movies', 'MOVIE'], ['topSeries', 'Top series', 'SERIES']];
const SORTS = [['FEATURED', 'Featured'], ['TOP_RATED', 'Top rated'], ['NEWEST', 'Newest'], ['A_TO_Z', 'A–Z']];
const H = { sub: 'main', q: '' };
const PF = { id: '', tab: '', genre: 'ALL', sort: 'FEATURED' };

function platCards(list, cls) {
  return list && list.length ? el('div', { class: cls }, list.map(p => {
    const c = el('div', { class: 'card plat', onclick: run(() => openPlatform(p.platformId)) },
      el('b', {}, p.name), el('div', { class: 'muted small' }, `${p.movieCount} movies · ${p.seriesCount} series · ${p.liveCount} live`));
    c.style.borderLeftColor = p.brandColor;
    return c;
  })) : empty('No platforms.');
}

function homeRow([key, title, type, reasonKey], d) {
  const items = d[key];
  if (type === 'PLATFORM') return el('div', {}, el('h3', {}, title), platCards(items, 'strip'));
  if (type === 'CONTROL') return el('div', {}, el('h3', {}, title, ' ', btn('Unhide all', () => control({ op: 'unhide_all' }))),
    items.map(c => el('span', { class: 'hid' }, `${c.targetType} ${c.targetId}`, btn('Unhide', () => control({ op: 'hide', targetType: c.targetType, targetId: c.targetId })))));
  return row(reasonKey && d[reasonKey] ? `${title} · ${d[reasonKey]}` : title, type, items, { cw: key === 'continueMovies' || key === 'episodeResumeRows' });
}

async function viewHome() {
  document.querySelectorAll('#home [data-sub]').forEach(b => b.classList.toggle('on', b.dataset.sub === H.sub || (H.sub === 'platform' && b.dataset.sub === 'platforms')));
  const body = $('#homeBody');
  if (H.sub === 'platform') return platformDetail();
  if (H.sub === 'platforms') {
    const d = await api('/api/media-platforms');
    return body.replaceChildren(el('h3', {}, 'Media platforms'), platCards(d.platforms, 'cards'));
  }
  if (H.sub === 'imdb') {
    const d = await api('/api/imdb-top10');
    return body.replaceChildren(row('IMDb top 10 movies', 'MOVIE', d.movies), row('IMDb top 10 series', 'SERIES', d.series));
  }
  if (H.sub === 'search') {
    const d = await api('/api/search' + qs({ q: H.q }));
    return body.replaceChildren(el('h3', {}, `Live channels for "${H.q}"`), listEl(d.live, x => chRow(x), 'No channels.'),
      row('Movies', 'MOVIE', d.movies), row('Series', 'SERIES', d.series));
  }
  const d = await api('/api/home');
  if (!('topMovies' in d)) return body.replaceChildren(empty('No active playlist. Open Profile to link a playlist or start the demo.'));
  const hidden = splitList(S.state && S.state.settings.hiddenHomeSections);
  body.replaceChildren(...HOME_ROWS.filter(r => !hidden.includes(r[0]) && d[r[0]] && d[r[0]].length).map(r => homeRow(r, d)));
}

function openPlatform(id) {
  Object.assign(PF, { id, tab: '', genre: 'ALL', sort: 'FEATURED' });
  H.sub = 'platform';
  return S.tab === 'home' ? viewHome() : show('home');
}

async function platformDetail() {
  const d = await api('/api/media-platform-detail' + qs({ platformId: PF.id, tab: PF.tab, genre: PF.genre, sort: PF.sort }));
  PF.tab = d.selectedTab || PF.tab;
  PF.genre = d.selectedGenre || PF.genre;
  const p = d.platform || {};
  const genres = ({ MOVIES: d.movieGenres, SERIES: d.seriesGenres, LIVE: d.liveGenres }[PF.tab] || []).filter(g => g.id !== 'ALL');
  const tabs = [['MOVIES', 'Movies', p.movieCount], ['SERIES', 'Series', p.seriesCount], ['LIVE', 'Live', p.liveCount]]
    .filter(t => t[2] > 0 || t[0] === PF.tab)
    .map(([k, n, c]) => btn(`${n} (${c || 0})`, () => { Object.assign(PF, { tab: k, genre: 'ALL' }); return platformDetail(); }, PF.tab === k ? 'on' : ''));
  const items = PF.tab === 'LIVE' ? listEl(d.liveChannels, x => chRow(x), 'No channels.')
    : PF.tab === 'SERIES' ? cardsEl('SERIES', d.series) : cardsEl('MOVIE', d.movies);
  $('#homeBody').replaceChildren(el('h2', {}, p.name || PF.id), el('div', { class: 'bar' }, tabs,
    select([['ALL', 'All genres']].concat(genres.map(g => [g.id, `${g.name} (${g.count})`])), PF.genre, v => { PF.genre = v; return platformDetail(); }),
    select(SORTS, PF.sort, v => { PF.sort = v; return platformDetail(); })), items);
}

/* ---------- live ---------- */
const L = { pl: '', cat: 'ALL', q: '', grid: false };

async function viewLive() {
  const s = S.state, sec = $('#live'), pls = (s && s.playlists) || [];
  const active = s && s.activePlaylist ? String(s.activePlaylist.id) : '';
  $('#livePl').replaceChildren(...pls.map(p => el('option', { value: p.id }, p.name)));
  $('#livePl').value = L.pl || active;
  $('#livePl').hidden = pls.length < 2;
  $('#liveGrid').classList.toggle('on', L.grid);
  const d = await api('/api/live' + qs({ playlistId: L.pl, catId: L.cat, q: L.q }));
  catList(sec.querySelector('.cats'), 'LIVE_CATEGORY', [['ALL', 'All channels', d.pCount], ['FAVORITES', 'Favourites', d.favCount], ['RECENT', 'Recent', d.watchCount]], d.categories, L, viewLive);
  if (L.grid) return epgGrid();
  sec.querySelector('.list').replaceChildren(listEl(d.channels, x => chRow(x), 'No channels.'));
}

const chItem = ch => ({ kind: 'live', url: ch.streamUrl, alt: ch.fallbackHlsUrl, ua: ch.userAgent, ref: ch.referrer, title: ch.name,
  sub: ch.nowProgram ? ch.nowProgram.title : ch.categoryName, streamId: ch.streamId });
const canCatchup = (ch, p, now) => ch.hasCatchup && p.endEpochSec <= now && (!ch.catchupDays || p.startEpochSec >= now - ch.catchupDays * 86400);

async function catchup(ch, p) {
  if (!await guard(ch)) return;
  const d = await api('/api/catchup-url' + qs({ streamId: ch.streamId, startSec: p.startEpochSec, endSec: p.endEpochSec }));
  if (!d.url) throw new Error('Catch-up is not available for this playlist');
  play({ kind: 'catchup', url: d.url, ua: ch.userAgent, ref: ch.referrer, title: ch.name, sub: `${hm(p.startEpochSec)} ${p.title}` });
}

function progInfo(ch, p, closeGuide) {
  const now = Date.now() / 1000;
  const done = () => { close(); if (closeGuide) closeGuide(); };
  const close = modal(`${hm(p.startEpochSec)}–${hm(p.endEpochSec)} ${p.title}`, [el('p', { dir: 'auto' }, p.description || ''), el('div', { class: 'acts' },
    p.startEpochSec <= now && p.endEpochSec > now ? btn('Watch live', () => { done(); return openItem('LIVE_CHANNEL', ch); }) : null,
    canCatchup(ch, p, now) ? btn('Watch catch-up', () => { done(); return catchup(ch, p); }) : null)]);
}

async function channelGuide(ch) {
  const d = await api('/api/channel-epg' + qs({ streamId: ch.streamId, epgId: ch.epgChannelId, name: ch.name, catName: ch.categoryName }));
  const now = Date.now() / 1000;
  const rows = (d.programs || []).map(p => el('div', { class: p.startEpochSec <= now && p.endEpochSec > now ? 'prg now' : 'prg' },
    el('div', { onclick: run(() => progInfo(ch, p, close)) }, el('span', { class: 'muted' }, `${date(p.startEpochSec)} ${hm(p.startEpochSec)}–${hm(p.endEpochSec)}  `), el('b', {}, p.title),
      p.description ? el('div', { class: 'muted small', dir: 'auto' }, p.description) : null),
    canCatchup(ch, p, now) ? btn('Catch-up', () => { close(); return catchup(ch, p); }) : null));
  const close = modal('Guide: ' + ch.name, [btn('Watch live', () => { close(); return openItem('LIVE_CHANNEL', ch); }), rows.length ? rows : empty('No guide data.')]);
}

async function epgGrid() {
  const d = await api('/api/epg-grid' + qs({ catId: L.cat }));
  const span = (d.gridEnd - d.gridStart) || 1;
  const pos = t => Math.max(0, Math.min(100, (t - d.gridStart) / span * 100));
  const place = (node, a, b) => { node.style.left = pos(a) + '%'; if (b != null) node.style.width = (pos(b) - pos(a)) + '%'; return node; };
  const head = el('div', { class: 'lane' });
  for (let t = d.gridStart; t < d.gridEnd; t += 1800) head.append(place(el('span', { class: 'tm' }, hm(t)), t));
  const rows = (d.channels || []).map(ch => el('div', { class: 'erow' },
    el('div', { class: 'gch', title: ch.name, onclick: run(() => openItem('LIVE_CHANNEL', ch)) }, flags(ch) + ch.name),
    el('div', { class: 'lane' }, ((d.schedules || {})[ch.uid] || []).map(p => place(el('div', {
      class: p.startEpochSec <= d.nowSec && p.endEpochSec > d.nowSec ? 'gp now' : 'gp',
      title: `${hm(p.startEpochSec)}–${hm(p.endEpochSec)} ${p.title}`, onclick: run(() => progInfo(ch, p))
    }, p.title), p.startEpochSec, p.endEpochSec)), place(el('i', { class: 'gnow' }), d.nowSec))));
  $('#live .list').replaceChildren(el('div', { class: 'egrid' }, el('div', { class: 'erow' }, el('div', { class: 'gch' }), head), rows.length ? rows : empty('No channels.')));
}

/* ---------- movies and series ---------- */
const VOD = {
  movies: { path: '/api/movies', key: 'movies', type: 'MOVIE', ctype: 'VOD_CATEGORY', st: { cat: 'ALL', q: '', sort: 'FEATURED' } },
  series: { path: '/api/series', key: 'series', type: 'SERIES', ctype: 'SERIES_CATEGORY', st: { cat: 'ALL', q: '', sort: 'FEATURED' } }
};

async function viewVod(tab) {
  const c = VOD[tab], st = c.st, sec = $('#' + tab);
  const d = await api(c.path + qs({ catId: st.cat, q: st.q, sort: st.sort }));
  const virt = [['ALL', 'All', d.pCount], ['FAVORITES', 'Favourites', d.favCount]];
  if (tab === 'movies') virt.push(['CONTINUE', 'Continue watching', d.watchCount]);
  virt.push(['RECENTLY_ADDED', 'Recently added']);
  catList(sec.querySelector('.cats'), c.ctype, virt, d.categories, st, () => viewVod(tab));
  sec.querySelector('.list').replaceChildren(cardsEl(c.type, d[c.key], { cw: st.cat === 'CONTINUE' }));
}

function showDetail(key, reopen, kids) {
  const box = $('#detail'), keep = key === S.detailKey && !box.hidden ? box.scrollTop : 0;
  S.detail = reopen; S.detailKey = key;
  box.replaceChildren(el('div', { class: 'bar' }, btn('← Back', closeDetail)), ...kids.flat(9).filter(Boolean));
  box.hidden = false;
  box.scrollTop = keep;
}
function closeDetail() { S.detail = null; S.detailKey = ''; $('#detail').hidden = true; $('#detail').replaceChildren(); }

function detailHead(x, meta) {
  return el('div', { class: 'dhead' }, x.posterUrl ? el('img', { src: x.posterUrl, alt: '', onerror: hideImg }) : null,
    el('div', {}, el('h2', {}, flags(x) + x.name), el('div', { class: 'muted' }, meta.filter(Boolean).join(' · ')),
      x.tagline ? el('p', { class: 'muted' }, x.tagline) : null,
      x.director ? el('p', {}, 'Director: ' + x.director) : null,
      x.cast && x.cast.length ? el('p', {}, 'Cast: ' + x.cast.map(c => c.name + (c.character ? ` (${c.character})` : '')).join(', ')) : null));
}

async function translations(mediaType, tmdbId, plot) {
  const d = await api('/api/story-translations' + qs({ mediaType, tmdbId }));
  if (!d.translations || !d.translations.length) return say('No story translations found', true);
  const close = modal('Story language', [el('div', { class: 'acts' }, d.translations.map(t => btn(t.label, () => { plot.textContent = t.overview; close(); })))]);
}

async function openMovie(id) {
  const d = await api('/api/movie-detail' + qs({ streamId: id }));
  const m = d.movie, plot = el('p', { dir: 'auto' }, m.plot || '');
  const resume = m.watchProgressMs > 0;
  const item = startMs => ({ kind: 'movie', url: m.streamUrl, title: m.name, sub: m.year, streamId: m.streamId, startMs, durMs: m.durationSecs * 1000 || m.watchDurationMs });
  const variants = (d.variants || []).filter(v => v.streamId !== m.streamId);
  showDetail('movie:' + id, () => openMovie(id), [
    detailHead(m, [m.year, m.rating ? '★ ' + (+m.rating).toFixed(1) : '', m.durationSecs ? Math.round(m.durationSecs / 60) + ' min' : '', m.genres, m.editionLabel]),
    el('div', { class: 'acts' },
      btn(resume ? 'Resume ' + clock(m.watchProgressMs) : 'Play', () => play(item(m.watchProgressMs))),
      resume ? btn('Play from start', () => play(item(0))) : null,
      btn('Actions…', () => itemMenu('MOVIE', m, { cw: resume })),
      m.tmdbId ? btn('Story translations', () => translations('movie', m.tmdbId, plot)) : null),
    plot,
    variants.length ? [el('h3', {}, 'Other versions'), el('div', { class: 'acts' }, variants.map(v => btn([v.editionLabel, v.name].filter(Boolean).join(' — '), () => openItem('MOVIE', v))))] : null,
    d.related && d.related.length ? row('Related', 'MOVIE', d.related) : null
  ]);
}

const epItem = (s, ep, startMs) => ({
  kind: 'episode', url: ep.streamUrl, title: s.name, sub: `S${ep.seasonNumber} E${ep.episodeNumber} ${ep.title || ''}`, startMs, durMs: ep.durationSecs * 1000 || ep.watchDurationMs,
  ep: { episodeId: ep.id, seriesId: s.seriesId, seriesName: s.name, posterUrl: s.posterUrl, seasonNumber: ep.seasonNumber,
    episodeNumber: ep.episodeNumber, title: ep.title, streamUrl: ep.streamUrl }
});

function epRow(s, ep) {
  const pr = ep.watchProgressMs > 0;
  return el('div', { class: 'ep' },
    el('div', { onclick: run(() => play(epItem(s, ep, ep.watchProgressMs))) }, el('b', {}, `${ep.episodeNumber}. ${ep.title}`),
      el('div', { class: 'muted small' }, [ep.durationSecs ? Math.round(ep.durationSecs / 60) + ' min' : '', ep.rating ? '★ ' + (+ep.rating).toFixed(1) : '', pr ? 'watched to ' + clock(ep.watchProgressMs) : ''].filter(Boolean).join(' · ')),
      ep.overview ? el('div', { class: 'muted small', dir: 'auto' }, ep.overview) : null),
    btn(pr ? 'Resume' : 'Play', () => play(epItem(s, ep, ep.watchProgressMs))),
    pr ? btn('From start', () => play(epItem(s, ep, 0))) : null,
    btn('Download', () => download({ targetType: 'EPISODE', targetId: ep.id, title: `${s.name} S${pad(ep.seasonNumber)}E${pad(ep.episodeNumber)}`.replace(/[\\/:*?"<>|]/g, ' '), streamUrl: ep.streamUrl })));
}

async function openSeries(id, season) {
  const d = await api('/api/series-detail' + qs({ seriesId: id }));
  const s = d.series, eps = d.episodesBySeason || {}, nums = Object.keys(eps);
  let cur = season != null && eps[season] ? String(season) : nums[0];
  const plot = el('p', { dir: 'auto' }, s.plot || ''), list = el('div', {});
  const name = n => { const x = (d.seasons || []).find(z => String(z.seasonNumber) === n); return (x && x.name) || 'Season ' + n; };
  const draw = () => list.replaceChildren(listEl(eps[cur], ep => epRow(s, ep), 'No episodes.'));
  const watched = Object.values(eps).some(l => (l || []).some(e => e.watchProgressMs > 0));
  showDetail('series:' + id, () => openSeries(id, cur), [
    detailHead(s, [s.year, s.rating ? '★ ' + (+s.rating).toFixed(1) : '', s.genres]),
    el('div', { class: 'acts' },
      btn('Actions…', () => itemMenu('SERIES', s, { cw: watched })),
      nums.length ? btn('Download season', () => download({ targetType: 'SERIES', targetId: s.seriesId, seasonNumber: +cur, title: s.name })) : null,
      s.tmdbId ? btn('Story translations', () => translations('tv', s.tmdbId, plot)) : null),
    plot,
    nums.length ? select(nums.map(n => [n, name(n)]), cur, v => { cur = v; draw(); }) : empty('No episodes.'),
    list]);
  draw();
}

/* ---------- player ---------- */
const P = { it: null, last: null, saved: 0, fs: false };
const vid = () => $('#pVideo');
const proxy = (path, url, it, slot) => path + qs({ url, ua: it.ua, ref: it.ref, slot });

function srcFor(it, slot) {
  const ff = !!(S.state && S.state.winEngine && S.state.winEngine.ffmpegRemuxAvailable), u = it.url;
  if (it.kind === 'file') return ff && /\.(ts|mkv|avi|mpe?g)$/i.test(u) ? proxy('/proxy/ffmpeg', u, it, slot) : u;
  const hls = [u, it.alt].find(x => /\.m3u8/i.test(x || ''));
  const live = it.kind === 'live' || it.kind === 'catchup';
  if (ff && (live || hls)) return proxy('/proxy/ffmpeg', u, it, slot);
  if (hls) return proxy('/proxy/hls', hls, it, slot);
  return proxy('/proxy/stream', u, it, slot);
}

async function play(it) {
  if (!it.url) throw new Error('No stream address for this item');
  if (P.it) await stopMain(); // the slot abort must land before the new stream takes the slot
  P.it = it; P.last = it; P.saved = Date.now();
  $('#pTitle').textContent = it.title || '';
  $('#pSub').textContent = it.sub || '';
  $('#pMsg').textContent = '';
  $('#player').hidden = false;
  const v = vid();
  v.src = srcFor(it, 'main');
  if (it.startMs > 0) v.addEventListener('loadedmetadata', () => { try { v.currentTime = it.startMs / 1000; } catch (e) { /* not seekable */ } }, { once: true });
  v.play().catch(() => {});
  if (it.kind === 'live' && it.streamId) api('/api/control', { op: 'recent_channel', targetType: 'LIVE_CHANNEL', targetId: it.streamId }).catch(report);
}

const posMs = () => Math.round((vid().currentTime || 0) * 1000);
function saveProgress() {
  const it = P.it, v = vid();
  if (!it || (it.kind !== 'movie' && it.kind !== 'episode') || !(v.currentTime > 0)) return;
  const body = { kind: it.kind === 'movie' ? 'MOVIE' : 'EPISODE', progressMs: posMs(), durationMs: isFinite(v.duration) ? Math.round(v.duration * 1000) : it.durMs || 0 };
  api('/api/watch-progress', Object.assign(body, it.kind === 'movie' ? { streamId: it.streamId } : it.ep)).catch(report);
}

function stopMain() {
  saveProgress();
  const v = vid(), it = P.it;
  if (it && (it.kind === 'movie' || it.kind === 'episode') && v.currentTime > 0) P.last = Object.assign({}, it, { startMs: posMs() });
  P.it = null;
  v.pause(); v.removeAttribute('src'); v.load();
  return api('/api/player/abort?slot=main').catch(() => {});
}

function closePlayer() {
  const was = P.it;
  stopMain();
  $('#player').hidden = true;
  if (P.fs) toggleFullscreen().catch(report);
  if (was && was.kind !== 'live' && was.kind !== 'catchup') reload();
}

async function toggleFullscreen() {
  P.fs = !P.fs;
  $('#pFs').textContent = P.fs ? 'Exit fullscreen' : 'Fullscreen';
  await api('/api/window/fullscreen', { fullscreen: P.fs });
}

async function nativePlay() {
  const it = P.it;
  if (!it) return;
  const vod = it.kind === 'movie' || it.kind === 'episode';
  const startMs = vod ? posMs() || it.startMs || 0 : 0;
  await stopMain();
  P.last = Object.assign({}, it, { startMs });
  $('#player').hidden = true;
  await api('/api/native-player', { op: 'play', url: it.url, title: it.title || '', subtitle: it.sub || '', isLive: it.kind === 'live', startMs });
}

/* ---------- multiview ---------- */
async function mvSet(body) {
  const d = await api('/api/multiview', body);
  if (S.tab === 'multiview') await drawMv(d.slots || []); else say('Multiview updated');
}

function stopMv() {
  return Promise.all([...document.querySelectorAll('#mvGrid video')].filter(v => v.getAttribute('src')).map(v => {
    v.pause(); v.removeAttribute('src'); v.load();
    return api('/api/player/abort?slot=' + v.dataset.slot).catch(() => {});
  }));
}

async function drawMv(slots) {
  await stopMv();
  $('#mvGrid').replaceChildren(...[0, 1, 2, 3].map(i => {
    const ch = slots[i], msg = el('div', { class: 'err small' });
    const v = el('video', { muted: true, autoplay: true, playsInline: true });
    v.dataset.slot = 'mv' + i;
    if (ch) {
      v.onerror = () => { if (v.getAttribute('src')) msg.textContent = 'This stream cannot be played here.'; };
      v.src = srcFor(chItem(ch), 'mv' + i);
      v.play().catch(() => {});
    }
    return el('div', { class: 'tile' }, el('div', { class: 'bar' }, el('b', { class: 'grow' }, ch ? ch.name : `Slot ${i + 1} (empty)`),
      btn(ch ? 'Change' : 'Choose channel', () => mvPick(null, i)), ch ? btn('Clear', () => mvSet({ op: 'clear', slotIndex: i })) : null), v, msg);
  }));
}

async function viewMultiview() { await drawMv((await api('/api/multiview')).slots || []); }

function mvPick(ch, slot) {
  const setIt = async (c, i) => {
    if (!await guard(c)) return;
    close();
    await mvSet({ op: 'set', slotIndex: i, playlistId: c.playlistId, streamId: c.streamId });
  };
  let close;
  if (ch) {
    close = modal('Multiview: ' + ch.name, [el('div', { class: 'acts' }, [0, 1, 2, 3].map(i => btn('Slot ' + (i + 1), () => setIt(ch, i))))]);
    return;
  }
  const q = el('input', { type: 'search', placeholder: 'Channel name' }), res = el('div', {});
  const find = async () => {
    const d = await api('/api/live' + qs({ q: q.value.trim(), limit: 40 }));
    res.replaceChildren(listEl(d.channels, c => btn(flags(c) + c.name, () => setIt(c, slot), 'wide'), 'No channels found.'));
  };
  close = modal(`Slot ${slot + 1}: choose a channel`, [el('form', { class: 'bar', onsubmit: submit(find) }, q, el('button', {}, 'Search')), res]);
  q.focus();
}

/* ---------- sports, downloads ---------- */
async function findSports(f) {
  const v = n => f.elements[n].value.trim();
  const d = await api('/api/sport-match-channels', { home: v('home'), away: v('away'), sport: v('sport'), competition: v('competition'),
    broadcasts: v('broadcasts').split(',').map(x => x.trim()).filter(Boolean), knownChannels: v('knownChannels').split(',').map(x => x.trim()).filter(Boolean) });
  $('#spList').replaceChildren(listEl((d.channels || []).filter(r => r.ch || r.channel), r => chRow(r.ch || r.channel,
    [r.reason || r.badge, r.prog || r.programTitle, r.range || r.meta].filter(Boolean).join(' · ')), 'No matching channels.'));
}

async function viewDownloads() {
  const d = await api('/api/my-downloads');
  $('#dlList').replaceChildren(listEl(d.files, f => el('div', { class: 'ch' },
    el('div', { class: 'cn', onclick: run(() => play({ kind: 'file', url: f.streamUrl, title: f.title, sub: f.subtitle })) }, el('b', {}, f.title), el('div', { class: 'muted' }, f.subtitle)),
    btn('Play', () => play({ kind: 'file', url: f.streamUrl, title: f.title, sub: f.subtitle })),
    btn('Delete', async () => {
      if (!confirm(`Delete "${f.title}"?`)) return;
      if (!(await api('/api/delete-download', { relPath: f.rel })).ok) throw new Error('The file could not be deleted');
      say('Deleted');
      await viewDownloads();
    })), 'No downloaded files.'));
}

/* ---------- settings ---------- */
const SET_FIELDS = [['engineMode', 'Engine mode'], ['bufferProfile', 'Buffer profile'], ['tunneledPlayback', 'Tunneled playback', 'b'],
  ['autoFrameRate', 'Auto frame rate', 'b'], ['audioPassthrough', 'Audio passthrough', 'b'], ['audioSoundMode', 'Audio sound mode'],
  ['audioBoostPercent', 'Audio boost %', 'n'], ['aspectRatio', 'Aspect ratio', ['FIT', 'FILL', 'ZOOM', '16:9', '4:3']],
  ['defaultStreamFormat', 'Stream format', ['ts', 'm3u8']], ['subtitleBackgroundEnabled', 'Subtitle background', 'b'],
  ['subtitleFontSizeSp', 'Subtitle size (sp)', 'n'], ['defaultSubtitleLanguage', 'Subtitle language'], ['defaultAudioLanguage', 'Audio language'],
  ['appLanguage', 'App language'], ['accentTheme', 'Accent theme'], ['setupWizardCompleted', 'Setup wizard completed', 'b'],
  ['hiddenHomeSections', 'Hidden home rows', 'h']];

function settingField(kind, v) {
  if (kind === 'b') { const i = el('input', { type: 'checkbox', checked: !!v }); return [i, () => i.checked]; }
  if (kind === 'n') { const i = el('input', { type: 'number', value: v }); return [i, () => parseInt(i.value, 10) || 0]; }
  if (Array.isArray(kind)) { const i = select([...new Set(kind.concat(v ? [v] : []))], v); return [i, () => i.value]; }
  if (kind === 'h') {
    const cur = splitList(v), other = cur.filter(x => !HOME_ROWS.some(r => r[0] === x));
    const boxes = HOME_ROWS.map(r => el('input', { type: 'checkbox', checked: cur.includes(r[0]), value: r[0] }));
    return [el('div', { class: 'checks' }, HOME_ROWS.map((r, i) => el('label', {}, boxes[i], r[1]))),
      () => other.concat(boxes.filter(b => b.checked).map(b => b.value)).join(',')];
  }
  const i = el('input', { value: v == null ? '' : v });
  return [i, () => i.value.trim()];
}

function viewSettings() {
  const s = S.state;
  if (!s) return;
  const st = s.settings, fields = SET_FIELDS.map(([k, text, kind]) => [k, text, ...settingField(kind, st[k])]);
  const save = async () => {
    const body = {};
    for (const [k, , , get] of fields) { const v = get(); if (v !== (st[k] == null ? '' : st[k])) body[k] = v; }
    if (!Object.keys(body).length) return say('Nothing changed');
    const d = await api('/api/settings', body);
    S.state.settings = d.settings; // S.state may have been replaced by a poll meanwhile
    say('Settings saved');
    viewSettings();
  };
  $('#setForm').replaceChildren(...fields.map(([k, text, node]) => el(k === 'hiddenHomeSections' ? 'div' : 'label', { class: 'field' }, el('span', {}, text), node)),
    btn('Save settings', save));
  const w = s.winEngine || {};
  $('#engineInfo').textContent = `${w.primaryLabel || ''} · ffmpeg remux: ${w.ffmpegRemuxAvailable ? 'yes' : 'no'} · VLC: ${s.vlcAvailable ? 'yes' : 'no'} · version ${s.appVersion}`;
  weather(false).catch(report);
}

async function weather(force) {
  const w = await api('/api/weather' + (force ? '?force=1' : ''));
  $('#wxBody').replaceChildren(w.status !== 'ok' ? 'Weather is unavailable.' : el('div', {},
    el('b', {}, `${w.city}${w.country ? ', ' + w.country : ''}: ${Math.round(w.tempC)}°C, ${w.label}`),
    el('div', {}, `Feels like ${Math.round(w.feels)}°C · humidity ${w.humidity}% · wind ${Math.round(w.windKmh)} km/h`),
    el('div', {}, (w.days || []).map(x => `${x.date}: ${Math.round(x.lo)}–${Math.round(x.hi)}°C`).join(' · '))));
}

async function updateCheck() {
  const u = await api('/api/update-check');
  $('#updBody').replaceChildren(u.upToDate ? `Up to date (latest ${u.latestVersion || ''}).` : el('span', {}, `Version ${u.latestVersion} is available. `,
    u.downloadUrl ? btn('Download', async () => { await api('/api/open-browser', { url: u.downloadUrl }); say('Opened in your browser'); }) : null));
}

async function newsArticle(f) {
  const a = await api('/api/news-article' + qs({ url: f.elements.url.value.trim() }));
  const art = a.article || (Array.isArray(a.articles) && a.articles[0]) || a;
  const text = art.content || art.text || art.body || art.description || '';
  $('#newsBody').replaceChildren(art.title || text ? el('div', { dir: 'auto' }, el('h3', {}, art.title || ''), String(text).split(/\n+/).map(t => el('p', {}, t)))
    : el('pre', { class: 'small' }, JSON.stringify(a, null, 2)));
}

/* ---------- tabs and wiring ---------- */
const VIEWS = { home: viewHome, live: viewLive, movies: () => viewVod('movies'), series: () => viewVod('series'),
  multiview: viewMultiview, sports: () => {}, downloads: viewDownloads, settings: viewSettings };

function show(tab) {
  if (S.tab === 'multiview' && tab !== 'multiview') stopMv();
  S.tab = tab;
  closeDetail();
  document.querySelectorAll('#tabs button').forEach(b => b.classList.toggle('on', b.dataset.tab === tab));
  document.querySelectorAll('main > section').forEach(s => { s.hidden = s.id !== tab; });
  return run(VIEWS[tab])();
}

function reload() {
  if (S.detail) run(S.detail)();
  run(VIEWS[S.tab])();
}

function init() {
  document.querySelectorAll('#tabs button').forEach(b => b.addEventListener('click', () => show(b.dataset.tab)));
  document.querySelectorAll('#home [data-sub]').forEach(b => b.addEventListener('click', run(() => { H.sub = b.dataset.sub; return viewHome(); })));
  $('#homeSearch').addEventListener('submit', submit(f => { H.q = f.elements.q.value.trim(); H.sub = H.q ? 'search' : 'main'; return viewHome(); }));
  $('#stBtn').addEventListener('click', () => { $('#status').hidden = !$('#status').hidden; });
  $('#stDemo').addEventListener('click', run(async () => {
    const d = await api('/api/demo');
    if (!d.playlist) throw new Error('The demo playlist is not available');
    say('Demo playlist active: ' + d.playlist.name);
    await loadState();
  }));
  $('#stPairBtn').addEventListener('click', run(async () => { await api('/api/pair/refresh'); await loadState(); }));
  $('#stLink').addEventListener('submit', submit(async f => {
    const d = await api('/api/link-key', { key: f.elements.key.value.trim() });
    if (!d.ok) throw new Error(d.message || 'Invalid link key');
    say(d.message || 'Device linked');
    f.reset();
    await loadState();
  }));

  $('#livePl').addEventListener('change', run(e => { L.pl = e.target.value; L.cat = 'ALL'; return viewLive(); }));
  $('#live form').addEventListener('submit', submit(f => { L.q = f.elements.q.value.trim(); return viewLive(); }));
  $('#liveGrid').addEventListener('click', run(() => { L.grid = !L.grid; return viewLive(); }));
  for (const tab of ['movies', 'series']) {
    const sec = $('#' + tab), st = VOD[tab].st;
    sec.querySelector('form').addEventListener('submit', submit(f => { st.q = f.elements.q.value.trim(); return viewVod(tab); }));
    sec.querySelector('.bar').append(select(SORTS, st.sort, v => { st.sort = v; return viewVod(tab); }));
  }
  $('#mvClearAll').addEventListener('click', run(() => mvSet({ op: 'clear_all' })));
  $('#spForm').addEventListener('submit', submit(findSports));
  $('#dlRefresh').addEventListener('click', run(viewDownloads));
  $('#unhideAll').addEventListener('click', run(() => control({ op: 'unhide_all' })));
  $('#pinForm').addEventListener('submit', submit(async f => {
    await api('/api/pin', { oldPin: f.elements.oldPin.value, newPin: f.elements.newPin.value });
    say('PIN changed');
    f.reset();
  }));
  $('#wxRefresh').addEventListener('click', run(() => weather(true)));
  $('#updCheck').addEventListener('click', run(updateCheck));
  $('#newsForm').addEventListener('submit', submit(newsArticle));
  $('#introAudio').addEventListener('error', () => say('Intro audio is not available', true));

  const v = vid();
  v.addEventListener('timeupdate', () => { if (P.it && Date.now() - P.saved > 15000) { P.saved = Date.now(); saveProgress(); } });
  v.addEventListener('error', () => {
    if (!P.it) return;
    $('#pMsg').textContent = `Playback error (${v.error ? v.error.code : '?'}). This stream may not play in the page; try the native player or VLC.`;
  });
  $('#pClose').addEventListener('click', closePlayer);
  $('#pNative').addEventListener('click', run(nativePlay));
  $('#pVlc').addEventListener('click', run(async () => { if (P.it) { await api('/api/open-vlc', { url: absUrl(P.it.url) }); say('Sent to VLC'); } }));
  $('#pFs').addEventListener('click', run(toggleFullscreen));

  if (window.chrome && window.chrome.webview) {
    window.chrome.webview.addEventListener('message', e => {
      const m = typeof e.data === 'string' ? e.data : (e.data && (e.data.type || e.data.event)) || '';
      if (m === 'native-closed') { if (P.it) stopMain(); $('#player').hidden = true; reload(); }
      else if (m === 'turbo' && P.last) run(play)(P.last);
    });
  }

  loadState().then(() => show('home'));
  setInterval(loadState, 2000);
}

init();
