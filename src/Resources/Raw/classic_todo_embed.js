// Classic todo list: ClassicTodoHtmlView calls renderClassicTodo(state) and setClassicLoading; actions go back
// as navigations to https://app.classic.local/bridge?action=... which the view cancels and runs.
(function () {
  var texts = {};

  function h(tag, cls, text) {
    var e = document.createElement(tag);
    if (cls) e.className = cls;
    if (text != null) e.textContent = text;
    return e;
  }

  function btn(text, onClick, cls) {
    var b = h('button', cls, text);
    b.type = 'button';
    b.onclick = onClick;
    return b;
  }

  function send(action, params, noSpinner) {
    var url = 'https://app.classic.local/bridge?action=' + encodeURIComponent(action);
    Object.keys(params || {}).forEach(function (k) { url += '&' + k + '=' + encodeURIComponent(params[k]); });
    if (!noSpinner) window.setClassicLoading(true, texts.defaultMessage);
    window.location.href = url;
  }

  function select(label, options, value, action) {
    var l = h('label', null, label + ' ');
    var s = h('select');
    options.forEach(function (o) {
      var opt = h('option', null, o.label);
      opt.value = o.code != null ? o.code : o.id;
      s.appendChild(opt);
    });
    s.value = value;
    s.onchange = function () { send(action, { value: s.value }); };
    l.appendChild(s);
    return l;
  }

  function renderSheet(theme) {
    var sheet = document.getElementById('sheet');
    sheet.textContent = '';
    sheet.append(h('strong', null, texts.paletteTitle), h('p', 'muted', texts.paletteSubtitle));
    var row = h('div', 'row');
    (theme.options || []).forEach(function (o) {
      var b = btn(o.name, function () { send('setTheme', { key: o.key, color: theme.customColor }, true); }, 'swatch' + (o.key === theme.key ? ' active' : ''));
      b.style.background = 'linear-gradient(135deg,' + o.start + ',' + o.end + ')';
      row.appendChild(b);
    });
    sheet.appendChild(row);
    var color = h('input');
    color.type = 'color';
    color.value = theme.customColor || '#3366cc';
    var custom = h('div', 'row');
    custom.append(h('span', null, texts.customColorTitle), color,
      btn(texts.customColorApplyText, function () { send('setTheme', { key: 'custom', color: color.value }, true); }),
      btn(texts.closeText, function () { sheet.classList.remove('open'); }));
    sheet.append(h('p', 'muted', texts.customColorHint), custom);
  }

  window.applyClassicTheme = function (theme) {
    var vars = (theme && theme.variables) || {};
    Object.keys(vars).forEach(function (k) { document.documentElement.style.setProperty('--' + k, vars[k]); });
  };

  window.openClassicThemeSheet = function () { document.getElementById('sheet').classList.add('open'); };

  window.setClassicLoading = function (visible, message) {
    var el = document.getElementById('loading');
    el.textContent = message || texts.defaultMessage || '';
    el.classList.toggle('open', !!visible);
  };

  window.renderClassicTodo = function (s) {
    texts = s.texts || {};
    window.applyClassicTheme(s.theme);
    renderSheet(s.theme || {});
    var app = document.getElementById('app');
    app.textContent = '';

    app.append(h('h1', null, s.header.title), h('p', 'muted', s.header.subtitle));
    var stats = h('div', 'row');
    s.header.stats.forEach(function (st) {
      stats.appendChild(btn(st.label + ' ' + st.value, function () { send('setStatus', { value: st.status }); }, st.tone + (st.active ? ' active' : '')));
    });
    stats.appendChild(btn(texts.backdropText, window.openClassicThemeSheet));
    app.appendChild(stats);

    var chips = h('div', 'row');
    chips.appendChild(h('span', 'muted', texts.currentFilterText));
    s.filterChips.forEach(function (c) { chips.appendChild(h('span', 'chip ' + c.tone, c.text)); });
    app.appendChild(chips);

    var fp = s.filterPanel;
    var form = h('form', 'row');
    var search = h('input');
    search.type = 'search';
    search.value = fp.searchText || '';
    search.placeholder = fp.placeholder;
    form.append(search, h('button', null, fp.searchButtonText));
    form.onsubmit = function (e) { e.preventDefault(); send('search', { value: search.value }); };
    app.append(h('p', 'muted', fp.subtitle), form);
    var filters = h('div', 'row');
    filters.append(select(fp.statusLabel, fp.statusOptions, fp.selectedStatus, 'setStatus'),
      select(fp.priorityLabel, fp.priorityOptions, fp.selectedPriority, 'setPriority'));
    if (fp.showGroupFilter) filters.appendChild(select(fp.groupLabel, fp.groupOptions, fp.selectedGroup, 'setGroup'));
    app.appendChild(filters);

    if (!s.items.length) app.append(h('h3', null, s.emptyTitle), h('p', 'muted', s.emptyDescription));
    s.items.forEach(function (it) {
      var card = h('div', 'card' + (it.isCompleted ? ' done' : ''));
      var top = h('div', 'row');
      var prio = h('span', 'prio', it.priority);
      prio.style.color = it.priorityColor;
      top.append(h('strong', null, it.title), prio);
      card.appendChild(top);
      if (it.description) card.appendChild(h('p', null, it.description));
      card.appendChild(h('div', 'muted', [it.reminderText, it.periodText, it.groupNameText, it.userNameText].filter(Boolean).join(' · ')));
      if (it.isCompleted) card.appendChild(h('div', 'badge', it.completedOverlayText));
      var acts = h('div', 'row');
      if (it.isPending) acts.appendChild(btn(it.completeText, function () { send('complete', { id: it.id }); }));
      acts.append(btn(it.editText, function () { send('edit', { id: it.id }); }),
        btn(it.deleteText, function () {
          if (window.confirm(String(texts.deleteConfirmFormat || '{0}').split('{0}').join(it.title))) send('delete', { id: it.id });
        }, 'danger'));
      card.appendChild(acts);
      app.appendChild(card);
    });

    var pg = s.pagination;
    var pager = h('div', 'row');
    var prev = btn(pg.previousText, function () { send('prevPage'); });
    var next = btn(pg.nextText, function () { send('nextPage'); });
    prev.disabled = !pg.hasPrevious;
    next.disabled = !pg.hasNext;
    pager.append(prev, h('span', null, pg.pageText + ' / ' + pg.totalPagesText), next);
    app.appendChild(pager);
  };
})();
