'use strict';
// The lighting window's settings panel, loaded by index.html (served as "ui.settings-page.js"); it uses the page's
// $, on(t, fn) and post(m), and renders into #settingsPanel.
// == settings ==
(() => {
  // Labels are Chinese and go through the table the host injects (L10n.PageScript), like the host's own strings.
  const T = s => (window.__I18N || {})[s] || s;
  const el = (tag, props, ...kids) => { const e = Object.assign(document.createElement(tag), props); e.append(...kids.flat(Infinity).filter(k => k != null && k !== false && k !== '')); return e; };
  const row = (...kids) => el('div', { className: 'row' }, ...kids);
  const note = (s, bad) => s ? el('div', { className: bad ? 'spNote bad' : 'spNote', textContent: s }) : null;
  const btn = (label, fn) => el('button', { textContent: T(label), onclick: fn });
  const check = (label, v, fn) => { const i = el('input', { type: 'checkbox', checked: !!v }); i.onchange = () => fn(i.checked, i); return el('label', {}, i, ' ' + T(label)); };
  const num = x => String(Math.round(x * 100) / 100);
  const range = (label, v, min, max, step, fn) => {
    const i = el('input', { type: 'range', min, max, step, value: v }), out = el('span', { textContent: num(v) });
    i.oninput = () => out.textContent = num(+i.value); i.onchange = () => fn(+i.value);
    return el('label', {}, T(label) + ' ', i, ' ', out);
  };
  const pick = (label, v, opts, fn) => {
    const s = el('select', {}, opts.map(([o, t]) => el('option', { value: o, textContent: t })));
    s.value = v == null ? '' : String(v); s.onchange = () => fn(s.value);
    return el('label', {}, T(label) + ' ', s);
  };
  const color = (label, v, fn) => {
    const i = el('input', { type: 'color', value: /^#[0-9a-f]{6}$/i.test(v || '') ? v.toLowerCase() : '#ffffff' });
    i.onchange = () => fn(i.value.toUpperCase()); return el('label', {}, T(label) + ' ', i);
  };
  const field = (label, v, fn, size) => { const i = el('input', { value: v || '', size: size || 24 }); return el('label', {}, T(label) + ' ', i, ' ', btn('设定', () => fn(i.value.trim()))); };
  // One control of a message that carries the whole group's fields (musBg, autoBg, iteLightbar, k99sideSet).
  const joint = (t, c) => k => v => { c[k] = v; post({ t, ...c }); };

  document.head.append(el('style', { textContent: '#settingsPanel fieldset{border:1px solid #333;border-radius:4px;margin:6px 0;padding:4px 8px}'
    + '#settingsPanel legend{color:#aaa}#settingsPanel .row{margin:4px 0}#settingsPanel .spNote{color:#999;font-size:12px;white-space:pre-wrap}'
    + '#settingsPanel .bad{color:#f06262}#settingsPanel input,#settingsPanel select{background:#15161a;color:#ddd;border:1px solid #444}' }));
  const box = {}, sig = {}, live = {};
  [['music', '音乐'], ['screen', '屏幕'], ['game', '游戏联动'], ['knobs', '旋钮'], ['board', '这块键盘'], ['device', '键盘里存的设置'], ['wb', '白平衡'], ['system', '打字与系统']]
    .forEach(([k, title]) => $('settingsPanel').append(el('fieldset', { hidden: true }, el('legend', { textContent: T(title) }), box[k] = el('div'))));
  // Rebuilds a section when its data changed; a slider or text box in use keeps its section until it loses focus.
  function show(k, data, build) {
    const b = box[k], s = JSON.stringify(data), a = document.activeElement;
    if (s === sig[k]) return;
    if (b.contains(a) && a.tagName === 'INPUT' && a.type !== 'checkbox') { b.onfocusout = () => setTimeout(() => { b.onfocusout = null; show(k, data, build); }); return; }
    sig[k] = s; b.replaceChildren(...[build(data)].flat(Infinity).filter(Boolean));
    b.parentNode.hidden = !b.childElementCount;
  }

  // What the host pushed last: settings.s (also in init), init's own fields, the effect rows of groups, and the rest.
  let S = null, I = {}, rows = [], game = null, mouse = null, proOk = false, k99, edges, matrixMsg = null, ask = null, gameMsg = null, apps = [], fpsPanel = false;
  const sub = (...ks) => Object.fromEntries(ks.map(k => [k, S[k]]));
  const effects = pred => [...new Map(rows.filter(pred).map(r => [r.id, r.title])).entries()];
  function render() { if (!S) return; music(); show('screen', 0, () => row(btn('选择屏幕取色区域…', () => post({ t: 'screenPick' })))); gameSec(); board(); wb(); system(); }

  const styles = [['soft', '柔和'], ['std', '标准'], ['strong', '强烈'], ['custom', '自定义']].map(([v, t]) => [v, T(t)]);
  const tune = [['低音', 0, 2], ['中音', 0, 2], ['高音', 0, 2], ['起伏', .5, 2], ['上升', .5, 2], ['回落', .5, 2], ['鼓点', .5, 2]];
  function music() {
    const fx = effects(r => r.music && r.id.startsWith('r:'));
    show('music', { s: sub('musFollow', 'musBright', 'musSat', 'musicEase', 'musicStyle', 'styleBase', 'styleVals', 'styleShow', 'musBg', 'autoBg',
      'autoMusic', 'autoFx', 'autoCombo', 'autoCombos', 'autoBack', 'autoFade', 'onlyApps', 'apps'), fx, apps }, () => {
      const bg = { ...S.musBg }, ab = { ...S.autoBg }, vals = S.styleVals, custom = () => post({ t: 'musicCustom', base: S.styleBase, vals });
      return [
        row(check('音乐灯效的亮度和饱和度跟随主滑块', S.musFollow, v => post({ t: 'musFollow', v })),
          !S.musFollow && [range('亮度', S.musBright, .05, 2, .05, v => post({ t: 'musBright', v })), range('饱和度', S.musSat, 0, 1, .05, v => post({ t: 'musSat', v }))]),
        row(range('缓动', S.musicEase, 0, 1, .05, v => post({ t: 'musicEase', v })),
          pick('律动风格', S.musicStyle, styles, v => { S.musicStyle = v; post({ t: 'musicStyle', v }); music(); })),
        S.musicStyle === 'custom' && [
          row(pick('基于', S.styleBase, styles.slice(0, 3), v => { S.styleBase = v; custom(); music(); }),
            tune.map(([n, lo, hi], i) => range(n, vals[i], lo, hi, .05, v => { vals[i] = v; custom(); }))),
          note(S.styleShow[S.styleBase] && S.styleShow[S.styleBase].note)],
        row(check('音乐灯效底色', bg.on, joint('musBg', bg)('on')), color('颜色', bg.color, joint('musBg', bg)('color')),
          range('亮度', bg.level, .05, 1, .05, joint('musBg', bg)('level')), range('饱和度', bg.sat, 0, 1, .05, joint('musBg', bg)('sat'))),
        row(check('放音乐时自动切到音乐灯效', S.autoMusic, v => post({ t: 'autoMusic', v })),
          pick('切到', S.autoCombo ? '组合:' + S.autoCombo : S.autoFx, [['', '—'], ...S.autoCombos.map(n => ['组合:' + n, T('组合') + ' · ' + n]), ...fx], id => post({ t: 'autoFx', id })),
          pick('停歌后切回（秒）', S.autoBack, (I.backChoices || []).map(x => [x, x]), v => post({ t: 'autoBack', v: +v })),
          pick('渐变（秒）', S.autoFade, (I.fadeChoices || []).map(x => [x, x]), v => post({ t: 'autoFade', v: +v }))),
        row(check('自动切换时的底色', ab.on, joint('autoBg', ab)('on')), color('颜色', ab.color, joint('autoBg', ab)('color')),
          range('亮度', ab.level, .05, 1, .05, joint('autoBg', ab)('level'))),
        row(field('声音设备（output:… 或 input:…，留空 = 系统默认）', '', v => post({ t: 'audioDevice', v }))),
        row(check('只跟随勾选的软件', S.onlyApps, v => post({ t: 'onlyApps', v })), btn('列出正在运行的软件', () => post({ t: 'apps' }))),
        row([...new Set([...S.apps, ...apps.map(a => a.id)])].map(id => {
          const a = apps.find(x => x.id === id);
          return check((a && a.name || id) + (a && a.now ? ' ♪' : ''), S.apps.includes(id), on => post({ t: 'app', id, on }));
        })),
      ];
    });
  }

  const cs = { connected: '已连接', nogame: '没找到游戏', installed: '已安装', other: '有同名的别的文件', none: '未安装' };
  const games = [['cs2', 'CS2'], ['lol', T('英雄联盟')], ['truck', T('卡车模拟')]];
  function gameSec() {
    const g = game; if (!g) return;
    show('game', { g: [g.on, g.lolOn, g.truckOn, g.simGame, !!g.simming, g.pro, g.fx], eco: [S.gameEco, S.gameEcoFps], ask, gameMsg }, () => [
      row(check('游戏联动', g.on, v => post({ t: 'gameOn', v })), check('英雄联盟', g.lolOn, v => post({ t: 'gameLol', v })), check('卡车模拟', g.truckOn, v => post({ t: 'gameTruck', v }))),
      live.game = note(' '),
      games.map(([k, n]) => row(el('b', { textContent: n }), g.fx.filter(x => x.group === k).map(x => check(T(x.label) + (x.pro && !g.pro ? ' · Pro' : ''), x.on, (v, i) => {
        if (!x.pro || g.pro) return post({ t: 'gameFx', k: x.key, v });
        i.checked = !v; post({ t: 'gameFxLocked', label: x.label });
      })))),
      row(pick('模拟一局', g.simGame, games, v => post({ t: 'gameSim', g: v })), btn(g.simming ? '停止模拟' : '开始模拟', () => post({ t: 'gameSim', go: !g.simming }))),
      row(btn('安装到 CS2…', () => post({ t: 'gameAsk' })), btn('从 CS2 移除', () => post({ t: 'gameRemove' })),
        btn('安装卡车插件', () => post({ t: 'truckInstall' })), btn('移除卡车插件', () => post({ t: 'truckRemove' }))),
      ask && (ask.err ? note(T(ask.err), true) : row(note(T('写入') + ' ' + ask.path), btn('确定安装', () => post({ t: 'gameInstall' })), btn('取消', () => { ask = null; gameSec(); }))),
      gameMsg && note(gameMsg.title + '\n' + gameMsg.text, !gameMsg.ok),
      row(check('全屏游戏时降低灯效占用', S.gameEco, v => post({ t: 'gameEco', v })), check('游戏时也降帧率', S.gameEcoFps, v => post({ t: 'gameEcoFps', v }))),
    ]);
    live.game.textContent = 'CS2: ' + T(cs[g.status] || g.status) + (g.inGame ? ' · ' + T('对局中') : '') + ' · ' + T('英雄联盟') + ': ' + T(g.lolConnected ? '已连接' : '未连接')
      + ' · ' + T('卡车模拟') + ': ' + T(cs[g.truckStatus] || g.truckStatus) + (g.truckWhere ? ' (' + g.truckWhere + ')' : '') + (g.truckInGame ? ' · ' + g.truckGame : '')
      + (g.simming ? ' · ' + T('模拟中') + ' ' + g.simLeft + ' s' : '');
  }

  function knobSec(k) {
    const acts = k.acts.map(a => [a.v, (a.g ? T(a.g) + ' · ' : '') + a.t]);
    return [
      !k.present && note(T('没有连接 GK104 PRO')),
      k.rec && row(note(T('正在录') + ' · ' + T('旋钮') + ' ' + k.rec.knob + (k.rec.macro ? ' · ' + k.rec.steps + ' ' + T('步') : '')), btn('取消', () => post({ t: 'knobRecCancel' }))),
      k.learn && row(note(T(k.learn.prompt) + ' · ' + k.learn.secs + ' s'), btn('取消识别', () => post({ t: 'knobLearnCancel' }))),
      k.rows.map(r => row(el('b', { textContent: T('旋钮') + ' ' + r.knob }), r.edges.map(e => pick(e.t === 'cw' ? '右转' : '左转', e.ok,
        e.ok === 'cur' ? [['cur', e.text], ...acts] : acts, v => post(v.startsWith('rec:') ? { t: 'knobRec', knob: r.knob, edge: e.t, mode: v.slice(4) }
          : v === 'pick:app' ? { t: 'knobPick', knob: r.knob, edge: e.t } : { t: 'knobAct', knob: r.knob, edge: e.t, v }))),
        btn('识别', () => post({ t: 'knobLearn', knob: r.knob })))),
    ];
  }

  const bootWhen = [['onPlug', '插上键盘'], ['onLaunch', '启动软件'], ['onWake', '唤醒'], ['onResume', '恢复使用'], ['onStop', '锁屏 / 睡眠时收尾']];
  const bootStyles = ['光波扫过', '中心绽放', '星辰点亮', '双翼合拢', '雷达扫描', '水位上升', '心跳脉冲'];
  const matrixNames = '溯光 输入 律动 - 狐狸 烟花 闪烁 月亮 乱码 很酷 微笑 大哭 搞怪 惊讶 箭头 斜眼 cd 弹球'.split(' ');
  function board() {
    const ambient = effects(r => r.kind === 'ambient').map(([id, title]) => [id.slice(2), title]);
    show('board', { s: sub('boot', 'dk68Display', 'g515Iso', 'logiJis', 'k99Dither', 'ledBlend', 'lampUp', 'lampDn', 'ambientControl', 'ambientNative', 'heroAirLightbox',
      'heroAirLightboxNative', 'sideFollow', 'stripBright', 'strips', 'zoneUi', 'made84SideTest', 'made84SideAvailable', 'made84SideFollow', 'hiveOverallSupported',
      'hiveOverallMode', 'hiveOverallProfile', 'hiveOverallActual', 'hiveOverallNote', 'iteLightbar', 'matrix', 'matrixText', 'matrixTextFollow', 'matrixNow', 'nanoSpare'),
    side: I.side != null, k99side: I.k99side, k99sideInfo: I.k99sideInfo, k99, edges: !!edges, matrixMsg, mouse: mouse && [mouse.mouse, mouse.follow], ambient, proOk }, () => {
      const b = S.boot, flag = (k, t, label) => S[k] != null && check(label, S[k], v => post({ t, v })), st = S.strips, ite = { ...S.iteLightbar };
      return [
        row(check('开机动画', b.on, v => post({ t: 'bootAnim', on: v })), pick('样式', b.style, bootStyles.map((n, i) => [i, T(n)]), v => post({ t: 'bootAnim', style: +v })),
          pick('Agent 灯效' + (b.agentPro ? ' · Pro' : ''), b.agent, [['', T('不用')], ...b.agents.map(a => [a.id, a.name])], v => post({ t: 'bootAnim', agent: v }))),
        row(bootWhen.map(([k, l]) => check(l, b[k], v => post({ t: 'bootAnim', [k]: v })))),
        row(flag('dk68Display', 'gk102Display', '显示为黑吉蛇 DK68'), flag('g515Iso', 'g515Iso', 'ISO 布局'), flag('logiJis', 'logiJis', 'JIS 布局'), flag('k99Dither', 'k99Dither', '抖动过渡'),
          flag('ledBlend', 'ledBlend', '帧间混合'), flag('lampUp', 'lampUp', '上氛围灯'), flag('lampDn', 'lampDn', '下氛围灯'),
          S.ambientControl && check('灯带用键盘自带灯效', S.ambientNative, v => post({ t: 'ambientNative', v })),
          S.heroAirLightbox && check('灯箱用键盘自带灯效', S.heroAirLightboxNative, v => post({ t: 'heroAirLightboxNative', v })),
          I.side != null && check('侧灯跟随灯效', S.sideFollow, v => post({ t: 'sideFollow', v })),
          mouse && mouse.mouse && check('鼠标跟随键盘灯效', mouse.follow, v => post({ t: 'mouseFollow', v }))),
        mouse && mouse.mouse && (live.mouse = note(' ')),
        S.stripBright != null && row(range('侧灯亮度', S.stripBright, 0, 2, .05, v => post({ t: 'stripBright', v }))),
        st && [(st.notes || []).map(n => note(n)),
          row(check('流光 / 彩虹循环播放', st.loop, v => post({ t: 'stripLoop', v })), !st.noKeys && check('按键灯', st.keys, v => post({ t: 'stripKeys', v }))),
          st.pro && row(range('按键灯速度', st.keysSpeed, .25, 3, .05, v => post({ t: 'stripKeysSpeed', v })),
            range('按键灯亮度', st.keysBright, 0, 1, .05, v => post({ t: 'stripKeysLevel', bright: st.keysBright = v, sat: st.keysSat })),
            range('按键灯饱和度', st.keysSat, 0, 1, .05, v => post({ t: 'stripKeysLevel', bright: st.keysBright, sat: st.keysSat = v }))),
          st.zones.map(z => zone(z, st, S.zoneUi && S.zoneUi.fx ? S.zoneUi.fx.map(n => [n, T(n)]) : ambient))],
        S.made84SideTest && row(note(T(edges ? '灯位已识别' : '灯位尚未识别')), S.made84SideAvailable && [btn('侧灯测试', () => post({ t: 'made84SideTest' })), btn('侧灯试亮', () => post({ t: 'made84SideTrial' })),
          check('侧灯跟随灯效', S.made84SideFollow, v => post({ t: 'made84SideFollow', v }))]),
        S.hiveOverallSupported && [row(pick('Hive 配置', S.hiveOverallProfile, [0, 1, 2, 3].map(i => [i, i + 1]), v => post({ t: 'hiveOverallProfile', profile: +v })),
          pick('整体灯', S.hiveOverallMode, [['auto', T('自动')], ['on', T('开')], ['off', T('关')]], v => post({ t: 'hiveOverallMode', v, profile: S.hiveOverallProfile })),
          btn('读取', () => post({ t: 'hiveOverallRead', profile: S.hiveOverallProfile })),
          note(T('键盘上现在') + ': ' + T(S.hiveOverallActual == null ? '未读取' : S.hiveOverallActual ? '开' : '关'))), note(S.hiveOverallNote)],
        I.k99sideInfo && note(T('侧灯要用数据线连着键盘才能设置')),
        I.k99side && [row(btn('读取侧灯', () => post({ t: 'k99sideLoad' })), k99 === null && note(T('正在读取…'))),
          k99 && [row(check('播放灯效时关掉灯条，停止后恢复', k99.off, v => post({ t: 'k99sideOff', v }))), note(k99.err && T(k99.err), true), k99.bars.map(bar => {
            const c = { bar: bar.id, mode: bar.follow ? -1 : bar.mode == null ? 0 : bar.mode, color: bar.color || '#FFFFFF', bright: bar.bright == null ? 100 : bar.bright,
              speed: bar.speed == null ? 2 : bar.speed, rainbow: !!bar.rainbow }, set = joint('k99sideSet', c);
            return row(el('b', { textContent: T(bar.title) }), pick('模式', c.mode, [...(k99.fw ? [[-1, T('跟随主灯效')]] : []), ...bar.modes.map((m, i) => [i, T(m)])], v => set('mode')(+v)),
              color('颜色', c.color, set('color')), range('亮度', c.bright, 0, 100, 1, set('bright')), range('速度', c.speed, 0, 4, 1, set('speed')), check('彩色', c.rainbow, set('rainbow')));
          })]],
        S.iteLightbar && row(el('b', { textContent: T('灯条') }),
          pick('模式', ite.mode, [['follow', '跟随灯效'], ['solid', '单色'], ['breathe', '呼吸'], ['rainbow', '彩虹'], ['shimmer', '闪烁']].map(([v, t]) => [v, T(t)]),
            joint('iteLightbar', ite)('mode')),
          color('颜色', ite.color, joint('iteLightbar', ite)('color')), range('亮度', ite.bright, 0, 100, 1, joint('iteLightbar', ite)('bright')),
          range('速度', ite.speed, .25, 3, .05, joint('iteLightbar', ite)('speed'))),
        S.matrix != null && [row(pick('点阵屏', S.matrix, [...matrixNames.map((n, i) => n !== '-' && ['preset:' + i, T('键盘自带') + ' · ' + T(n)]).filter(Boolean),
          ['clock', T('时钟')], ['text', T('文字')], ['nowPlaying', T('正在播放')], ['sysInfo', T('系统信息')], ['restore', T('恢复成原来的')]],
          v => post({ t: 'matrix', v })), note(S.matrixNow)),
          row(field('文字', S.matrixText, v => post({ t: 'matrixText', v })), check('文字跟随灯效颜色', S.matrixTextFollow, v => post({ t: 'matrixTextFollow', v }))),
          matrixMsg && note(matrixMsg.text, !matrixMsg.ok)],
        S.nanoSpare != null && row(field('备用灯测试色（RRGGBB，留空 = 关）', S.nanoSpare, v => post({ t: 'nanoSpare', v }), 8)),
      ];
    });
    if (live.mouse && mouse) live.mouse.textContent = T(mouse.status) + (mouse.kind ? ' · ' + mouse.kind : '');
  }
  // One strip zone: the strip message carries every field of the zone, and osd names the slider just moved.
  // A locked effect (the zone's own when fxLocked; an Agent effect without Pro or trial, as HiveStrip.FxLocked) posts zoneLocked instead.
  function zone(z, st, fxs) {
    const c = { id: z.id, mode: z.mode, color: z.color, color2: z.color2, bright: z.bright, speed: z.speed, rev: z.rev, rainbow: z.rainbow, soft: z.soft, sat: z.sat, fx: z.fx, fxSpeed: z.fxSpeed };
    const locked = n => n === z.fx ? z.fxLocked : n.startsWith('Agent:') && !proOk;
    const set = k => v => {
      const fx = k === 'fx' ? v : k === 'mode' && v === 'fx' ? z.fx : null;
      if (fx != null && locked(fx)) { post({ t: 'zoneLocked', v: (all.find(([n]) => n === fx) || [fx, fx])[1] }); sig.board = null; return board(); }
      c[k] = z[k] = v; post({ t: 'strip', ...c, osd: k }); if (k === 'mode') board();
    };
    const all = fxs.some(([n]) => n === z.fx) ? fxs : [[z.fx, z.fxTitle], ...fxs];
    fxs = all.map(([n, t]) => [n, locked(n) ? t + ' · Pro' : t]);
    return row(el('b', { textContent: T(z.name) }), pick('模式', z.mode, st.modes.map((m, i) => [m, T(st.titles[i])]), set('mode')), color('颜色', z.color, set('color')),
      z.mode === 'gradient' && color('颜色 2', z.color2, set('color2')), z.mode === 'fx' && [pick('灯效', z.fx, fxs, set('fx')), range('灯效速度', z.fxSpeed, .25, 3, .05, set('fxSpeed'))],
      range('亮度', z.bright, 0, 1, .05, set('bright')), range('速度', z.speed, .25, 3, .05, set('speed')), st.pro && range('饱和度', z.sat, 0, 1, .05, set('sat')),
      check('反向', z.rev, set('rev')), check('彩虹', z.rainbow, set('rainbow')), check('柔和', z.soft, set('soft')));
  }

  function deviceSec(d) {
    return d.available && [row(btn('读取键盘里的设置', () => post({ t: 'deviceSettingsRead' })), note(d.text)), d.rows.map(r => {
      const p = pick(r.title, r.value, r.options.map(o => [o.value, o.title]), v => post({ t: 'deviceSettingsWrite', id: r.id, value: +v }));
      p.lastChild.disabled = !!r.reason; return row(p, note(r.reason));
    })];
  }

  function wb() {
    show('wb', sub('wb', 'wbDef', 'wbVivid', 'wbLow', 'wbLowDef', 'wbTest', 'wbTestC'), s => {
      const v = s.wb.slice(), c = s.wbTestC;
      return [
        row(['红', '绿', '蓝'].map((n, i) => range(n, v[i], 0, 100, 1, x => { v[i] = x; post({ t: 'wb', v }); })),
          btn('恢复默认', () => { post({ t: 'wb', v: s.wbDef }); S.wb = s.wbDef; wb(); })),
        row(range('鲜艳', s.wbVivid, 0, 100, 1, v => post({ t: 'wbVivid', v })), check('低亮度校正' + (s.wbLowDef ? ' · ' + T('默认开') : ''), s.wbLow, v => post({ t: 'wbLow', v }))),
        row(check('测试色', s.wbTest, v => post({ t: 'wbTest', v, c })),
          pick('颜色', c, ['白', '红', '绿', '蓝', '黄', '品红'].map((n, i) => [i, T(n)]), x => { post({ t: 'wbTest', v: true, c: +x }); S.wbTest = true; S.wbTestC = +x; wb(); })),
      ];
    });
  }

  function system() {
    show('system', sub('debounce', 'typingYield', 'osdOn', 'osdColor', 'lockLed', 'hubYield', 'taskbarText', 'showFps', 'fpsCap', 'fpsCaps', 'fpsCapDef'), s => [
      row(check('按键防抖', s.debounce.enabled, v => post({ t: 'debounce', v })), range('防抖时间（毫秒）', s.debounce.ms, 10, 80, 1, v => post({ t: 'debounceMs', v })),
        note(s.debounce.waiting && T(s.debounce.waiting))),
      row(check('打字时让路', s.typingYield, v => post({ t: 'typingYield', v })), s.lockLed != null && check('锁定键亮白', s.lockLed, v => post({ t: 'lockLed', v })),
        s.hubYield != null && check('厂商驱动在写时让出来', s.hubYield, v => post({ t: 'hubYield', v }))),
      row(check('调节时在键盘上显示刻度', s.osdOn, v => post({ t: 'osdOn', v })), color('刻度颜色', s.osdColor, v => post({ t: 'osdColor', v })),
        check('任务栏显示电量', s.taskbarText, v => post({ t: 'taskbarText', v }))),
      row(check('显示帧率', s.showFps, v => post({ t: 'showFps', v })), check('帧率详情', fpsPanel, v => post({ t: 'fpsPanel', v: fpsPanel = v })),
        pick('帧率上限', s.fpsCap, s.fpsCaps.map(c => [c, (c ? c + ' fps' : T('不限')) + (c === s.fpsCapDef ? ' · ' + T('默认') : '')]), v => post({ t: 'fpsCap', v: +v })),
        btn('复制帧率诊断', () => post({ t: 'fpsCopy' }))),
      live.fps = note(' '),
    ]);
  }
  const fpsText = f => f.fps + ' fps · ' + T('平均') + ' ' + num(f.avg) + ' ms · ' + T('最长') + ' ' + num(f.max) + ' ms'
    + (f.stop ? ' · ' + T({ idle: '闲置', sleep: '休眠', stall: '发送卡住' }[f.stop] || f.stop) : '') + (f.low ? ' · ' + T('偏低') : '')
    + (f.ev || []).map(e => '\n' + e.at + ' ' + T(e.c) + (e.d != null ? ' ' + num(e.d) + ' s' : '') + (e.n > 1 ? ' ×' + e.n : '')).join('');

  const flat = gs => (gs || []).flatMap(g => g.rows || []);
  on('init', m => { I = m; S = m.s; rows = flat(m.groups); render(); });
  on('settings', m => { S = m.s; render(); });
  on('groups', m => { rows = flat(m.groups); if (S) { music(); board(); } });
  on('amTargets', m => { if (S) { S.autoCombo = m.combo; S.autoCombos = m.combos; music(); } });
  on('trayBattery', m => { if (S) { S.taskbarText = m.text; system(); } });
  on('apps', m => { apps = m.v; if (S) music(); });
  on('state', m => {
    game = m.game; if (m.st) { mouse = m.st.mouse; proOk = m.st.pro.unlocked || m.st.pro.trialLeft > 0; } if (!S) return;
    gameSec(); if (m.st) board(); if (m.fps && live.fps) live.fps.textContent = fpsText(m.fps);
  });
  on('gameAsk', m => { ask = m; gameMsg = null; gameSec(); });
  on('gameMsg', m => { gameMsg = m; ask = null; gameSec(); });
  on('knobs', m => show('knobs', m, knobSec));
  on('k99side', m => { k99 = m.s; if (S) board(); });
  on('made84Layout', m => { edges = m.edges; if (S) board(); });
  on('matrixStatus', m => { matrixMsg = m; if (S) board(); });
  on('deviceSettings', m => show('device', m, deviceSec));
})();
