// The sticky notes calendar: C# pushes the state through window.renderStickyNotes(state) and hears
// the user through bridge URLs (https://app.stickynotes.local/bridge?action=...), which it cancels.
(function () {
  var BRIDGE = 'https://app.stickynotes.local/bridge';
  var state = {};

  function decodeState(b64) {
    try {
      return JSON.parse(new TextDecoder().decode(Uint8Array.from(atob(b64), function (c) { return c.charCodeAt(0); })));
    } catch (e) {
      return {};
    }
  }

  function send(action, params) {
    var query = 'action=' + encodeURIComponent(action);
    for (var key in params || {}) query += '&' + key + '=' + encodeURIComponent(params[key]);
    location.href = BRIDGE + '?' + query;
  }

  function el(tag, className, text) {
    var node = document.createElement(tag);
    if (className) node.className = className;
    if (text !== undefined && text !== null) node.textContent = text;
    return node;
  }

  function button(text, action, params) {
    var node = el('button', null, text);
    node.onclick = function () { send(action, params); };
    return node;
  }

  function applyTheme(theme) {
    var vars = (theme && theme.Variables) || {};
    for (var key in vars) if (vars[key]) document.documentElement.style.setProperty('--' + key, vars[key]);
  }

  function renderCalendar(root, labels) {
    var mode = (state.View && state.View.Mode) === 'month' ? 'month' : 'week';
    var period = (mode === 'month' ? state.Month : state.Week) || { Days: [] };
    var bar = el('div', 'bar');
    bar.appendChild(button('‹', 'prevPeriod', { view: mode }));
    bar.appendChild(el('h2', null, period.Title));
    bar.appendChild(button('›', 'nextPeriod', { view: mode }));
    bar.appendChild(button(labels.Today, 'today'));
    bar.appendChild(button(mode === 'month' ? labels.WeekView : labels.MonthView, 'setCalendarView', { view: mode === 'month' ? 'week' : 'month' }));
    root.appendChild(bar);
    root.appendChild(el('p', 'muted', period.Badge));
    if (mode === 'month') root.appendChild(renderJump(labels));

    var grid = el('div', 'grid');
    (mode === 'month' ? period.WeekdayLabels || [] : []).forEach(function (label) { grid.appendChild(el('div', 'wd', label)); });
    period.Days.forEach(function (day) {
      var cell = button('', 'selectDate', { date: day.Date });
      cell.className = 'day' + (day.IsCurrentMonth === false ? ' outside' : '');
      cell.style.background = day.Surface;
      cell.style.borderColor = day.Border;
      cell.style.color = day.Text;
      if (day.WeekdayLabel) cell.appendChild(el('small', null, day.WeekdayLabel));
      cell.appendChild(el('b', null, day.Day));
      cell.appendChild(el('span', 'count', day.CountLabel || '\u00a0'));
      grid.appendChild(cell);
    });
    root.appendChild(grid);
  }

  function renderJump(labels) {
    var box = el('details');
    box.appendChild(el('summary', null, labels.JumpToMonth));
    box.appendChild(el('p', 'muted', labels.JumpToMonthHint));
    var year = el('input');
    year.type = 'number';
    year.value = state.Month.Year;
    box.appendChild(year);
    var months = el('div', 'grid');
    (labels.MonthNames || []).forEach(function (name, index) {
      var pick = el('button', null, name);
      pick.onclick = function () { send('jumpMonth', { year: year.value, month: index + 1 }); };
      months.appendChild(pick);
    });
    box.appendChild(months);
    return box;
  }

  function renderDay(root, labels) {
    var day = state.Day || {};
    root.appendChild(el('h3', null, day.Title));
    root.appendChild(el('p', 'muted', day.Summary));
    if (!day.Notes || !day.Notes.length) {
      var empty = el('div', 'card');
      empty.appendChild(el('b', null, labels.EmptyTitle));
      empty.appendChild(el('p', 'muted', labels.EmptyDescription));
      root.appendChild(empty);
      return;
    }
    day.Notes.forEach(function (note) {
      var card = el('div', 'card');
      card.appendChild(el('b', null, note.Title));
      card.appendChild(el('p', null, note.Preview));
      card.appendChild(el('small', 'muted', note.UpdatedLabel + (note.HasImages ? ' · ' + labels.Images + ' ' + note.ImageCount : '')));
      var actions = el('div', 'actions');
      actions.appendChild(button(labels.Preview, 'preview', { id: note.Id }));
      actions.appendChild(button(labels.Open, 'open', { id: note.Id }));
      actions.appendChild(button(labels.Delete, 'delete', { id: note.Id }));
      card.appendChild(actions);
      root.appendChild(card);
    });
  }

  window.renderStickyNotes = function (next) {
    state = next || {};
    var labels = state.Labels || {};
    applyTheme(state.Theme);
    var root = document.getElementById('app');
    root.innerHTML = '';
    if (!state.Week && !state.Month) return;
    renderCalendar(root, labels);
    renderDay(root, labels);
  };

  // The phone's preview: the note over the calendar, closed by its button or a tap outside.
  window.openStickyNotePreview = function (preview) {
    var note = (preview && preview.Note) || {};
    var overlay = el('div', 'overlay');
    var card = el('div', 'card');
    card.appendChild(el('h3', null, note.Title));
    card.appendChild(el('small', 'muted', note.DateLabel + ' · ' + note.UpdatedLabel));
    var content = el('div');
    content.innerHTML = note.ContentHtml || '';
    card.appendChild(content);
    var close = el('button', null, (preview.Labels && preview.Labels.Close) || '×');
    close.onclick = function () { overlay.remove(); };
    card.appendChild(close);
    overlay.appendChild(card);
    overlay.onclick = function (e) { if (e.target === overlay) overlay.remove(); };
    document.body.appendChild(overlay);
  };

  window.renderStickyNotes(decodeState('__STICKY_NOTES_STATE_BASE64__'));
})();
