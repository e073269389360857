// Timepage calendar: TimepageHtmlView calls renderTimepage(state); actions go back as navigations to
// https://app.timepage.local/bridge?action=... which the view cancels and runs (it also confirms deletes).
(function () {
  var state = null;
  var view = 'month';
  var mode = 'grouped';
  var jumpOpen = false;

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

  function send(action, params) {
    var url = 'https://app.timepage.local/bridge?action=' + encodeURIComponent(action);
    Object.keys(params || {}).forEach(function (k) { url += '&' + k + '=' + encodeURIComponent(params[k]); });
    window.location.href = url;
  }

  function local(fn) { return function () { fn(); render(); }; }

  function nav(onPrev, title, onTitle, onNext) {
    var row = h('div', 'row');
    var t = h('h2', null, title);
    if (onTitle) t.onclick = onTitle;
    row.append(btn('‹', onPrev), t, btn('›', onNext));
    return row;
  }

  function day(d, lines) {
    var b = btn('', function () { send('selectDate', { date: d.date }); });
    b.style.background = d.surfaceColor;
    b.style.borderColor = d.borderColor;
    b.style.color = d.textColor;
    if (d.isToday) b.style.fontWeight = 'bold';
    lines.forEach(function (line, i) {
      var e = h(i ? 'small' : 'span', null, line);
      if (i) e.style.color = d.subTextColor;
      b.appendChild(e);
    });
    return b;
  }

  function task(t) {
    var c = h('div', 'task' + (t.isCompleted ? ' done' : '') + (t.isOverdue ? ' overdue' : ''));
    c.style.borderLeftColor = t.priorityColor;
    c.append(h('strong', null, t.timeText + '  ' + t.title), h('div', 'muted', [t.priority, t.groupName, t.userName].filter(Boolean).join(' · ')));
    if (t.description) c.appendChild(h('p', null, t.description));
    var acts = h('div', 'row');
    if (t.isPending) acts.appendChild(btn(t.actionLabel, function () { send('complete', { id: t.id }); }));
    acts.append(btn(t.editLabel, function () { send('edit', { id: t.id }); }),
      btn(t.deleteLabel, function () { send('delete', { id: t.id, title: t.title }); }));
    c.appendChild(acts);
    return c;
  }

  function renderSheet(L, theme) {
    var sheet = document.getElementById('sheet');
    sheet.textContent = '';
    sheet.append(h('strong', null, L.themeSheetTitle), h('p', 'muted', L.themeSheetHint));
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
    custom.append(h('span', null, L.customColor), color,
      btn(L.customColorApply, function () { send('setTheme', { key: 'custom', color: color.value }); }),
      btn(L.close, function () { sheet.classList.remove('open'); }));
    sheet.append(row, h('p', 'muted', L.customColorHint), custom);
  }

  function render() {
    var s = state, L = s.labels, app = document.getElementById('app');
    app.textContent = '';
    var bar = h('div', 'row');
    var ai = btn(L.aiButton, function () { send('aiQuickInput'); });
    ai.title = L.aiButtonTitle;
    bar.append(btn(L.today, function () { send('today'); }),
      btn(L.monthView, local(function () { view = 'month'; }), view === 'month' ? 'active' : ''),
      btn(L.weekView, local(function () { view = 'week'; }), view === 'week' ? 'active' : ''),
      btn(L.themeButton, window.openTimepageThemeSheet), ai,
      btn('↻', function () { send('refresh', { date: s.state.selectedDate }); }));
    app.appendChild(bar);

    var cal = h('div', 'panel');
    var grid = h('div', 'grid');
    if (view === 'month') {
      var mv = s.monthView;
      cal.append(nav(function () { send('prevMonth'); }, mv.monthTitle, local(function () { jumpOpen = !jumpOpen; }), function () { send('nextMonth'); }),
        h('p', 'muted', mv.monthHint), h('p', 'muted', mv.scopeSummary + ' · ' + mv.overdueSummary));
      if (jumpOpen) {
        var jump = h('div', 'panel');
        var year = h('input');
        year.type = 'number';
        year.value = mv.selectedYear;
        jump.append(h('strong', null, L.monthJump), h('p', 'muted', L.monthJumpHint), year);
        var months = h('div', 'row');
        L.monthNames.forEach(function (name, i) {
          months.appendChild(btn(name, function () { jumpOpen = false; send('jumpMonth', { year: year.value, month: i + 1 }); }, i + 1 === mv.selectedMonth ? 'active' : ''));
        });
        months.appendChild(btn(L.close, local(function () { jumpOpen = false; })));
        jump.appendChild(months);
        cal.appendChild(jump);
      }
      mv.weekdays.forEach(function (w) { grid.appendChild(h('span', 'muted', w)); });
      mv.days.forEach(function (d) { grid.appendChild(day(d, [d.day, d.taskCount])); });
    } else {
      var wv = s.weekView;
      cal.append(nav(function () { send('prevPeriod', { view: 'week' }); }, wv.weekTitle, null, function () { send('nextPeriod', { view: 'week' }); }),
        h('p', 'muted', wv.weekHint), h('p', 'muted', wv.scopeSummary + ' · ' + wv.overdueSummary));
      wv.days.forEach(function (d) {
        var b = day(d, [d.weekday + ' ' + d.day, d.monthTag, d.taskCount, d.summary]);
        if (d.taskCount) b.children[2].style.background = d.badgeColor;
        grid.appendChild(b);
      });
    }
    cal.appendChild(grid);
    app.appendChild(cal);

    var ag = s.agenda;
    var list = h('div', 'panel');
    list.appendChild(nav(function () { send('prevDay'); }, ag.selectedLabel, null, function () { send('nextDay'); }));
    var tools = h('div', 'row');
    tools.append(h('strong', null, ag.summary),
      btn(L.grouped, local(function () { mode = 'grouped'; }), mode === 'grouped' ? 'active' : ''),
      btn(L.agenda, local(function () { mode = 'agenda'; }), mode === 'agenda' ? 'active' : ''),
      btn('+', function () { send('add', { date: ag.selectedDate }); }));
    list.append(tools, h('p', 'muted', mode === 'grouped' ? ag.groupedHint + ' ' + ag.groupedDetail : ag.agendaHint + ' ' + ag.agendaDetail));
    if (mode === 'grouped') {
      ag.groups.forEach(function (g) {
        list.append(h('h3', null, g.title), h('div', 'muted', g.subtitle));
        g.tasks.forEach(function (t) { list.appendChild(task(t)); });
      });
    } else {
      ag.hours.forEach(function (hr) {
        var row = h('div', 'hour' + (hr.isCurrentHour ? ' now' : ''));
        var info = [hr.timeText, hr.isCurrentHour || !hr.tasks.length ? hr.headline : '', hr.countText].filter(Boolean).join(' · ');
        row.appendChild(h('div', 'muted', hr.label + '  ' + info));
        hr.tasks.forEach(function (t) { row.appendChild(task(t)); });
        list.appendChild(row);
      });
    }
    app.appendChild(list);
  }

  window.applyTimepageTheme = function (theme) {
    var vars = (theme && theme.cssVariables) || {};
    Object.keys(vars).forEach(function (k) { document.documentElement.style.setProperty('--' + k, vars[k]); });
  };

  window.openTimepageThemeSheet = function () { document.getElementById('sheet').classList.add('open'); };

  window.renderTimepage = function (s) {
    state = s;
    window.applyTimepageTheme(s.theme);
    renderSheet(s.labels, s.theme || {});
    render();
  };
})();
