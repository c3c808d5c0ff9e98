/*
 * Places a small image in front of a ribbon tab's caption after start-up. Apply queues the first
 * Attempt on the WPF dispatcher at idle priority. Each Attempt reaches the ribbon by reflection,
 * searches its visual tree for a TextBlock whose text equals the tab title, and edits that header;
 * while this fails, it retries on a 400 ms timer. Everything runs on the UI thread, and any
 * failure is only logged, so the tab keeps its plain caption.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Autodesk.Revit.UI;

namespace RalroTra;

/// <summary>
/// Иконка перед надписью «JalvotiaRender» на вкладке ленты.
///
/// Иконка вставляется внутрь заголовка вкладки: панели при этом пересоздавать не надо,
/// уже добавленные кнопки целы.
///
/// Поиск идёт через неофициальные, но широко используемые классы каркаса ленты
/// (Autodesk.Windows.ComponentManager), и при любой неожиданности действие
/// пропускается молча — вкладка просто останется без иконки.
/// </summary>
internal static partial class RibbonTabIcon
{
    /// <summary>
    /// The first try plus 25 retries at 400 ms each gives 26 tries spread over about ten seconds.
    /// </summary>
    private const int MaxAttempts = 25;   // ~10 секунд: вкладка может появиться не сразу

    public static void Apply(string tabTitle, string tabText, string imagePath)
    {
        try
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null)
            {
                Log.Warn("Start", "диспетчер WPF недоступен — иконка вкладки не поставлена");
                return;
            }
            // ApplicationIdle delays the first search until work of higher priority already in the
            // dispatcher queue has run.
            dispatcher.BeginInvoke(new Action(() => Attempt(tabTitle, tabText, imagePath, MaxAttempts)),
                DispatcherPriority.ApplicationIdle);
        }
        catch (Exception ex)
        {
            Log.Warn("Start", "иконка вкладки: " + ex.Message);
        }
    }

    private static void Attempt(string tabTitle, string tabText, string imagePath, int attemptsLeft)
    {
        try
        {
            if (GetRibbon() is DependencyObject ribbon)
            {
                var parts = FindHeader(ribbon, tabTitle);
                // A false result, such as a header not found yet or an image that will not load,
                // falls through to a retry.
                if (parts != null && ApplyToHeader(parts, tabText, imagePath)) return;
            }
        }
        catch (Exception ex)
        {
            Log.Warn("Start", "поиск вкладки в заголовке ленты: " + ex.Message);
        }

        if (attemptsLeft <= 0)
        {
            Log.Warn("Start", "иконку в заголовок вкладки поставить не удалось — останется символ ◆");
            return;
        }

        // The timer is created on the dispatcher thread and stopped at its first tick, so each
        // retry is a single callback on the UI thread.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            Attempt(tabTitle, tabText, imagePath, attemptsLeft - 1);
        };
        timer.Start();
    }

    private static object? GetRibbon()
    {
        try
        {
            // Здесь только загрузка: если сборка изменилась — дальше пойдёт рефлексия, а не краш.
            var assembly = Assembly.Load("AdWindows");
            // Every member is looked up by name, so a missing type or property yields null instead
            // of an exception.
            var managerType = assembly?.GetType("Autodesk.Windows.ComponentManager");
            var ribbonProperty = managerType?.GetProperty("Ribbon", BindingFlags.Public | BindingFlags.Static);
            return ribbonProperty?.GetValue(null);
        }
        catch (Exception ex)
        {
            // AdWindows может быть недоступен — тогда иконка просто не ставится.
            Log.Debug("Start", "ComponentManager.Ribbon недоступен: " + ex.Message);
            return null;
        }
    }

    /// <summary>Найденный текст заголовка вкладки и его контейнер.</summary>
    private sealed class HeaderParts
    {
        public TextBlock Text = null!;
        public ContentControl? Host;
    }

    private static HeaderParts? FindHeader(DependencyObject root, string title)
    {
        int count = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            // The search is depth-first and the first exact ordinal match wins. The enclosing
            // ContentControl is found now for use by the fallback path.
            if (child is TextBlock text && string.Equals(text.Text, title, StringComparison.Ordinal))
                return new HeaderParts { Text = text, Host = FindAncestor<ContentControl>(text) };

            var nested = FindHeader(child, title);
            if (nested != null) return nested;
        }
        return null;
    }

    /// <summary>Ближайший предок нужного типа в визуальном дереве, или null.</summary>
    private static T FindAncestor<T>(DependencyObject child) where T : DependencyObject
    {
        for (var parent = VisualTreeHelper.GetParent(child); parent != null; parent = VisualTreeHelper.GetParent(parent))
        {
            if (parent is T found) return found;
        }
        return null;
    }

    /// <summary>
    /// Заменяет заголовок вкладки на «иконка + текст».
    /// </summary>
    private static bool ApplyToHeader(HeaderParts parts, string tabText, string imagePath)
    {
        var bitmap = LoadImage(imagePath);
        if (bitmap == null) return false;

        // В первую очередь иконка вставляется в ту же панель, где лежит текст, прямо перед ним.
        var siblingHost = VisualTreeHelper.GetParent(parts.Text) as Panel;
        // In a StackPanel or WrapPanel, inserting at the text's index places the image just before
        // the caption and leaves the existing header in place.
        if (siblingHost is StackPanel or WrapPanel)
        {
            int index = siblingHost.Children.IndexOf(parts.Text);
            if (index >= 0)
            {
                siblingHost.Children.Insert(index, CreateImage(bitmap));
                // After this the caption shows tabText, so a later search for the old title no
                // longer matches unless the two strings are equal.
                parts.Text.Text = tabText;
                Log.Info("Start", "иконка вставлена в заголовок вкладки, текст: «" + tabText + "»");
                return true;
            }
        }

        // Otherwise the host's whole content is replaced by a new horizontal panel holding the
        // image and a fresh TextBlock.
        if (parts.Host != null)
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            panel.Children.Add(CreateImage(bitmap));
            panel.Children.Add(new TextBlock { Text = tabText, VerticalAlignment = VerticalAlignment.Center });
            parts.Host.Content = panel;
            Log.Info("Start", "заголовок вкладки заменён: иконка + «" + tabText + "»");
            return true;
        }

        Log.Debug("Start", "не удалось вставить иконку в заголовок вкладки (неизвестный шаблон)");
        return false;
    }

    private static Image CreateImage(BitmapImage bitmap)
    {
        // 16 by 16 with a 4-unit right margin, which forms the gap before the caption.
        var image = new Image
        {
            Source = bitmap,
            Width = 16,
            Height = 16,
            Margin = new Thickness(0, 0, 4, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        // Качественное уменьшение до 16 px — иначе иконку размоет.
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
        return image;
    }

    private static BitmapImage? LoadImage(string path)
    {
        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            // The path must be absolute. A relative path throws here and is reported as no image.
            image.UriSource = new Uri(path, UriKind.Absolute);
            image.CacheOption = BitmapCacheOption.OnLoad;   // не держать файл открытым
            image.EndInit();
            // Freezing makes the bitmap read-only, so every image created from it can share it.
            image.Freeze();
            return image;
        }
        catch (Exception ex)
        {
            Log.Warn("Start", "иконка вкладки не загружена (" + path + "): " + ex.Message);
            return null;
        }
    }
}
