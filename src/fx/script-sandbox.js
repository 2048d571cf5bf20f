// Agent FX script sandbox. AgentScriptCore puts the script's source (a JSON string) in place of
// __PELDERA_SOURCE__ and evaluates this file: the value is a function that runs the script's top level
// once and hands back the runner. runner(input, mode) takes one frame's JSON: a full payload (with
// "keys") is kept as the layout, a light one is laid over the kept layout. mode 2 only takes the layout
// and answers "[]"; on the first frame (mode true) the script's optional setup(c) runs once; then its
// render(c, o) paints each key with o.set(i, r, g, b), channels
// 0..1, and the answer is a JSON array of bytes, three per key (twice over for dual-LED frames, upper
// points first). A script that throws answers {"error":2}, bad input {"error":1}.
(function (source) {
  'use strict';
  var build = new Function('"use strict";\n' + source + '\n;return [typeof render === "function" ? render : null, typeof setup === "function" ? setup : null];');
  return function () {
    var made = build(), render = made[0], setup = made[1];
    if (typeof render !== 'function') throw new Error('render(c, o) is missing');
    var layout = null;
    function channel(v) {
      v = +v;
      return v > 0 ? (v < 1 ? Math.round(v * 255) : 255) : 0;
    }
    function paint(c, keys, out) {
      var base = out.length, n = keys.length;
      for (var i = 0; i < n * 3; i++) out.push(0);
      var o = {
        length: n,
        set: function (i, r, g, b) {
          i = i | 0;
          if (i < 0 || i >= n) return;
          out[base + i * 3] = channel(r); out[base + i * 3 + 1] = channel(g); out[base + i * 3 + 2] = channel(b);
        }
      };
      render(c, o);
    }
    return function (input, mode) {
      var c;
      try { c = JSON.parse(input); } catch (e) { return '{"error":1}'; }
      if (c === null || typeof c !== 'object') return '{"error":1}';
      if (Array.isArray(c.keys)) layout = c;
      else if (layout === null) return '{"error":1}';
      else for (var name in layout) if (!(name in c)) c[name] = layout[name];
      if (mode === 2) return '[]';
      var out = [];
      try {
        if (mode === true && setup) { setup(c); setup = null; }
        if (c.dualFrames) {
          var keys = c.keys;
          ['upper', 'lower'].forEach(function (half) {
            c.keys = keys.map(function (k) {
              var p = Object.assign({}, k), at = k[half] || k;
              p.x = at.x; p.y = at.y;
              return p;
            });
            c.ledLower = half === 'lower';
            paint(c, c.keys, out);
          });
          c.keys = keys;
        } else paint(c, c.keys, out);
      } catch (e) {
        return '{"error":2}';
      }
      return JSON.stringify(out);
    };
  };
})(__PELDERA_SOURCE__)
