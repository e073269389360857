// Community post detail: renders { strings, canInteract, post, client } (base64 UTF-8 JSON, embedded
// or pushed through renderCommunityPostDetailFromBase64) and sends the page's own post actions as
// https://app.communitypostdetail.local/bridge?action=like | favorite | comment&content |
// updateComment&commentId&content | deleteComment&commentId | editPost | deletePost | refresh
(function () {
  var state = null;
  var editingCommentId = 0;
  var app = document.getElementById('app');

  function decode(b64) {
    var bin = atob(b64), bytes = new Uint8Array(bin.length);
    for (var i = 0; i < bin.length; i++) bytes[i] = bin.charCodeAt(i);
    return JSON.parse(new TextDecoder().decode(bytes));
  }

  function esc(value) {
    return String(value == null ? '' : value).replace(/[&<>"']/g, function (c) { return '&#' + c.charCodeAt(0) + ';'; });
  }

  // The post body is the author's HTML: scripts, frames and event attributes are taken out.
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

  function button(label, action, params, on) {
    return '<button' + (on ? ' class="on"' : '') + ' data-action="' + action + '" data-params="' + esc(JSON.stringify(params || {})) + '">' + esc(label) + '</button>';
  }

  function render() {
    if (!state) return;
    var s = state.strings || {}, p = state.post;
    if (!p) {
      app.innerHTML = '<div class="card"><h3>' + esc(s.notFoundTitle) + '</h3><div class="meta">' + esc(s.notFoundMessage) + '</div></div>';
      return;
    }

    var comments = (p.comments || []).map(function (c) {
      var body = editingCommentId === c.id
        ? '<textarea id="editComment">' + esc(c.content) + '</textarea>' + button(s.save, 'updateComment', { commentId: c.id })
        : '<div>' + esc(c.content) + '</div>' + (c.canEdit ? button(s.edit, 'editComment', { commentId: c.id }) : '')
          + (c.canDelete ? button(s.delete, 'deleteComment', { commentId: c.id }) : '');
      return '<div class="card"><div class="meta">' + esc(c.userName + ' · ' + c.createdAt) + '</div>' + body + '</div>';
    }).join('');

    app.innerHTML = '<div class="card"><h2>' + (p.isPinned ? '[' + esc(s.pinned) + '] ' : '') + (p.isPublished ? '' : '[' + esc(s.hidden) + '] ') + esc(p.title) + '</h2>'
      + '<div class="meta">' + esc(p.categoryName + ' · ' + p.authorName + ' · ' + p.publishedAt) + '</div>'
      + '<div class="content">' + safeHtml(p.content) + '</div>'
      + '<div class="meta">' + esc(s.likes) + ' ' + p.likeCount + ' · ' + esc(s.commentCount) + ' ' + p.commentCount + ' · ' + esc(s.favorites) + ' ' + p.favoriteCount + '</div>'
      + (state.canInteract ? button(p.likedByCurrentUser ? s.liked : s.like, 'like', {}, p.likedByCurrentUser)
        + button(p.favoritedByCurrentUser ? s.favorited : s.favorite, 'favorite', {}, p.favoritedByCurrentUser) : '')
      + (p.canEdit ? button(s.edit, 'editPost') : '') + (p.canDelete ? button(s.delete, 'deletePost') : '') + button(s.refresh, 'refresh') + '</div>'
      + '<h3>' + esc(s.comments) + '</h3>' + (comments || '<div class="meta">' + esc(s.emptyComments) + '</div>')
      + (state.canInteract
        ? '<div class="card"><textarea id="newComment" placeholder="' + esc(s.commentPlaceholder) + '"></textarea><div class="meta">' + esc(s.commentHint) + '</div>' + button(s.submit, 'comment') + '</div>'
        : '<div class="meta">' + esc(s.signInRequired) + '</div>');
  }

  document.addEventListener('click', function (e) {
    var el = e.target.closest('[data-action]');
    if (!el) return;
    var action = el.getAttribute('data-action'), params = JSON.parse(el.getAttribute('data-params') || '{}');
    if (action === 'editComment') { editingCommentId = params.commentId; render(); return; }
    if (action === 'comment' || action === 'updateComment') {
      params.content = document.getElementById(action === 'comment' ? 'newComment' : 'editComment').value.trim();
      if (!params.content) return;
      editingCommentId = 0;
    }
    window.location.href = 'https://app.communitypostdetail.local/bridge?' + new URLSearchParams(Object.assign({ action: action }, params)).toString();
  });

  window.renderCommunityPostDetailFromBase64 = function (b64) {
    state = decode(b64);
    render();
  };

  if (window.communityPostDetailStateBase64) window.renderCommunityPostDetailFromBase64(window.communityPostDetailStateBase64);
})();
