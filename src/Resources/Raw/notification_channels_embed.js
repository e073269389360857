// The notification channels page: the picker (state.options) or one channel's editor (state.editor).
// It talks to the app through https://app.notification.local/bridge?action=close | back |
// selectChannel&type= | save&payload= | saveComplete&payload= | openPlans, payloads being
// percent-encoded Base64 of UTF-8 JSON. With clientContext.canUseDirectRequests it saves the user
// settings itself (PUT User/settings) and reports saveComplete; otherwise, or when that fails, the
// app saves through save.
(function () {
  function decode(b64) { return JSON.parse(new TextDecoder().decode(Uint8Array.from(atob(b64), function (c) { return c.charCodeAt(0); }))); }
  function encode(value) {
    var bytes = new TextEncoder().encode(JSON.stringify(value)), text = '';
    for (var i = 0; i < bytes.length; i++) text += String.fromCharCode(bytes[i]);
    return encodeURIComponent(btoa(text));
  }
  function bridge(query) { location.href = 'https://app.notification.local/bridge?action=' + query; }
  function add(tag, props, parent) {
    var node = document.createElement(tag);
    for (var key in props) node[key] = props[key];
    (parent || main).appendChild(node);
    return node;
  }
  function byId(id) { return document.getElementById(id); }

  var state = {};
  try { state = decode('__NOTIFICATION_CHANNELS_STATE_BASE64__'); } catch (e) { }
  var strings = state.strings || {}, picker = state.picker || {}, editor = state.editor, context = state.clientContext || {};
  var main = byId('main');

  function showPrompt(prompt) {
    byId('promptEyebrow').textContent = prompt.eyebrow || '';
    byId('promptTitle').textContent = prompt.title || '';
    byId('promptMessage').textContent = prompt.message || '';
    byId('promptPrimary').textContent = prompt.primaryText || '';
    byId('promptSecondary').textContent = prompt.secondaryText || '';
    byId('prompt').style.display = 'flex';
  }
  window.showNotificationChannelPrivilegePromptFromBase64 = function (b64) { showPrompt(decode(b64)); };
  byId('promptPrimary').onclick = function () { bridge('openPlans'); };
  byId('promptSecondary').onclick = function () { byId('prompt').style.display = 'none'; };

  if (state.mode === 'detail' && editor) {
    byId('title').textContent = editor.name || '';
    byId('subtitle').textContent = editor.description || '';
    if (editor.icon) add('img', { src: editor.icon });
    if (editor.clientSideOnly) add('p', { className: 'muted', textContent: editor.clientSideOnlyNotice || '' });
    var enabledLabel = add('label', { textContent: ' ' + (editor.enableLabel || '') });
    var enabledBox = add('input', { type: 'checkbox', checked: !!editor.enabled }, enabledLabel);
    enabledLabel.insertBefore(enabledBox, enabledLabel.firstChild);
    var inputs = (editor.fields || []).map(function (field) {
      add('label', { textContent: field.label + (field.required ? ' · ' + (strings.proLabel || '') : '') });
      var input;
      if (field.inputType === 'choice') {
        input = add('select', {});
        (field.options || []).forEach(function (option) { add('option', { value: option.value, textContent: option.label }, input); });
      } else if (field.inputType === 'multiline') {
        input = add('textarea', { rows: 4 });
      } else {
        input = add('input', { type: { secret: 'password', number: 'number', toggle: 'checkbox' }[field.inputType] || 'text', placeholder: field.placeholder || '' });
      }
      if (field.inputType === 'toggle') input.checked = String(field.value).toLowerCase() === 'true';
      else input.value = field.value || '';
      if (field.hint) add('div', { className: 'muted', textContent: field.hint });
      return { field: field, input: input };
    });
    var actions = add('div', { className: 'actions' });
    add('button', { textContent: '‹', onclick: function () { bridge('back'); } }, actions);
    add('button', { textContent: editor.saveCaption || '', onclick: save }, actions);
  } else {
    byId('title').textContent = picker.pickerTitle || (state.header || {}).title || '';
    byId('subtitle').textContent = picker.pickerSubtitle || '';
    add('p', { className: 'muted', textContent: picker.pickerHint || '' });
    var grid = add('div', { className: 'grid' });
    (state.options || []).forEach(function (option) {
      var button = add('button', { className: option.enabled ? 'on' : '', onclick: function () { bridge('selectChannel&type=' + encodeURIComponent(option.type)); } }, grid);
      if (option.icon) add('img', { src: option.icon }, button);
      add('span', { textContent: option.name + (option.configured ? ' ✓' : '') }, button);
    });
    add('button', { textContent: picker.close || '', onclick: function () { bridge('close'); } }, add('div', { className: 'actions' }));
  }

  function save() {
    var request = { type: editor.type, enabled: enabledBox.checked, settings: {} };
    inputs.forEach(function (item) {
      request.settings[item.field.key] = item.field.inputType === 'toggle' ? String(item.input.checked) : item.input.value;
    });
    var missing = request.enabled && inputs.some(function (item) { return item.field.required && !request.settings[item.field.key].trim(); });
    var viaApp = function () { bridge('save&payload=' + encode(request)); };
    // The app shows the missing-field alert itself.
    if (!context.canUseDirectRequests || missing) return viaApp();

    var settings = context.settings || {};
    var channels = settings.notificationChannels = settings.notificationChannels || [];
    var existing = channels.filter(function (channel) { return channel.type === request.type; })[0];
    if (existing) {
      existing.enabled = request.enabled;
      existing.settings = Object.assign({}, existing.settings, request.settings);
    } else {
      channels.push({ id: '', type: request.type, enabled: request.enabled, settings: request.settings });
    }
    fetch(context.apiBaseUrl + '/User/settings', {
      method: 'PUT',
      headers: { 'Content-Type': 'application/json', 'Authorization': context.token },
      body: JSON.stringify(settings)
    }).then(function (response) { return response.json(); }).then(function (reply) {
      if (reply.success) return bridge('saveComplete&payload=' + encode(reply.data));
      if (/Following notification channels require Pro:/i.test(reply.message || '')) {
        return showPrompt({
          eyebrow: strings.privilegeEyebrow, title: strings.privilegeTitle,
          message: (strings.privilegeMessage || '').replace('{channel}', editor.name || ''),
          primaryText: strings.privilegePrimary, secondaryText: strings.privilegeSecondary
        });
      }
      viaApp();
    }).catch(viaApp);
  }
})();
