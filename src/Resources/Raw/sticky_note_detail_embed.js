// The note editor. C# renders it with renderStickyNoteEditorFromBase64, reads it back with
// getStickyNoteEditorStateJson (Base64 of { title, contentHtml, noteDate }), and answers the
// pickImage bridge URL with insertStickyNoteImage({ fileName, imageUrl }).
(function () {
  var BRIDGE = 'https://app.stickynotedetail.local/bridge';
  var title = document.getElementById('title');
  var date = document.getElementById('date');
  var content = document.getElementById('content');
  var insertImage = document.getElementById('insertImage');
  var lastRange = null;

  function decode(b64) {
    try {
      return JSON.parse(new TextDecoder().decode(Uint8Array.from(atob(b64), function (c) { return c.charCodeAt(0); })));
    } catch (e) {
      return {};
    }
  }

  function encode(text) {
    var binary = '';
    new TextEncoder().encode(text).forEach(function (b) { binary += String.fromCharCode(b); });
    return btoa(binary);
  }

  window.renderStickyNoteEditorFromBase64 = function (b64) {
    var state = decode(b64);
    var note = state.Note || {};
    var labels = state.Labels || {};
    var vars = (state.Theme && state.Theme.Variables) || {};
    for (var key in vars) if (vars[key]) document.documentElement.style.setProperty('--' + key, vars[key]);
    title.value = note.Title || '';
    title.placeholder = labels.TitlePlaceholder || '';
    date.value = note.NoteDate || '';
    date.title = labels.Date || '';
    content.innerHTML = note.ContentHtml || '';
    content.setAttribute('data-placeholder', labels.ContentPlaceholder || '');
    insertImage.textContent = labels.InsertImage || '+';
    lastRange = null;
  };

  window.getStickyNoteEditorStateJson = function () {
    return encode(JSON.stringify({ title: title.value, contentHtml: content.innerHTML, noteDate: date.value }));
  };

  // The image goes where the caret last was in the content, or at its end.
  window.insertStickyNoteImage = function (image) {
    var img = document.createElement('img');
    img.src = image.imageUrl;
    img.alt = image.fileName || '';
    if (lastRange && content.contains(lastRange.startContainer)) {
      lastRange.deleteContents();
      lastRange.insertNode(img);
      lastRange.setStartAfter(img);
    } else {
      content.appendChild(img);
    }
  };

  content.addEventListener('blur', function () {
    var selection = window.getSelection();
    lastRange = selection.rangeCount ? selection.getRangeAt(0) : null;
  });
  insertImage.onclick = function () { location.href = BRIDGE + '?action=pickImage'; };

  window.renderStickyNoteEditorFromBase64('__STICKY_NOTE_DETAIL_STATE_BASE64__');
})();
