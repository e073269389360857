/*
 * Builds a self-contained HTML page for a MAUI WebView that draws a QR code and a caption inside
 * the browser. BuildAsync first gets the QR script text from GetQrScriptAsync, which reads the
 * packaged qrcode.min.js once and keeps it in a static field shared by all later calls. It then
 * inlines that script into the page. The page puts renderQrCode and getQrPngDataUrl on window, so
 * host code can redraw the code or fetch it as a PNG data URL, which is empty when no image or
 * canvas exists.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using System.Text.Json;

namespace TodoReminderApp.Services
{
    public static class QrCodeHtmlBuilder
    {
        /// <summary>
        /// Lets one caller at a time load the script, so concurrent first calls do not read the
        /// package file more than once.
        /// </summary>
        private static readonly SemaphoreSlim ScriptLock = new(1, 1);
        private static string _cachedScript;

        public static async Task<HtmlWebViewSource> BuildAsync(string content, string caption)
        {
            var qrScript = await GetQrScriptAsync();
            // Serializing to JSON yields a quoted, escaped JavaScript string literal, so quotes or
            // line breaks in the text cannot break the script; a null string becomes the literal
            // null.
            var qrContent = JsonSerializer.Serialize(content);
            var qrCaption = JsonSerializer.Serialize(caption);

            // With the $$ prefix only double braces interpolate, so the single braces in the CSS
            // and JavaScript stay literal.
            var html = $$"""
<!DOCTYPE html>
<html lang="zh-CN">
<head>
  <meta charset="utf-8" />
  <meta name="viewport" content="width=device-width, initial-scale=1.0, maximum-scale=1.0" />
  <style>
    html, body {
      margin: 0;
      padding: 0;
      width: 100%;
      background: #ffffff;
      font-family: sans-serif;
    }
    body {
      overflow: hidden;
    }
    .page {
      display: flex;
      flex-direction: column;
      align-items: center;
      justify-content: flex-start;
      gap: 10px;
      padding: 8px 12px 12px;
      box-sizing: border-box;
    }
    .box {
      width: 300px;
      height: 300px;
      max-width: calc(100vw - 24px);
      max-height: calc(100vw - 24px);
      display: flex;
      align-items: center;
      justify-content: center;
      overflow: hidden;
      border: 1px solid #e5e7eb;
      border-radius: 24px;
      background: #ffffff;
      box-shadow: 0 10px 28px rgba(15, 23, 42, 0.08);
      box-sizing: border-box;
    }
    .box > * {
      flex: none;
    }
    .caption {
      max-width: 300px;
      color: #334155;
      font-size: 14px;
      text-align: center;
      line-height: 1.6;
    }
  </style>
  <script>{{qrScript}}</script>
</head>
<body>
  <div class="page">
    <div id="qrcode" class="box"></div>
    <div id="caption" class="caption"></div>
  </div>
  <script>
    const qrText = {{qrContent}};
    const captionText = {{qrCaption}};
    const captionElement = document.getElementById("caption");
    const qrContainer = document.getElementById("qrcode");
    captionElement.innerText = captionText;

    function renderQrCode() {
      while (qrContainer.firstChild) {
        qrContainer.removeChild(qrContainer.firstChild);
      }

      new QRCode(qrContainer, {
        text: qrText,
        width: 280,
        height: 280,
        colorDark : "#0f172a",
        colorLight : "#ffffff",
        correctLevel : QRCode.CorrectLevel.M
      });
    }

    renderQrCode();
    window.renderQrCode = renderQrCode;

    window.getQrPngDataUrl = function () {
      const image = document.querySelector("#qrcode img");
      if (image && image.src) {
        return image.src;
      }

      const canvas = document.querySelector("#qrcode canvas");
      if (canvas) {
        return canvas.toDataURL("image/png");
      }

      return "";
    };
  </script>
</body>
</html>
""";

            return new HtmlWebViewSource
            {
                Html = html
            };
        }

        private static async Task<string> GetQrScriptAsync()
        {
            // Fast path without the lock once the script is cached; a blank cached value counts as
            // not loaded.
            if (!string.IsNullOrWhiteSpace(_cachedScript))
            {
                return _cachedScript;
            }

            await ScriptLock.WaitAsync();
            try
            {
                // Rechecked after waiting on the lock because another caller may have filled the
                // cache in the meantime.
                if (!string.IsNullOrWhiteSpace(_cachedScript))
                {
                    return _cachedScript;
                }

                await using var stream = await FileSystem.OpenAppPackageFileAsync("qrcode.min.js");
                using var reader = new StreamReader(stream);
                _cachedScript = await reader.ReadToEndAsync();
                return _cachedScript;
            }
            finally
            {
                // Released in finally so a failed read does not block later callers; the cache
                // stays empty and the next call tries again.
                ScriptLock.Release();
            }
        }
    }
}
