/*
 * Hosts the model catalog page in an embedded WebView2 browser and turns the page's messages into
 * calls on ImportCollector. Once a model is complete, it asks Revit to import it. InitAsync runs
 * on Loaded: it creates a browser environment with its own data folder, registers scripts that run
 * in every new document (API key, console forwarding, a send helper), subscribes to messages, and
 * only then navigates. OnMessage tries the pipe protocol first and falls back to JSON. Both
 * protocols feed the same collector, so a model must arrive as a begin message, then its data
 * parts, then an end message, and App.ImportEvent must already exist from startup.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using Microsoft.Web.WebView2.Core;

namespace RalroTra
{
    /// <summary>
    /// Окно каталога 3D-моделей на WebView2 с отдельной папкой данных.
    ///
    /// Передача данных в C#:
    ///   window.chrome.webview.postMessage("begin|<ТИТУЛ>")
    ///   window.chrome.webview.postMessage("obj|<КУСОК>")   — много подряд
    ///   window.chrome.webview.postMessage("meta|<JSON>")
    ///   window.chrome.webview.postMessage("mtl|<MTL>")
    ///   window.chrome.webview.postMessage("tex|<ИМЯ>|<base64>")
    ///   window.chrome.webview.postMessage("tex_begin|<ИМЯ>")  /  tex_chunk  /  tex_end
    ///   window.chrome.webview.postMessage("end")
    /// </summary>
    public class CatalogWindow : Window
    {
        /// <summary>
        /// The browser control is the window's entire content.
        /// </summary>
        private readonly Microsoft.Web.WebView2.Wpf.WebView2 _web =
            new Microsoft.Web.WebView2.Wpf.WebView2();

        private readonly string _apiKey;

        // Счётчики для лога: сколько кусков OBJ пришло и сколько символов.
        private int _objChunks;
        /// <summary>
        /// Reset on "begin" and "import_begin". Only pipe "obj" messages increment them, so the
        /// JSON path always logs nothing for them.
        /// </summary>
        private long _objChars;

        public CatalogWindow(string apiKey)
        {
            _apiKey = apiKey;

            Title = "Jalvotia Render — каталог моделей";
            Width = 1200;
            Height = 800;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Content = _web;

            // An async lambda on an event is async void. InitAsync catches its own exceptions, so
            // none escape to the WPF dispatcher.
            Loaded += async (s, e) => await InitAsync();
            Closed += (s, e) => Log.Info("Catalog", "окно каталога закрыто");
        }

        private async System.Threading.Tasks.Task InitAsync()
        {
            try
            {
                Log.Info("Catalog", "открытие каталога, ключ API: " + Log.MaskKey(_apiKey));

                // Своя папка данных WebView2.
                string dataFolder = Path.Combine(Path.GetTempPath(), "RalroTra_WV2_Catalog");
                CoreWebView2EnvironmentOptions opts = new CoreWebView2EnvironmentOptions();
                // A data folder under the temp path keeps this browser profile separate from
                // WebView2 instances that use other folders. The null first argument uses the
                // installed runtime.
                CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, dataFolder, opts);
                // CoreWebView2 is null until this completes, so every use of it below must come
                // after this await.
                await _web.EnsureCoreWebView2Async(env);
                Log.Debug("Catalog", "WebView2 готов, версия: " + env.BrowserVersionString
                    + ", данные: " + dataFolder);

                string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string htmlFolder = Path.Combine(dir, "html");
                string filePath = Path.Combine(htmlFolder, "catalog.html");

                // Without the page file, the window stays open but blank once the message box is
                // dismissed.
                if (!File.Exists(filePath))
                {
                    Log.Error("Catalog", "не найден файл страницы: " + filePath);
                    MessageBox.Show("Не найден файл каталога:\n" + filePath);
                    return;
                }

                // API-ключ и перехват консоли — до первой навигации.
                if (!string.IsNullOrEmpty(_apiKey))
                {
                    // Registered scripts run in each new document before the page's own scripts,
                    // which is why they are added before Source is set. Without a key, no key
                    // script is injected.
                    await _web.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
                        WebViewBridge.ApiKey(_apiKey));
                }

                // Forwards console output and JS errors as JSON objects with type "log". OnMessage
                // passes these to HandleJson because they begin with '{'.
                await _web.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(@"
(function () {
    // Флаги совпадают с теми, что проверяет собственный шим страницы index.html,
    // поэтому второй перехватчик не установится и в лог не пойдут дубли.
    if (window.__jalvotiaConsoleHooked || window.__jalvotiaLogShim) return;
    window.__jalvotiaConsoleHooked = true;
    window.__jalvotiaLogShim = true;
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

                // Helper for the page: send("obj", text) posts "obj|text", the pipe form that
                // TryHandlePipe parses. A null payload becomes an empty body.
                await _web.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
                    "window.jalvotiaRevit = window.jalvotiaRevit || {};" +
                    "window.jalvotiaRevit.host = 'revit';" +
                    "window.jalvotiaRevit.send = function (kind, payload) {" +
                    "  try { chrome.webview.postMessage(kind + '|' + (payload == null ? '' : payload)); }" +
                    "  catch (e) { console.log('jalvotiaRevit.send error: ' + e); }" +
                    "};");

                // Handlers are attached before navigation so that the first messages and the load
                // result are not missed.
                _web.CoreWebView2.WebMessageReceived += OnMessage;
                _web.NavigationCompleted += (s, e) =>
                {
                    Log.Info("Catalog", "страница загружена: "
                        + (e.IsSuccess ? "OK" : "ошибка " + e.WebErrorStatus.ToString()));
                };
                // Maps a virtual host name to the html folder, so the page loads over https from
                // local files rather than from a file URI.
                _web.CoreWebView2.SetVirtualHostNameToFolderMapping(
                    "luchrender.local", htmlFolder, CoreWebView2HostResourceAccessKind.Allow);
                _web.Source = new Uri("https://luchrender.local/catalog.html");
            }
            catch (Exception ex)
            {
                Log.Error("Catalog", "не удалось открыть каталог", ex);
                MessageBox.Show("Не удалось открыть каталог: " + ex.Message
                    + "\n\nЛог: " + Log.FilePath);
            }
        }

        // ------------------------------------------------------------------
        // Приём сообщений от страницы.
        // Основной путь — однострочный протокол с разделителем «|»,
        // запасной — JSON с полем type.
        // ------------------------------------------------------------------
        private void OnMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            string raw = null;
            try
            {
                // Reading as a string fails when the page posted a non-string value; such messages
                // are logged and dropped.
                raw = e.TryGetWebMessageAsString();
            }
            catch (Exception ex)
            {
                Log.Warn("Catalog", "сообщение не прочитано: " + ex.Message);
                return;
            }
            if (string.IsNullOrEmpty(raw))
            {
                return;
            }

            try
            {
                // Long messages, such as OBJ chunks or base64 textures, are logged as their length
                // plus the first 80 characters. Substring is in range because the length exceeds
                // 300 here.
                if (raw.Length > 300)
                {
                    Log.Debug("Catalog", "сообщение " + raw.Length + " симв.: "
                        + raw.Substring(0, 80).Replace("\r", " ").Replace("\n", " ") + "…");
                }
                else
                {
                    Log.Debug("Catalog", "сообщение: " + raw.Replace("\r", " ").Replace("\n", " "));
                }

                // Messages that the pipe parser does not claim go on to the JSON parser.
                if (TryHandlePipe(raw))
                {
                    return;
                }

                HandleJson(raw);
            }
            catch (Exception ex)
            {
                Log.Error("Catalog", "ошибка разбора сообщения страницы", ex);
            }
        }

        /// <summary>
        /// Однострочный протокол «КОМАНДА|данные». Возвращает true, если
        /// сообщение обработано.
        /// </summary>
        private bool TryHandlePipe(string raw)
        {
            // A leading '{' marks JSON, so the pipe parser declines the message right away.
            if (raw.Length == 0 || raw[0] == '{')
            {
                return false;
            }

            // Only the first '|' splits the message: "tex|a.png|DATA" gives cmd "tex" and body
            // "a.png|DATA". With no bar, or with bar at 0 (an empty command), the message falls
            // back to HandleJson.
            int bar = raw.IndexOf('|');
            if (bar <= 0)
            {
                return false;
            }

            string cmd = raw.Substring(0, bar);
            string body = raw.Substring(bar + 1);

            switch (cmd)
            {
                case "begin":
                    _objChunks = 0;
                    _objChars = 0;
                    ImportCollector.Begin(body);
                    return true;

                case "obj":
                    ImportCollector.AddObjChunk(body);
                    _objChunks++;
                    _objChars += body.Length;
                    // Logs on chunk 1 and then on chunks 20, 40, 60 and so on, so large models do
                    // not flood the log.
                    if (_objChunks == 1 || _objChunks % 20 == 0)
                    {
                        Log.Debug("Catalog", "OBJ кусков: " + _objChunks
                            + ", символов: " + _objChars);
                    }
                    return true;

                case "meta":
                    ImportCollector.SetMeta(body);
                    return true;

                case "mtl":
                    ImportCollector.AddMtl(body);
                    return true;

                case "tex":
                    // The body splits again at its first '|', with the name before it and the data
                    // after. A missing or empty name is consumed with a warning rather than passed
                    // to JSON parsing.
                    int texBar = body.IndexOf('|');
                    if (texBar <= 0)
                    {
                        Log.Warn("Catalog", "текстура без имени — пропущена");
                        return true;
                    }
                    ImportCollector.AddTexture(body.Substring(0, texBar), body.Substring(texBar + 1));
                    return true;

                case "tex_begin":
                    ImportCollector.BeginTextureChunks(body);
                    return true;

                case "tex_chunk":
                    ImportCollector.AddTextureChunk(body);
                    return true;

                case "tex_end":
                    ImportCollector.EndTextureChunks();
                    return true;

                case "end":
                    // These counters cover pipe "obj" messages only, accumulated since the last
                    // "begin".
                    Log.Info("Catalog", "модель передана: OBJ " + _objChars
                        + " симв. в " + _objChunks + " кусках");
                    RaiseImport();
                    return true;
            }

            // Unknown commands fall through to HandleJson, where a message without a type field is
            // dropped.
            return false;
        }

        /// <summary>JSON целиком.</summary>
        private void HandleJson(string raw)
        {
            // Messages with no readable type are dropped silently, unless they contain "import_";
            // those are logged as a warning so that a malformed import message leaves a trace.
            string type = Json.Field(raw, "type");
            if (string.IsNullOrEmpty(type))
            {
                if (raw.IndexOf("import_", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    Log.Warn("Catalog", "сообщение с import_ без поля type — пропущено");
                }
                return;
            }

            switch (type)
            {
                case "log":
                    // A missing level defaults to info, and any level other than "error" or "warn"
                    // is also logged as info.
                    string level = Json.Field(raw, "level") ?? "info";
                    string text = Json.Field(raw, "text") ?? "";
                    if (level == "error")
                    {
                        Log.Error("Catalog JS", text);
                    }
                    else if (level == "warn")
                    {
                        Log.Warn("Catalog JS", text);
                    }
                    else
                    {
                        Log.Info("Catalog JS", text);
                    }
                    break;

                case "ready":
                    Log.Info("Catalog", "страница сообщила о готовности");
                    break;

                case "import_begin":
                    // The JSON path resets the same counters as "begin", but nothing on this path
                    // increments them.
                    _objChunks = 0;
                    _objChars = 0;
                    ImportCollector.BeginB64(Json.Field(raw, "title"), Json.Int(raw, "chunks"));
                    break;

                case "import_chunk":
                    ImportCollector.AddB64Chunk(Json.Int(raw, "index"), Json.Field(raw, "data"));
                    break;

                case "import_mtl":
                    ImportCollector.AddB64Mtl(Json.Field(raw, "mtl"));
                    break;

                case "import_meta":
                    ImportCollector.SetMeta(Json.Field(raw, "json"));
                    break;

                case "import_tex":
                    ImportCollector.AddB64Texture(Json.Field(raw, "name"), Json.Field(raw, "data"));
                    break;

                case "import_end":
                    Log.Info("Catalog", "модель передана (JSON/base64)");
                    RaiseImport();
                    break;

                default:
                    Log.Debug("Catalog", "неизвестный тип сообщения: " + type);
                    break;
            }
        }

        /// <summary>
        /// Both end messages lead here. The event is raised only if startup created it and the
        /// collector reports data. Raise only queues the request, so the import itself runs later
        /// on Revit's thread.
        /// </summary>
        private void RaiseImport()
        {
            try
            {
                if (App.ImportEvent == null)
                {
                    Log.Warn("Import", "внешнее событие импорта не создано");
                    return;
                }
                if (!ImportCollector.HasData)
                {
                    Log.Warn("Import", "нечего импортировать: данные модели не пришли");
                    return;
                }
                App.ImportEvent.Raise();
                Log.Info("Import", "запрос импорта передан на поток Revit");
            }
            catch (Exception ex)
            {
                Log.Error("Import", "не удалось поднять событие импорта", ex);
            }
        }
    }
}
