/*
 * Sets up the add-in when Revit starts. It installs crash logging, creates the two external events
 * that let modeless windows ask for work on Revit's thread, builds one ribbon tab with four
 * panels, and on shutdown closes any open windows. Buttons name their command classes by full type
 * string, so each string must match a command class in this assembly. App exposes its events,
 * window manager and ratio pulldown as static fields that commands and windows read later, so
 * OnStartup must run before any of them is used. MainWindowManager holds one reference each to the
 * render and catalog windows, reuses them while they are loaded, and routes images and frame
 * settings to the render window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Autodesk.Revit.UI;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using System.Windows.Media.Imaging;

namespace RalroTra
{
    /// <summary>
    /// The static members here are the state shared by startup, ribbon commands and windows. They
    /// stay null until OnStartup reaches them, so a startup that fails partway leaves some of them
    /// null.
    /// </summary>
    public class App : IExternalApplication
    {
        /// <summary>
        /// Used to create the tab, to add every panel and to set the tab icon, so all of them land
        /// on the same tab; changing it renames the tab for every panel at once.
        /// </summary>
        public const string TabName = "◆ Jalvotia Render";

        public static MainWindowManager WindowManager;
        public static PulldownButton RatioPulldown;
        /// <summary>
        /// Held as the interface type. Revit only needs the instance passed to
        /// ExternalEvent.Create; the windows work with the event objects.
        /// </summary>
        public static IExternalEventHandler RenderHandler;
        /// <summary>
        /// Passed into each new render window. ImportEvent, by contrast, is raised by the catalog
        /// window once a model has fully arrived.
        /// </summary>
        public static ExternalEvent RenderEvent;
        public static ExternalEvent ImportEvent;
        public static ImportRequestHandler ImportHandler;

        /// <summary>
        /// Maps ratio text such as "16:9" to its pulldown button. Filled by AddRatioGroup; if a
        /// ratio appears in both groups, the first entry is kept.
        /// </summary>
        public static readonly Dictionary<string, PushButton> RatioButtons = new Dictionary<string, PushButton>();

        public Result OnStartup(UIControlledApplication application)
        {
            // Any exception below is caught at the end of the method. It is logged, shown in a
            // dialog together with the log path, and startup returns Failed.
            try
            {
                // Перехват необработанных исключений.
                Log.InstallCrashHandlers();

                // These stay "?" if reading the version throws, so the session header is still
                // written.
                string revitVersion = "?";
                string revitBuild = "?";
                try
                {
                    revitVersion = application.ControlledApplication.VersionNumber;
                    revitBuild = application.ControlledApplication.VersionBuild;
                }
                catch (Exception ex)
                {
                    Log.Warn("Start", "версия Revit не определена: " + ex.Message);
                }

                // Шапка сессии.
                Log.Start(revitVersion, revitBuild);
                Log.Info("Start", "OnStartup, версия плагина " + Log.Version);

                // Внешние события Revit.
                RenderHandler = new RenderRequestHandler();
                // The events are created during startup, inside a Revit API context. Modeless
                // windows later call Raise on them, and Revit runs the handler on its own thread
                // when it is idle.
                RenderEvent = ExternalEvent.Create(RenderHandler);
                ImportHandler = new ImportRequestHandler();
                ImportEvent = ExternalEvent.Create(ImportHandler);

                // Created after the events because each new render window takes App.RenderEvent in
                // its constructor.
                WindowManager = new MainWindowManager();

                Log.Debug("Start", "внешние события созданы (рендер, импорт)");

                try
                {
                    // CreateRibbonTab throws when a tab with this name already exists. That
                    // failure is only logged, and the panels below are added to the existing tab.
                    application.CreateRibbonTab(TabName);
                }
                catch (Exception ex) { Log.Warn("Start", "вкладка уже существует: " + ex.Message); }

                // Buttons are bound by assembly path plus full class name. Icons are looked up in
                // an images folder next to the DLL.
                string assemblyPath = Assembly.GetExecutingAssembly().Location;
                string assemblyFolder = Path.GetDirectoryName(assemblyPath);
                Log.Debug("Start", "папка плагина: " + assemblyFolder);

                // Панель «Jalvotia Render»: рендер текущего вида.
                RibbonPanel panelRender = application.CreateRibbonPanel(TabName, "Jalvotia Render");
                {
                    // The internal name must be unique on the ribbon. The last argument is the
                    // class Revit will instantiate, here CommandRender from Commands.cs.
                    PushButtonData bd = new PushButtonData("btnRender_v9", "Рендер", assemblyPath, "RalroTra.CommandRender");
                    bd.LargeImage = GetImage(assemblyFolder, "images", "render_32.png");
                    bd.Image = GetImage(assemblyFolder, "images", "render_16.png");
                    bd.ToolTip = "Снять текущий вид и открыть окно рендера";
                    bd.LongDescription = "Экспортирует текущий вид в PNG и передаёт его в окно Jalvotia Render.";
                    panelRender.AddItem(bd);
                }

                // Панель «Настройка кадра».
                RibbonPanel panelFrame = application.CreateRibbonPanel(TabName, "Настройка кадра");
                {
                    // The '\n' in the label makes the large button show its caption on two lines.
                    PushButtonData bd = new PushButtonData("btnFrameMask_v2", "Включить\nмаску", assemblyPath, "RalroTra.CommandFrameMask");
                    bd.LargeImage = GetImage(assemblyFolder, "images", "toggle_32.png");
                    bd.Image = GetImage(assemblyFolder, "images", "toggle_16.png");
                    bd.ToolTip = "Показать или скрыть рамку кадра поверх области чертежа";
                    bd.LongDescription = "Рамка с третями и перекрестием показывает, что попадёт в кадр рендера. Мышь проходит сквозь неё, модель можно вращать.";
                    panelFrame.AddItem(bd);
                }
                {
                    PushButtonData bd = new PushButtonData("btnFrameOrient_v2", "Переключить\nориентацию", assemblyPath, "RalroTra.CommandFrameOrientation");
                    bd.LargeImage = GetImage(assemblyFolder, "images", "orientation_32.png");
                    bd.Image = GetImage(assemblyFolder, "images", "orientation_16.png");
                    bd.ToolTip = "Ландшафт / портрет: 16:9 ↔ 9:16, 4:3 ↔ 3:4";
                    bd.LongDescription = "Переворачивает соотношение сторон кадра и передаёт его в окно рендера.";
                    panelFrame.AddItem(bd);
                }
                {
                    PulldownButtonData pd = new PulldownButtonData("btnFrameRatio_v2", "Соотношение\nсторон");
                    pd.LargeImage = GetImage(assemblyFolder, "images", "ratio_32.png");
                    pd.Image = GetImage(assemblyFolder, "images", "ratio_16.png");
                    pd.ToolTip = "Соотношение сторон кадра";
                    // AddItem returns a RibbonItem. The as-cast leaves RatioPulldown null if the
                    // item is not a PulldownButton; in that case no ratio items are added and
                    // MarkRatio only logs.
                    RatioPulldown = panelFrame.AddItem(pd) as PulldownButton;

                    if (RatioPulldown != null)
                    {
                        // The landscape group comes first, then the portrait group, and each gets
                        // its own disabled header item.
                        AddRatioGroup(RatioPulldown, assemblyPath, "Ландшафтная ориентация", FrameOverlay.RatiosLandscape);
                        AddRatioGroup(RatioPulldown, assemblyPath, "Портретная ориентация", FrameOverlay.RatiosPortrait);
                    }
                    else
                    {
                        Log.Error("Start", "не удалось создать PulldownButton «Соотношение сторон»");
                    }
                }

                // Панель «3D модели»: каталог.
                RibbonPanel panelModels = application.CreateRibbonPanel(TabName, "3D модели");
                {
                    PushButtonData bd = new PushButtonData("btnCatalog_v2", "Каталог моделей", assemblyPath, "RalroTra.CommandOpenCatalog");
                    bd.LargeImage = GetImage(assemblyFolder, "images", "catalog_32.png");
                    bd.Image = GetImage(assemblyFolder, "images", "catalog_16.png");
                    bd.ToolTip = "Каталог 3D-моделей: импорт выбранной модели в проект";
                    bd.LongDescription = "Открывает каталог Jalvotia Render. Модель приходит в проект с материалами, текстурами и данными каталога в свойствах.";
                    panelModels.AddItem(bd);
                }

                // Панель «Подключение»: API-ключ.
                RibbonPanel panelConn = application.CreateRibbonPanel(TabName, "Подключение");
                {
                    PushButtonData bd = new PushButtonData("btnSettings_v5", "API Ключ", assemblyPath, "RalroTra.CommandSettings");
                    bd.LargeImage = GetImage(assemblyFolder, "images", "key_32.png");
                    bd.Image = GetImage(assemblyFolder, "images", "key_16.png");
                    bd.ToolTip = "Ввести API ключ";
                    bd.LongDescription = "Ключ хранится в реестре текущего пользователя (HKCU\\Software\\RalroTra).";
                    panelConn.AddItem(bd);
                }

                // Иконка самой вкладки.
                RibbonTabIcon.Apply(
                    TabName, "Jalvotia Render",
                    System.IO.Path.Combine(assemblyFolder, "images", "render_16.png"));

                Log.Info("Start", "лента создана: вкладка «◆ Jalvotia Render», блоки: Jalvotia Render, Настройка кадра, 3D модели, Подключение");
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                Log.Error("Start", "не удалось запустить плагин", ex);
                TaskDialog.Show("Jalvotia Render", "Не удалось запустить плагин:\n" + ex.Message
                    + "\n\nЛог: " + Log.FilePath);
                return Result.Failed;
            }
        }

        public Result OnShutdown(UIControlledApplication application)
        {
            Log.Info("Start", "OnShutdown: закрываю окна");
            try
            {
                // Null-conditional because OnStartup may have failed before the manager was
                // created. Errors are logged, and shutdown still reports Succeeded.
                WindowManager?.Close();
            }
            catch (Exception ex)
            {
                Log.Warn("Start", "ошибка при закрытии окон: " + ex.Message);
            }
            return Result.Succeeded;
        }

        /// <summary>Отмечает в подписи кнопки выбранное соотношение.</summary>
        public static void MarkRatio(string ratio)
        {
            // Failures while updating the ribbon text are caught, so a ratio command still
            // finishes. For example, "4:3" is appended after the second line of the caption.
            try
            {
                if (RatioPulldown != null)
                {
                    RatioPulldown.ItemText = "Соотношение\nсторон " + ratio;
                }
                Log.Info("Frame", "выбрано соотношение: " + ratio);
            }
            catch (Exception ex)
            {
                Log.Warn("Frame", "не удалось обновить подпись кнопки: " + ex.Message);
            }
        }

        /// <summary>
        /// Добавляет в выпадающее меню группу соотношений с разделителем-заголовком.
        /// Заголовок нужен, чтобы в меню было видно, какие пункты ландшафтные,
        /// а какие портретные.
        /// </summary>
        private static void AddRatioGroup(PulldownButton pulldown,
                                          string assemblyPath,
                                          string title,
                                          string[] ratios)
        {
            // Заголовок группы: отключенная кнопка.
            PushButtonData header = new PushButtonData(
                "hdr_" + title.GetHashCode().ToString("X"),
                title + " —",
                assemblyPath,
                "RalroTra.CommandFrameMask");
            // The header is an ordinary push button made unclickable. It still needs a command
            // class, so it points at CommandFrameMask, which cannot be triggered while the button
            // is disabled.
            RibbonItem headerItem = pulldown.AddPushButton(header);
            headerItem.Enabled = false;

            foreach (string ratio in ratios)
            {
                // The colon becomes an underscore, so ratio "16:9" binds to class
                // "RalroTra.CommandRatio_16_9". Each ratio in the arrays therefore needs a
                // CommandRatio_ class with that suffix.
                string commandClass = "RalroTra.CommandRatio_" + ratio.Replace(':', '_');
                // Internal names combine the ratio with the hex hash of the group title, such as
                // "ratio_16_9_" plus the hash. The same ratio in two groups would still get
                // distinct names.
                PushButtonData data = new PushButtonData(
                    "ratio_" + ratio.Replace(':', '_') + "_" + title.GetHashCode().ToString("X"),
                    ratio,
                    assemblyPath,
                    commandClass);

                RibbonItem item = pulldown.AddPushButton(data);
                item.ToolTip = "Кадр " + ratio;

                // В словарь кладём только первое совпадение имени.
                if (pulldown == RatioPulldown && !RatioButtons.ContainsKey(ratio))
                {
                    // Only the pulldown stored in RatioPulldown feeds the map. The as-cast stores
                    // null if the item is not a PushButton.
                    RatioButtons[ratio] = item as PushButton;
                }
            }
        }

        /// <summary>
        /// Загружает иконку по полному пути. Ошибка чтения иконки не должна
        /// прерывать загрузку ленты, поэтому она возвращает null.
        /// </summary>
        private static BitmapImage GetImage(string assemblyFolder, string folder, string fileName)
        {
            // Icons are optional. A missing file or a load error is logged and null is returned,
            // and the ribbon item is then created without that image.
            string fullPath = Path.Combine(assemblyFolder, folder, fileName);
            try
            {
                if (!File.Exists(fullPath))
                {
                    Log.Warn("Start", "нет иконки: " + fullPath);
                    return null;
                }

                BitmapImage image = new BitmapImage();
                image.BeginInit();
                image.UriSource = new Uri(fullPath, UriKind.Absolute);
                // OnLoad reads the whole file during EndInit, so the bitmap does not keep the file
                // open afterwards.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.EndInit();
                return image;
            }
            catch (Exception ex)
            {
                Log.Warn("Start", "иконка не загружена (" + fullPath + "): " + ex.Message);
                return null;
            }
        }
    }

    /// <summary>
    /// A window whose IsLoaded is false is treated as gone and replaced by a new one on the next
    /// Show call.
    /// </summary>
    public class MainWindowManager
    {
        private MainWindow _window;
        private CatalogWindow _catalog;

        /// <summary>Показывает основное окно. Если оно уже открыто — активирует его.</summary>
        public void ShowWindow(string apiKey, string base64Image = null)
        {
            // A closed window reports IsLoaded false, so closing the render window and pressing
            // the button again builds a fresh one with the current key.
            if (_window == null || !_window.IsLoaded)
            {
                _window = new MainWindow(apiKey, App.RenderEvent);
                _window.Show();
                Log.Info("Render", "окно рендера показано");
            }
            else
            {
                _window.Activate();
                Log.Debug("Render", "окно рендера уже открыто — активирую");
            }

            // The image is applied after show or activate, so it reaches both a new and an already
            // open window. A null image leaves the current picture unchanged.
            if (base64Image != null)
            {
                _window.UpdateImage(base64Image);
            }
        }

        /// <summary>Показывает только снимок, без подстройки кадра.</summary>
        public void SendImageOnly(string base64Image)
        {
            // Unlike ShowWindow, this never opens the window, so an image sent while the window is
            // closed is dropped.
            if (_window != null && _window.IsLoaded)
            {
                _window.UpdateImage(base64Image);
            }
            else
            {
                Log.Debug("Render", "обновление картинки пропущено: окно закрыто");
            }
        }

        /// <summary>
        /// Передаёт в окно рендера состояние рамки: ориентацию и соотношение.
        /// </summary>
        public void SendFrame(string orientation, string ratio)
        {
            // Errors from the window are logged rather than thrown, so frame commands still
            // complete.
            try
            {
                if (_window != null && _window.IsLoaded)
                {
                    _window.SetCropSelection(orientation, ratio);
                }
                else
                {
                    Log.Debug("Frame", "кадр не передан: окно рендера закрыто");
                }
            }
            catch (Exception ex)
            {
                Log.Error("Frame", "кадр не передан", ex);
            }
        }

        /// <summary>Показывает окно каталога. Если уже открыто — активирует.</summary>
        public void ShowCatalog(string apiKey)
        {
            if (_catalog == null || !_catalog.IsLoaded)
            {
                _catalog = new CatalogWindow(apiKey);
                _catalog.Show();
                Log.Info("Catalog", "окно каталога показано");
            }
            else
            {
                _catalog.Activate();
            }
        }

        /// <summary>
        /// Закрывает окно каталога после импорта. Если вызов пришёл
        /// с другого потока, закрытие идёт через Dispatcher окна.
        /// </summary>
        public void CloseCatalog()
        {
            // The field is cleared before closing, so a later ShowCatalog creates a new window
            // even if a queued close has not run yet.
            CatalogWindow window = _catalog;
            if (window == null)
            {
                return;
            }
            _catalog = null;

            try
            {
                // CheckAccess is false when the call comes from a thread other than the window's
                // UI thread. In that case the close is queued on the window's dispatcher instead
                // of being called directly.
                if (window.Dispatcher.CheckAccess())
                {
                    window.Close();
                }
                else
                {
                    window.Dispatcher.BeginInvoke(new Action(() => window.Close()));
                }
                Log.Info("Catalog", "окно каталога закрыто после импорта");
            }
            catch (Exception ex)
            {
                Log.Warn("Catalog", "не удалось закрыть окно каталога: " + ex.Message);
            }
        }

        /// <summary>
        /// Each close is wrapped separately, so a failure on the render window does not stop the
        /// catalog from closing. Both references are cleared afterwards.
        /// </summary>
        public void Close()
        {
            try { _window?.Close(); }
            catch (Exception ex) { Log.Warn("Start", "окно рендера: " + ex.Message); }
            try { _catalog?.Close(); }
            catch (Exception ex) { Log.Warn("Start", "окно каталога: " + ex.Message); }
            _window = null;
            _catalog = null;
        }
    }
}
