// Community post editor: renders { strings, editPostId, bootstrap, client } (base64 UTF-8 JSON,
// embedded or pushed through renderCommunityPostPublishFromBase64), keeps what the user typed across
// renders, and hands it to CommunityPostPublishPage through getCommunityPostPublishStateJson.
// Bridge: https://app.communitypublish.local/bridge?action=publish | pickImage | refresh
(function () {
  var state = null;
  var draft = null;
  var app = document.getElementById('app');
  var loading = document.getElementById('loadingLayer');

  function decode(b64) {
    var bin = atob(b64), bytes = new Uint8Array(bin.length);
    for (var i = 0; i < bin.length; i++) bytes[i] = bin.charCodeAt(i);
    return JSON.parse(new TextDecoder().decode(bytes));
  }

  function encode(value) {
    var bin = '';
    new TextEncoder().encode(JSON.stringify(value)).forEach(function (b) { bin += String.fromCharCode(b); });
    return btoa(bin);
  }

  function esc(value) {
    return String(value == null ? '' : value).replace(/[&<>"']/g, function (c) { return '&#' + c.charCodeAt(0) + ';'; });
  }

  // Stored HTML goes into the editor without scripts, frames or event attributes.
  function safeHtml(html) {
    var template = document.createElement('template');
    template.innerHTML = html || '';
    template.content.querySelectorAll('script,iframe,object,embed').forEach(function (n) { n.remove(); });
    template.content.querySelectorAll('*').forEach(function (n) {
      Array.prototype.slice.call(n.attributes).forEach(function (a) {
        if (/^on/i.test(a.name) || /^\s*javascript:/i.test(a.value)) n.removeAttribute(a.name);
      });
    });
    return template.innerHTML;
  }

  function readForm() {
    var title = document.getElementById('title'), category = document.getElementById('category');
    if (!title) return null;
    return { categoryId: category ? Number(category.value) || 0 : 0, title: title.value, contentHtml: document.getElementById('content').innerHTML };
  }

  function render() {
    if (!state) return;
    var s = state.strings || {}, bootstrap = state.bootstrap || {}, editId = state.editPostId || 0;
    var management = bootstrap.management || {};
    var post = editId ? (bootstrap.posts || []).concat(management.posts || []).filter(function (p) { return p.id === editId; })[0] : null;
    if (editId ? !(post && post.canEdit) : !(bootstrap.profile && bootstrap.profile.canCreatePost)) {
      app.innerHTML = '<div class="card"><h3>' + esc(s.noPermissionTitle) + '</h3><div class="meta">' + esc(s.noPermissionMessage) + '</div></div>';
      return;
    }

    // The edited post keeps its category even when that one is no longer offered.
    var categories = (bootstrap.categories || []).filter(function (c) { return c.isEnabled; });
    if (post && !categories.some(function (c) { return c.id === post.categoryId; })) {
      categories.unshift((management.categories || []).filter(function (c) { return c.id === post.categoryId; })[0] || { id: post.categoryId, name: post.categoryName });
    }

    var typed = readForm();
    if (!draft || draft.editPostId !== editId) {
      draft = { editPostId: editId, categoryId: post ? post.categoryId : (categories[0] || {}).id || 0, title: post ? post.title : '', contentHtml: post ? post.content : '' };
    } else if (typed) {
      Object.assign(draft, typed);
    }

    app.innerHTML = '<div class="card"><h3>' + esc(s.pageTitle) + '</h3><div class="meta">' + esc(s.pageHint) + '</div>'
      + '<label>' + esc(s.titleField) + '</label><input id="title" value="' + esc(draft.title) + '" placeholder="' + esc(s.placeholderTitle) + '">'
      + '<label>' + esc(s.category) + '</label>' + (categories.length
        ? '<select id="category">' + categories.map(function (c) {
          return '<option value="' + c.id + '"' + (c.id === draft.categoryId ? ' selected' : '') + '>' + esc(c.name) + '</option>';
        }).join('') + '</select>'
        : '<div class="meta">' + esc(s.noCategoryDesc) + '</div>')
      + '<label>' + esc(s.content) + '</label><div id="content" contenteditable="true"></div>'
      + '<div class="meta">' + esc(s.contentHint) + '</div><div id="error" class="meta error"></div>'
      + '<button data-action="pickImage">' + esc(s.uploadImage) + '</button><button class="primary" data-action="publish">' + esc(s.save) + '</button>'
      + '<button data-action="refresh">' + esc(s.refresh) + '</button></div>';
    document.getElementById('content').innerHTML = safeHtml(draft.contentHtml);
    document.getElementById('content').setAttribute('placeholder', s.placeholderContent || '');
  }

  document.addEventListener('click', function (e) {
    var el = e.target.closest('[data-action]');
    if (!el) return;
    var action = el.getAttribute('data-action'), form = readForm();
    if (action === 'publish' && (!form.categoryId || !form.title.trim()
      || (!document.getElementById('content').textContent.trim() && !/<img/i.test(form.contentHtml)))) {
      document.getElementById('error').textContent = state.strings.validation;
      return;
    }
    window.location.href = 'https://app.communitypublish.local/bridge?action=' + action;
  });

  window.renderCommunityPostPublishFromBase64 = function (b64) {
    state = decode(b64);
    render();
  };
  window.getCommunityPostPublishStateJson = function () {
    return encode(readForm() || draft || { categoryId: 0, title: '', contentHtml: '' });
  };
  window.setCommunityPostPublishLoading = function (visible, text) {
    loading.hidden = !visible;
    loading.textContent = text || '';
  };
  window.insertCommunityPostImage = function (image) {
    var content = document.getElementById('content');
    if (!content) return;
    var paragraph = document.createElement('p'), img = document.createElement('img');
    img.src = image.src;
    img.alt = image.fileName || '';
    paragraph.appendChild(img);
    content.appendChild(paragraph);
  };

  if (window.communityPostPublishStateBase64) window.renderCommunityPostPublishFromBase64(window.communityPostPublishStateBase64);
})();
