/*
 * Builds the JavaScript that the host injects into a WebView2 page. It holds a console hook that
 * sends page logs and uncaught errors back to C# as JSON through chrome.webview.postMessage, and a
 * short script that sets the API key as page globals. Quote is the shared escaping step: it turns
 * any C# string into a single-quoted JS literal, so ApiKey can place user input into script text
 * without breaking the script.
 */
using System;
using System.Text;

namespace RalroTra
{
    /// <summary>Support for injecting data/scripts into a WebView2 page.</summary>
    internal static class WebViewBridge
    {
        /// <summary>
        /// Entry script — mirrors console.log/warn/error and uncaught JS errors into C#
        /// as {type:'log', level, text}. Guard flags prevent a second hook.
        /// </summary>
        public const string ConsoleHook =
@"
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
";

        /// <summary>Escaping a string into a JS literal.</summary>
        public static string Quote(string value)
        {
            // The literal opens with a single quote and each character is then copied or replaced
            // by its escape, so null or empty input yields ''.
            var sb = new StringBuilder("'");
            string s = value ?? "";
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                switch (c)
                {
                    case '\\': sb.Append(@"\\"); break;
                    case '\'': sb.Append(@"\'"); break;
                    case '"': sb.Append(@"\"""); break;
                    case '\r': sb.Append(@"\r"); break;
                    case '\n': sb.Append(@"\n"); break;
                    case '\t': sb.Append(@"\t"); break;
                    // These two separators are escaped because older JavaScript engines treat them
                    // as line terminators, which end a string literal.
                    case '\u2028': sb.Append(@"\u2028"); break;
                    case '\u2029': sb.Append(@"\u2029"); break;
                    default:
                        if (c < 0x20) sb.Append(@"\u" + ((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            return sb.Append('\'').ToString();
        }

        /// <summary>Script that sets global variables for API key forwarding to the backend.</summary>
        public static string ApiKey(string key)
        {
            // The same quoted key goes into both globals. A null key becomes '', so the page sees
            // an empty string rather than undefined. For example, the key ab'c produces
            // window.REVIT_API_KEY = 'ab\'c'.
            string q = Quote(key ?? "");
            return "window.REVIT_API_KEY = " + q + ";window.__JALVOTIA_KEY__ = " + q + ";window.JALVOTIA_HOST = 'revit';";
        }
    }
}
