// Community list: renders the state CommunityPage sends (base64 UTF-8 JSON) and turns every click
// into a bridge URL the page handles: https://app.community.local/bridge?action=...
(function () {
  var state = null;
  var ui = { tab: 'home', categoryId: '', adminTab: 'categories' };
  var chunks = [];
  var channelDraft = null;
  var app = document.getElementById('app');
  var fab = document.getElementById('fab');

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

  function attrs(action, params) {
    return ' data-action="' + action + '" data-params="' + esc(JSON.stringify(params || {})) + '"';
  }

  function button(label, action, params, on) {
    return '<button' + (on ? ' class="on"' : '') + attrs(action, params) + '>' + esc(label) + '</button>';
  }

  function field(name, value, placeholder) {
    return '<input data-field="' + name + '" value="' + esc(value) + '" placeholder="' + esc(placeholder) + '">';
  }

  function bridge(action, params) {
    var query = new URLSearchParams(Object.assign({ action: action }, params));
    window.location.href = 'https://app.community.local/bridge?' + query.toString();
  }

  function postTitle(p, s) {
    return '<h3' + attrs('openPost', { id: p.id }) + '>' + (p.isPinned ? '[' + esc(s.pinned) + '] ' : '') + esc(p.title) + '</h3>';
  }

  function renderHome(s) {
    var posts = (state.posts || []).filter(function (p) { return !ui.categoryId || String(p.categoryId) === ui.categoryId; });
    var html = '<div>' + button(s.filterAll, 'ui', { categoryId: '' }, !ui.categoryId) + (state.categories || []).map(function (c) {
      return button(c.name + ' ' + c.postCount, 'ui', { categoryId: String(c.id) }, String(c.id) === ui.categoryId);
    }).join('') + '</div>';
    if (!posts.length) return html + '<div class="card"><b>' + esc(s.emptyTitle) + '</b><div class="meta">' + esc(s.emptySubtitle) + '</div></div>';
    return html + posts.map(function (p) {
      return '<div class="card">' + (p.coverImageUrl ? '<img class="cover" src="' + esc(p.coverImageUrl) + '">' : '') + postTitle(p, s)
        + '<div>' + esc(p.summary) + '</div><div class="meta">' + esc(p.categoryName + ' · ' + p.authorName + ' · ' + p.publishedAt) + '</div>'
        + (state.canInteract ? button(s.like + ' ' + p.likeCount, 'like', { id: p.id }, p.likedByCurrentUser)
          + button(s.favorite + ' ' + p.favoriteCount, 'favorite', { id: p.id }, p.favoritedByCurrentUser) : '')
        + button(s.comment + ' ' + p.commentCount, 'openPost', { id: p.id }) + '</div>';
    }).join('');
  }

  function renderMe(s) {
    var p = state.profile || {}, lib = state.library || {};
    var html = '<div class="card"><b>' + esc(p.displayName) + '</b> <span class="meta">' + esc(p.isAdmin ? s.tagAdmin : p.isPro ? s.tagPro : s.tagMember) + '</span>'
      + '<div class="meta">' + [[s.statLike, p.likeCount], [s.statComment, p.commentCount], [s.statFavorite, p.favoriteCount], [s.statPost, p.postCount]]
        .map(function (x) { return esc(x[0]) + ' ' + x[1]; }).join(' · ') + '</div></div>';
    [[s.libraryPosts, lib.ownPosts, true], [s.libraryLiked, lib.likedPosts], [s.libraryFavorites, lib.favoritePosts], [s.libraryComments, lib.commentedPosts]].forEach(function (section) {
      var items = section[1] || [];
      html += '<h4>' + esc(section[0]) + '</h4>' + (items.length ? items.map(function (m) {
        return '<div class="card">' + postTitle(m, s) + '<div class="meta">' + esc(m.categoryName) + '</div>'
          + (section[2] ? button(s.edit, 'openPublish', { editPostId: m.id }) + button(s.delete, 'deletePost', { id: m.id }) : '') + '</div>';
      }).join('') : '<div class="meta">' + esc(s.libraryEmpty) + '</div>');
    });
    return html;
  }

  function renderManage(s) {
    var m = state.management || {};
    var html = '<h3>' + esc(s.manageHeaderTitle) + '</h3><div>' + [['categories', s.manageCategoriesTitle], ['posts', s.managePostsTitle], ['users', s.manageUsersTitle], ['channels', s.manageNotificationChannelsTitle || 'Channels']]
      .map(function (t) { return button(t[1], 'ui', { adminTab: t[0] }, ui.adminTab === t[0]); }).join('') + '</div>';
    if (ui.adminTab === 'posts') {
      return html + (m.posts || []).map(function (p) {
        return '<div class="card">' + postTitle(p, s) + '<div class="meta">' + esc(p.categoryName + ' · ' + p.authorName + ' · ' + (p.isPublished ? s.published : s.hiddenLabel)) + '</div>'
          + button(p.isPinned ? s.unpin : s.pin, 'updatePost', { id: p.id, isPinned: !p.isPinned })
          + button(p.isPublished ? s.hideAction : s.show, 'updatePost', { id: p.id, isPublished: !p.isPublished })
          + button(s.delete, 'deletePost', { id: p.id }) + '</div>';
      }).join('');
    }
    if (ui.adminTab === 'users') {
      return html + (m.users || []).map(function (u) {
        return '<div class="card" data-row><b>' + esc(u.displayName) + '</b><div class="meta">' + esc([u.userName, u.email, s.joined + ' ' + u.createTime,
          u.isAdmin ? s.adminLabel : s.memberLabel, u.isPro ? s.proLabel : '', u.isActive ? s.activeLabel : s.disabledLabel].filter(Boolean).join(' · ')) + '</div>'
          + field('displayName', u.displayName, s.displayName) + button(s.save, 'updateUser', { id: u.userId, row: 1 })
          + button(u.isAdmin ? s.adminRevoke : s.adminGrant, 'updateUser', { id: u.userId, isAdmin: !u.isAdmin })
          + button(u.isPro ? s.proRevoke : s.proGrant, 'updateUser', { id: u.userId, isPro: !u.isPro })
          + button(u.isActive ? s.disable : s.enable, 'updateUser', { id: u.userId, isActive: !u.isActive }) + '</div>';
      }).join('');
    }
    if (ui.adminTab === 'channels') {
      channelDraft = channelDraft || (m.notificationChannels || []).slice().sort(function (a, b) { return a.sortOrder - b.sortOrder; });
      return html + '<div class="meta">' + esc(s.manageNotificationChannelsHint) + '</div>' + channelDraft.map(function (c, i) {
        return '<div class="card"><b>' + (i + 1) + '. ' + esc(c.displayName || c.type) + '</b>' + (c.clientSideOnly ? ' <span class="meta">' + esc(s.manageClientOnly) + '</span>' : '')
          + '<div class="meta">' + esc(c.description) + '</div>' + button(s.manageMoveUp || '↑', 'moveChannel', { index: i, delta: -1 })
          + button(s.manageMoveDown || '↓', 'moveChannel', { index: i, delta: 1 }) + button(s.manageProOnly || 'Pro', 'toggleChannel', { index: i }, c.isProOnly) + '</div>';
      }).join('') + button(s.save, 'saveNotificationChannels');
    }
    return html + (m.categories || []).concat([{ id: 0, name: '', slug: '', accentColor: '#2563EB', sortOrder: 0, isEnabled: true }]).map(function (c) {
      return '<div class="card" data-row>' + field('name', c.name, s.categoryName) + field('slug', c.slug, s.slug) + field('accentColor', c.accentColor, s.accentColor)
        + field('sortOrder', c.sortOrder, s.sort) + '<label><input type="checkbox" data-field="isEnabled"' + (c.isEnabled ? ' checked' : '') + '> ' + esc(s.enabled) + '</label> '
        + button(c.id ? s.save : s.create, 'saveCategory', { id: c.id, row: 1 }) + (c.id ? button(s.delete, 'deleteCategory', { id: c.id }) + '<span class="meta">' + c.postCount + '</span>' : '') + '</div>';
    }).join('');
  }

  function render() {
    if (!state) return;
    var s = state.strings || {};
    var tabs = [['home', s.tabHome], ['me', s.tabMe]].concat(state.canManage ? [['manage', s.tabManage]] : []);
    app.innerHTML = '<h2>' + esc(s.brandTitle) + '</h2><div>' + tabs.map(function (t) { return button(t[1], 'ui', { tab: t[0] }, ui.tab === t[0]); }).join('')
      + button(s.refresh, 'refresh') + '</div>' + (ui.tab === 'me' ? renderMe(s) : ui.tab === 'manage' && state.canManage ? renderManage(s) : renderHome(s));
    var canCreate = state.profile && state.profile.canCreatePost;
    fab.hidden = ui.tab !== 'home' || !state.canInteract;
    fab.textContent = canCreate ? s.publish : s.composerUpgradeOpenPlans;
    fab.setAttribute('data-action', canCreate ? 'openPublish' : 'openPlans');
  }

  document.addEventListener('click', function (e) {
    var el = e.target.closest('[data-action]');
    if (!el) return;
    var action = el.getAttribute('data-action'), params = JSON.parse(el.getAttribute('data-params') || '{}');
    if (action === 'ui') { Object.assign(ui, params); render(); window.scrollTo(0, 0); return; }
    if (action === 'moveChannel' || action === 'toggleChannel') {
      var item = channelDraft[params.index], to = params.index + (params.delta || 0);
      if (action === 'toggleChannel') item.isProOnly = !item.isProOnly;
      else if (to >= 0 && to < channelDraft.length) { channelDraft.splice(params.index, 1); channelDraft.splice(to, 0, item); }
      render();
      return;
    }
    if (action === 'saveNotificationChannels') {
      params = { payload: encode({ channels: channelDraft.map(function (c, i) { return { type: c.type, sortOrder: i + 1, isProOnly: c.isProOnly }; }) }) };
    }
    if (params.row) {
      delete params.row;
      el.closest('[data-row]').querySelectorAll('[data-field]').forEach(function (input) {
        params[input.getAttribute('data-field')] = input.type === 'checkbox' ? input.checked : input.value;
      });
    }
    if (action === 'openPost' || action === 'deletePost') {
      Object.assign(params, { tab: ui.tab, categoryId: ui.categoryId, adminTab: ui.adminTab, scrollY: Math.round(window.scrollY) });
    }
    bridge(action, params);
  });

  window.renderCommunityFromBase64 = function (b64) {
    state = decode(b64);
    channelDraft = null;
    render();
  };
  window.beginCommunityStateTransfer = function () { chunks = []; };
  window.appendCommunityStateChunk = function (chunk) { chunks.push(chunk); };
  window.commitCommunityStateTransfer = function () { window.renderCommunityFromBase64(chunks.join('')); chunks = []; };
  window.restoreCommunityUiStateFromBase64 = function (b64) {
    var saved = decode(b64);
    ui.tab = saved.tab || ui.tab;
    ui.categoryId = saved.categoryId || '';
    ui.adminTab = saved.adminTab || ui.adminTab;
    render();
    window.scrollTo(0, saved.scrollY || 0);
  };
  window.getCommunityDebugStateJson = function () { return JSON.stringify({ hasState: !!state, ui: ui }); };

  if (window.communityInitialStateBase64) window.renderCommunityFromBase64(window.communityInitialStateBase64);
})();
