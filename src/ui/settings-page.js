'use strict';
// The lighting window's settings panel, loaded by index.html (served as "ui.settings-page.js"); it uses the page's
// $, on(t, fn) and post(m), and renders into #settingsPanel.
// == settings ==
