// AI provider form: AiAccessHtmlPage puts the state in (Base64 of UTF-8 JSON) and calls
// window.saveAiAccessProvider() from its Save button; the form goes back as a navigation to
// https://app.aiaccess.local/bridge?action=save&payload=... or ?action=delete&id=..., which the page cancels and runs.
(function () {
  var bridge = 'https://app.aiaccess.local/bridge';
  var bytes = Uint8Array.from(atob(window.aiAccessStateBase64), function (c) { return c.charCodeAt(0); });
  var state = JSON.parse(new TextDecoder().decode(bytes));
  var p = state.provider, labels = p.labels, holders = p.placeholders, values = p.values;

  function esc(s) {
    return String(s == null ? '' : s).replace(/&/g, '&amp;').replace(/</g, '&lt;').replace(/>/g, '&gt;').replace(/"/g, '&quot;');
  }

  function input(id, type) {
    return '<label for="' + id + '">' + esc(labels[id === 'displayName' ? 'name' : id]) + '</label>' +
      '<input id="' + id + '" type="' + type + '" value="' + esc(values[id]) + '" placeholder="' + esc(holders[id === 'displayName' ? 'name' : id]) + '">';
  }

  function area(id, label, hint, holder) {
    return '<label for="' + id + '">' + esc(labels[label]) + '</label><div class="muted">' + esc(labels[hint]) + '</div>' +
      '<textarea id="' + id + '" placeholder="' + esc(holders[holder]) + '">' + esc(values[id]) + '</textarea>';
  }

  var options = p.protocolOptions.map(function (o) {
    return '<option value="' + esc(o.value) + '"' + (o.value === values.protocol ? ' selected' : '') + '>' + esc(o.label) + '</option>';
  }).join('');

  document.getElementById('app').innerHTML =
    '<h1>' + esc(state.page.title) + '</h1><div class="muted">' + esc(state.page.subtitle) + '</div>' +
    '<div class="card"><div class="hero">' + (p.iconUrl ? '<img src="' + esc(p.iconUrl) + '" alt="">' : '') +
    '<div><strong>' + esc(labels.heroTitle) + ': ' + esc(p.name) + '</strong><div class="muted">' + esc(p.description) + '</div></div></div>' +
    '<p><span class="badge">' + esc(p.scopeBadge) + '</span> <span class="muted">' + esc(p.scopeHint) + '</span></p></div>' +
    '<div class="card">' + input('displayName', 'text') +
    '<label for="protocol">' + esc(labels.protocol) + '</label><select id="protocol">' + options + '</select>' +
    input('baseUrl', 'url') + input('apiKey', 'password') + input('model', 'text') +
    area('customPrompt', 'prompt', 'promptHint', 'prompt') + area('customConfigJson', 'customConfig', 'customConfigHint', 'customConfig') +
    '<label><input id="isCurrent" type="checkbox"' + (values.isCurrent ? ' checked' : '') + '> ' + esc(labels.currentChannel) + '</label>' +
    '<button type="button" id="save">' + esc(p.buttons.save) + '</button>' +
    (p.canDelete ? '<button type="button" class="danger" id="delete">' + esc(p.buttons.delete) + '</button>' : '') + '</div>';

  function val(id) { return document.getElementById(id).value; }

  window.saveAiAccessProvider = function () {
    var json = JSON.stringify({
      id: p.id, displayName: val('displayName'), protocol: val('protocol'), baseUrl: val('baseUrl'), apiKey: val('apiKey'),
      model: val('model'), customPrompt: val('customPrompt'), customConfigJson: val('customConfigJson'),
      isCurrent: document.getElementById('isCurrent').checked
    });
    var binary = '';
    new TextEncoder().encode(json).forEach(function (b) { binary += String.fromCharCode(b); });
    location.href = bridge + '?action=save&payload=' + encodeURIComponent(btoa(binary));
  };

  document.getElementById('save').onclick = window.saveAiAccessProvider;
  if (p.canDelete) {
    document.getElementById('delete').onclick = function () {
      if (confirm(p.deleteConfirm)) location.href = bridge + '?action=delete&id=' + encodeURIComponent(p.id);
    };
  }
})();
