// Month overview: TimepageOverviewPage calls renderTimepageOverview(state); actions go back as navigations to
// https://app.timepage.local/overview-bridge?action=...&date=<focused day>, which the page cancels and runs.
(function () {
  var focus = '';

  function h(tag, cls, text) {
    var e = document.createElement(tag);
    if (cls) e.className = cls;
    if (text != null) e.textContent = text;
    return e;
  }

  function btn(text, onClick, cls) {
    var b = h('button', cls, text);
    b.type = 'button';
    b.onclick = function (e) { e.stopPropagation(); onClick(); };
    return b;
  }

  function send(action, params) {
    params = params || {};
    if (!('date' in params) && focus) params.date = focus;
    var url = 'https://app.timepage.local/overview-bridge?action=' + encodeURIComponent(action);
    Object.keys(params).forEach(function (k) { url += '&' + k + '=' + encodeURIComponent(params[k]); });
    window.location.href = url;
  }

  function close(id) { return function () { document.getElementById(id).classList.remove('open'); }; }

  function scrollToDay(index) {
    var el = document.getElementById('day' + index);
    if (el) el.scrollIntoView();
  }

  function renderSheet(t, theme) {
    var sheet = document.getElementById('sheet');
    sheet.textContent = '';
    sheet.append(h('strong', null, t.themePickerTitle), h('p', 'muted', t.themePickerSubtitle));
    var row = h('div', 'row');
    (theme.options || []).forEach(function (o) {
      var b = btn(o.name, function () { send('setTheme', { key: o.key, color: theme.customColor }); }, 'swatch' + (o.key === theme.key ? ' active' : ''));
      b.style.background = 'linear-gradient(135deg,' + o.previewStart + ',' + o.previewEnd + ')';
      b.style.borderColor = o.accent;
      row.appendChild(b);
    });
    var color = h('input');
    color.type = 'color';
    color.value = theme.customColor || '#3366cc';
    var custom = h('div', 'row');
    custom.append(h('span', null, t.customColorLabel), color,
      btn(t.applyCustomColor, function () { send('setTheme', { key: 'custom', color: color.value }); }),
      btn(t.close, close('sheet')));
    sheet.append(row, h('p', 'muted', t.customColorHint), custom);
  }

  function renderPicker(t, q) {
    var picker = document.getElementById('picker');
    picker.textContent = '';
    var year = h('select');
    q.years.forEach(function (y) { var o = h('option', null, y); o.value = y; year.appendChild(o); });
    year.value = q.focusYear;
    var months = h('div', 'row');
    function fill() {
      months.textContent = '';
      var hint = q.hints.filter(function (x) { return String(x.year) === year.value; })[0];
      q.monthNames.forEach(function (name, i) {
        var b = btn(name, function () { send('jumpMonth', { year: year.value, month: i + 1 }); }, String(q.focusYear) === year.value && q.focusMonth === i + 1 ? 'active' : '');
        b.disabled = !hint || hint.months.indexOf(i + 1) < 0;
        months.appendChild(b);
      });
    }
    year.onchange = fill;
    fill();
    picker.append(h('strong', null, t.monthPickerTitle), h('p', 'muted', t.monthPickerHint), year, months, btn(t.close, close('picker')));
  }

  function renderDay(d) {
    var box = h('section', 'day' + (d.isToday ? ' today' : ''));
    box.id = 'day' + d.index;
    box.style.background = d.surfaceColor;
    box.style.borderLeftColor = d.accentColor;
    box.onclick = function () { focus = d.dateValue; };
    var head = h('div', 'row');
    var num = h('span', 'num', d.dayNumber);
    num.style.color = d.dayMarkerColor;
    head.append(num, h('strong', null, d.weekday), h('span', null, d.dateLabel), h('span', 'muted', d.relativeDistance),
      btn('+', function () { send('add', { date: d.dateValue }); }));
    box.append(head, h('div', null, d.summary), h('div', 'muted', d.statLine));
    var bar = h('div', 'bar');
    d.previewSegments.forEach(function (seg) {
      var mark = h('span');
      mark.style.left = seg.weight + '%';
      mark.style.background = seg.color;
      mark.style.opacity = seg.opacity;
      bar.appendChild(mark);
    });
    box.appendChild(bar);
    d.previewTodos.forEach(function (t) {
      var row = h('div', 'row todo' + (t.isCompleted ? ' done' : ''));
      var dot = h('span', 'dot');
      dot.style.background = t.dotColor;
      row.append(dot, h('span', null, t.timeText), h('span', 'title', t.title), h('span', 'muted', t.meta));
      if (t.isPending) row.appendChild(btn(t.doneText, function () { send('complete', { id: t.id, date: d.dateValue }); }));
      row.append(btn(t.editText, function () { send('edit', { id: t.id, date: d.dateValue }); }),
        btn(t.deleteText, function () { send('delete', { id: t.id, date: d.dateValue }); }));
      box.appendChild(row);
    });
    if (d.hasMore) box.appendChild(h('div', 'muted', d.moreLabel));
    return box;
  }

  window.applyTimepageOverviewTheme = function (theme) {
    var vars = (theme && theme.cssVariables) || {};
    Object.keys(vars).forEach(function (k) { document.documentElement.style.setProperty('--' + k, vars[k]); });
  };

  window.openTimepageOverviewThemeSheet = function () { document.getElementById('sheet').classList.add('open'); };

  window.openTimepageOverviewMonthPicker = function () { document.getElementById('picker').classList.add('open'); };

  window.renderTimepageOverview = function (s) {
    focus = s.focusDate;
    var t = s.text, app = document.getElementById('app');
    window.applyTimepageOverviewTheme(s.theme);
    renderSheet(t, s.theme || {});
    renderPicker(t, s.dateQuery);
    app.textContent = '';
    app.append(h('h1', null, t.title), h('p', 'muted', t.subtitle), h('p', 'muted', t.statusLine));
    var tools = h('div', 'row');
    tools.append(btn(t.backdropPicker, window.openTimepageOverviewThemeSheet),
      btn(t.monthPickerTitle, window.openTimepageOverviewMonthPicker),
      btn(t.backToToday, function () { send('today'); }),
      btn('↻', function () { send('refresh'); }));
    app.appendChild(tools);

    var rail = h('nav', 'row');
    rail.title = t.focusHintDetail;
    rail.appendChild(h('span', 'muted', t.focusHint));
    if (s.todayIndex >= 0) rail.appendChild(btn(t.focusTitle, function () { scrollToDay(s.todayIndex); }));
    s.monthMarkers.forEach(function (m) {
      var b = btn(m.label, function () { focus = m.value; scrollToDay(m.dayIndex); });
      b.title = m.caption;
      rail.appendChild(b);
    });
    app.appendChild(rail);

    if (!s.days.length) app.append(h('h2', null, s.emptyTitle), h('p', 'muted', s.emptySubtitle));
    s.days.forEach(function (d) {
      if (d.showMonthHeader) app.appendChild(h('h2', null, d.monthLabel));
      app.appendChild(renderDay(d));
    });
    scrollToDay(s.focusIndex);
  };
})();
