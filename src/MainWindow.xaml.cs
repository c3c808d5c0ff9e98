/*
 * Hosts the WebView2 render page in a WPF window and feeds it view snapshots and frame choices
 * from the host application. The constructor starts WebView2 setup without waiting for it. That
 * setup registers document-creation scripts (API key, console forwarding, chunked image receivers)
 * before it navigates, so every page load gets them. When navigation completes, _isLoaded is set,
 * the current frame selection is pushed and any image that UpdateImage stored during loading is
 * sent. Images go first as one script call and, if that throws, in 200000-character chunks. Page
 * messages either raise the render external event or are written to the log.
 */
using Microsoft.Web.WebView2.Core;
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using Autodesk.Revit.UI;

namespace RalroTra
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set only by NavigationCompleted, and true only after a successful navigation.
        /// UpdateImage and SetCropSelection check it to decide whether to call into the page now or
        /// leave the work to the next completed load.
        /// </summary>
        private bool _isLoaded = false;
        private readonly string _initialApiKey;
        /// <summary>
        /// Holds the latest undelivered snapshot. A newer UpdateImage call overwrites it, so only
        /// the most recent image is ever sent, and SendData clears it before sending.
        /// </summary>
        private string _pendingImage = null;
        /// <summary>True while SendData delivers an image; a newer one waits in _pendingImage.</summary>
        private bool _sending = false;
        /// <summary>
        /// Raised when the page posts START_RENDER. It may be null, and then the request is only
        /// logged.
        /// </summary>
        private readonly ExternalEvent _renderEvent;

        public MainWindow(string apiKey, ExternalEvent renderEvent = null)
        {
            InitializeComponent();
            _initialApiKey = apiKey;
            _renderEvent = renderEvent;
            // InitializeWebView is async void, so the constructor returns before WebView2 is
            // ready; its own try/catch reports every setup failure.
            InitializeWebView();

            // Регистрируем событие активации ОДИН раз в конструкторе.
            Activated += OnActivated;

            Closed += (s, e) => { Log.Info("Render", "окно рендера закрыто"); };
            FrameOverlay.Disable();

            Log.Info("Render", "окно рендера создано, ключ API: " + Log.MaskKey(apiKey));
        }

        private async void InitializeWebView()
        {
            try
            {
                // The WebView2 user data folder sits under the system temp directory in one fixed
                // subfolder, so every window instance shares the same browser profile.
                string dataFolder = System.IO.Path.Combine(
                    System.IO.Path.GetTempPath(), "RalroTra_WV2");

                var envOptions = new CoreWebView2EnvironmentOptions();
                var env = await CoreWebView2Environment.CreateAsync(null, dataFolder, envOptions);
                await webView.EnsureCoreWebView2Async(env);
                Log.Debug("Render", "WebView2 готов: " + env.BrowserVersionString);

                // The page files are expected in an html folder next to the plugin assembly.
                string dllPath = System.Reflection.Assembly.GetExecutingAssembly().Location;
                string dllDir = System.IO.Path.GetDirectoryName(dllPath);
                string htmlFolder = System.IO.Path.Combine(dllDir, "html");

                bool indexExists = File.Exists(
                    System.IO.Path.Combine(htmlFolder, "index.html"));
                // Returning here skips navigation, so _isLoaded stays false and later UpdateImage
                // calls only store their image.
                if (!indexExists)
                {
                    Log.Error("Render", "не найден index.html в " + htmlFolder);
                    MessageBox.Show("Не найден файл страницы рендера:\n" + htmlFolder);
                    return;
                }

                // The key script is added only for a non-empty key. Like the scripts below, it
                // runs on each new document before the page's own scripts.
                if (!string.IsNullOrEmpty(_initialApiKey))
                {
                    await webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
                        WebViewBridge.ApiKey(_initialApiKey));
                }

                // Перенаправляем console.* страницы в журнал Revit: сами ошибки
                // иначе остаются в консоли WebView2, которую в окне Revit не открыть.
                await webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(@"
(function () {
    // Флаги совпадают с теми, что проверяет собственный шим страницы index.html,
    // поэтому второй перехватчик не установится и в лог не пойдут дубли.
    if (window.__luchConsoleHooked || window.__luchLogShim) return;
    window.__luchConsoleHooked = true;
    window.__luchLogShim = true;
    function send(level, args) {
        try {
            if (!window.chrome || !chrome.webview) return;
            var parts = [];
            for (var i = 0; i < args.length; i++) {
                var a = args[i];
                try { parts.push(typeof a === 'object' && a !== null ? JSON.stringify(a) : String(a)); }
                catch (e) { parts.push('[' + typeof a + ']'); }
            }
            chrome.webview.postMessage(JSON.stringify({ type: 'log', level: level, text: parts.join(' ') }));
        } catch (e) { }
    }
    var log = console.log, warn = console.warn, err = console.error;
    console.log = function () { send('info', arguments); if (log) log.apply(console, arguments); };
    console.warn = function () { send('warn', arguments); if (warn) warn.apply(console, arguments); };
    console.error = function () { send('error', arguments); if (err) err.apply(console, arguments); };
    window.addEventListener('error', function (e) {
        send('error', ['JS error: ' + (e.message || '') + ' @ ' + (e.filename || '?') + ':' + (e.lineno || 0)]);
    });
    window.addEventListener('unhandledrejection', function (e) {
        var r = e && e.reason;
        send('error', ['JS promise: ' + ((r && r.message) || String(r))]);
    });
})();
");

                // Defines the receivers that SendDataChunked calls. luchImageBegin resets the
                // buffer, luchImageChunk appends one piece, and luchImageEnd joins the pieces,
                // resets the buffer and passes the joined string to receiveRevitImage if the page
                // defines it.
                await webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(@"
                    window.__luchImg = { parts: [], total: 0 };
                    window.luchImageBegin = function (n) { window.__luchImg = { parts: [], total: n }; };
                    window.luchImageChunk = function (t) { window.__luchImg.parts.push(t); };
                    window.luchImageEnd = function () {
                        var b64 = window.__luchImg.parts.join('');
                        window.__luchImg = { parts: [], total: 0 };
                        if (window.receiveRevitImage) window.receiveRevitImage(b64);
                    };
                ");

                // Both the console-forwarding JSON and START_RENDER arrive through this handler.
                webView.CoreWebView2.WebMessageReceived += CoreWebView2_WebMessageReceived;
                webView.CoreWebView2.ProcessFailed += (s, e) =>
                {
                    Log.Error("Render", "процесс WebView2 упал: " + e.ProcessFailedKind.ToString());
                };
                // Maps the virtual host to the local html folder, so the page is served from local
                // files under an https origin.
                webView.CoreWebView2.SetVirtualHostNameToFolderMapping(
                    "render-page.example", htmlFolder,
                    CoreWebView2HostResourceAccessKind.Allow);
                // Страницу загружаем только СЕЙЧАС, после того как все документы со
                // скриптами уже зарегистрированы выше.
                webView.NavigationCompleted += (s, e) =>
                {
                    // A failed navigation leaves _isLoaded false, so snapshots keep waiting in
                    // _pendingImage.
                    _isLoaded = e.IsSuccess;
                    Log.Info("Render", "страница загружена: " + (e.IsSuccess ? "OK" : "ошибка " + e.WebErrorStatus.ToString()) + ", картинка: " + (_pendingImage != null ? "есть" : "нет"));
                    // Calls made to SetCropSelection before loading return without effect, so the
                    // current overlay choice is reapplied on every load.
                    SetCropSelection(FrameOverlay.Orientation, FrameOverlay.Ratio);
                    if (_pendingImage != null)
                    {
                        SendData();
                    }
                };
                // Setting Source starts navigation, which is why it comes after all scripts and
                // handlers are registered.
                webView.Source = new Uri("https://render-page.example/index.html");
                Log.Debug("Render", "запрос страницы: https://render-page.example/index.html");
            }
            catch (Exception ex)
            {
                Log.Error("Render", "не удалось инициализировать WebView2", ex);
                MessageBox.Show("Не удалось открыть окно рендера: " + ex.Message + "\n\nЛог: " + Log.FilePath);
            }
        }

        /// <summary>
        /// Dispatches page messages. START_RENDER raises the external event, a "LOG:" prefix and
        /// JSON with type "log" are forwarded to the log at the matching level, and anything else
        /// is logged shortened.
        /// </summary>
        private void CoreWebView2_WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            string message = null;
            try
            {
                // The WebView2 API throws here when the page posted something other than a string,
                // for example a plain object. Such messages are dropped.
                message = e.TryGetWebMessageAsString();
            }
            catch (Exception ex)
            {
                Log.Warn("Render", "сообщение не прочитано: " + ex.Message);
                return;
            }
            if (string.IsNullOrEmpty(message)) return;

            if (message == "START_RENDER")
            {
                Log.Info("Render", "страница запросила рендер");
                if (_renderEvent != null)
                {
                    _renderEvent.Raise();
                }
                else
                {
                    Log.Warn("Render", "внешнее событие рендера не передано в окно");
                }
                return;
            }

            // Сообщения из перехваченного console.*: "LOG:уровень текст".
            if (message.StartsWith("LOG:", StringComparison.Ordinal))
            {
                // For "LOG:warn disk low", payload is "warn disk low" and space is 4, so the level
                // is "warn" and the text is "disk low". With no space, or a space at index 0, the
                // level defaults to info and the whole payload becomes the text.
                string payload = message.Substring(4);
                int space = payload.IndexOf(' ');
                string lvl = space > 0 ? payload.Substring(0, space) : "info";
                string txt = space > 0 ? payload.Substring(space + 1) : payload;
                if (lvl == "error") Log.Error("Render JS", txt);
                else if (lvl == "warn") Log.Warn("Render JS", txt);
                else Log.Info("Render JS", txt);
                return;
            }

            // Тот же формат в JSON: шим страницы шлёт type=log.
            if (Json.Field(message, "type") == "log")
            {
                // A missing level falls back to info, and a missing text logs an empty line.
                string lvl = Json.Field(message, "level") ?? "info";
                string txt = Json.Field(message, "text") ?? "";
                if (lvl == "error") Log.Error("Render JS", txt);
                else if (lvl == "warn") Log.Warn("Render JS", txt);
                else Log.Info("Render JS", txt);
                return;
            }

            Log.Debug("Render", "сообщение страницы: " + Json.Short(message, 160));
        }

        /// <summary>
        /// Public entry point for frame changes. Empty arguments default to landscape and 16:9.
        /// Before the page has loaded, the call is dropped, and NavigationCompleted later resends
        /// FrameOverlay's current values.
        /// </summary>
        public async void SetCropSelection(string orientation, string ratio)
        {
            try
            {
                var core = webView == null ? null : webView.CoreWebView2;
                if (core == null || !_isLoaded)
                {
                    // Выбор применится при следующей загрузке страницы.
                    return;
                }

                string side = string.IsNullOrEmpty(orientation) ? "landscape" : orientation;
                string size = string.IsNullOrEmpty(ratio) ? "16:9" : ratio;
                Log.Info("Frame", "кадр -> рендер: " + side + " / " + size);

                // The && guard makes a missing page function evaluate to a falsy value instead of
                // throwing. RunJs logs any result other than null or true.
                await RunJs(core,
                    "window.luchSetCropSelection && window.luchSetCropSelection(" +
                    WebViewBridge.Quote(side) + "," + WebViewBridge.Quote(size) + ")",
                    "frame");
            }
            catch (Exception ex)
            {
                Log.Error("Frame", "не удалось передать кадр в страницу", ex);
            }
        }

        private void OnActivated(object sender, EventArgs e)
        {
            FrameOverlay.Disable();
        }

        /// <summary>
        /// Stores the image first, so a call made before loading is delivered by
        /// NavigationCompleted instead of being lost.
        /// </summary>
        public void UpdateImage(string img)
        {
            _pendingImage = img;
            Log.Debug("Render", "картинка для окна: " + (img == null ? "нет" : img.Length + " симв."));
            if (_isLoaded)
            {
                SendData();
            }
        }

        /// <summary>
        /// Takes ownership of the pending image before the first await. An UpdateImage call during
        /// the send therefore becomes a fresh pending image, sent when this send ends, so the
        /// chunks of two images never share the page buffer at once.
        /// </summary>
        private async void SendData()
        {
            if (_sending) return;
            // Сначала одна строка целиком.
            string img = _pendingImage;
            _pendingImage = null;
            if (string.IsNullOrEmpty(img)) return;
            _sending = true;

            try
            {
                var core = webView == null ? null : webView.CoreWebView2;
                if (core == null)
                {
                    Log.Warn("Render", "SendData: CoreWebView2 = null");
                    return;
                }
                // The last expression of the script becomes the result. ExecuteScriptAsync returns
                // it JSON-encoded, with quotes, which is why the check uses IndexOf and not
                // equality.
                string js = "if(window.receiveRevitImage){ window.receiveRevitImage('" + img + "'); 'ok'; } else { 'no-function'; }";
                string result = await core.ExecuteScriptAsync(js);
                if (result != null && result.IndexOf("no-function", StringComparison.Ordinal) >= 0)
                {
                    Log.Error("Render", "в странице нет receiveRevitImage — картинка не принята");
                    return;
                }
                Log.Info("Render", "картинка отправлена одной строкой: " + img.Length + " симв.");
            }
            catch (Exception ex)
            {
                // Only an exception leads to the chunked path. A 'no-function' result has already
                // returned above.
                Log.Warn("Render", "одна строка не прошла (" + ex.Message + "), пробую частями");
                await SendDataChunked(img);
            }
            finally
            {
                _sending = false;
                if (_pendingImage != null && _isLoaded) SendData();
            }
        }

        private async Task SendDataChunked(string img)
        {
            try
            {
                var core = webView == null ? null : webView.CoreWebView2;
                if (core == null) return;

                int chunkSize = 200000;
                // Ceiling division. For a 450000-character image, (450000 + 199999) / 200000 gives
                // 3 chunks.
                int total = (img.Length + chunkSize - 1) / chunkSize;
                await RunJs(core, "window.luchImageBegin(" + total + ")", "img-begin");

                for (int i = 0; i < total; i++)
                {
                    int start = i * chunkSize;
                    // The last chunk gets the remainder. In the example, start is 400000, so len
                    // is 450000 - 400000 = 50000.
                    int len = Math.Min(chunkSize, img.Length - start);
                    await RunJs(core,
                        "window.luchImageChunk('" + img.Substring(start, len) + "')",
                        "img-chunk");
                }

                // RunJs catches its own errors, so a failed chunk is logged and the remaining
                // chunks and luchImageEnd still run.
                await RunJs(core, "window.luchImageEnd()", "img-end");
                Log.Info("Render", "картинка отправлена частями: " + total + " кусков");
            }
            catch (Exception ex)
            {
                Log.Error("Render", "не удалось отправить картинку частями", ex);
            }
        }

        /// <summary>
        /// Never throws. A result of "null" (the script returned undefined) or "true" counts as
        /// normal, and any other non-empty result is logged as a warning, truncated to 300
        /// characters.
        /// </summary>
        private static async Task RunJs(CoreWebView2 core, string js, string label)
        {
            try
            {
                string result = await core.ExecuteScriptAsync(js);
                if (!string.IsNullOrEmpty(result) && result != "null" && result != "true")
                {
                    Log.Warn("Render", label + ": " + Json.Short(result, 300));
                }
            }
            catch (Exception ex)
            {
                Log.Error("Render", label + ": вызов JS не выполнен", ex);
            }
        }
    }
}
