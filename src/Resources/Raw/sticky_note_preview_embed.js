// A note's preview window: shows the state { Theme, Note { Title, DateLabel, UpdatedLabel, ContentHtml } }.
(function () {
  var state = {};
  try {
    state = JSON.parse(new TextDecoder().decode(Uint8Array.from(atob('__STICKY_NOTE_PREVIEW_STATE_BASE64__'), function (c) { return c.charCodeAt(0); })));
  } catch (e) {
  }
  var note = state.Note || {};
  var vars = (state.Theme && state.Theme.Variables) || {};
  for (var key in vars) if (vars[key]) document.documentElement.style.setProperty('--' + key, vars[key]);
  document.title = note.Title || '';
  document.getElementById('title').textContent = note.Title || '';
  document.getElementById('meta').textContent = [note.DateLabel, note.UpdatedLabel].filter(Boolean).join(' · ');
  document.getElementById('content').innerHTML = note.ContentHtml || '';
})();
