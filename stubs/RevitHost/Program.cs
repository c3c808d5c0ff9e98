/*
 * Заглушка Revit — не код Autodesk: делает ту часть работы Revit, что загружает надстройку.
 * RevitHost <манифест .addin> [класс команды …]: для каждого AddIn типа Application загружает
 * сборку (путь относительно манифеста), вызывает OnStartup и печатает построенную ленту или
 * исключение; затем над одним новым документом выполняет названные команды, печатает их
 * результат и выполняет поднятые за это время внешние события; в конце вызывает OnShutdown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitHost
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("Использование: RevitHost <манифест .addin> [класс команды …]");
                return 2;
            }

            string manifest = Path.GetFullPath(args[0]);
            var assemblies = new List<Assembly>();
            var started = new List<KeyValuePair<IExternalApplication, UIControlledApplication>>();
            foreach (XElement addIn in XDocument.Load(manifest).Root.Elements("AddIn"))
            {
                string path = Path.Combine(Path.GetDirectoryName(manifest), (string)addIn.Element("Assembly"));
                Assembly assembly = Assembly.LoadFrom(path);
                if (!assemblies.Contains(assembly)) assemblies.Add(assembly);
                if ((string)addIn.Attribute("Type") != "Application") continue;

                string className = (string)addIn.Element("FullClassName");
                // Each Application add-in gets its own ribbon and a fixed version pair, so tabs of
                // different add-ins never clash; in Revit the ribbon is shared, creating a tab
                // another add-in already made throws, and the version is that of the running
                // Revit.
                var ui = new UIControlledApplication("2024", "заглушка");
                try
                {
                    var app = (IExternalApplication)Activator.CreateInstance(assembly.GetType(className, true));
                    Console.WriteLine(className + ".OnStartup: " + app.OnStartup(ui));
                    started.Add(new KeyValuePair<IExternalApplication, UIControlledApplication>(app, ui));
                    PrintRibbon(ui);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(className + ".OnStartup не выполнен: " + ex.GetBaseException().GetType().Name
                        + ": " + ex.GetBaseException().Message);
                }
            }

            var uiApp = new UIApplication(new Document());
            foreach (string className in args.Skip(1))
            {
                Type type = assemblies.Select(a => a.GetType(className)).FirstOrDefault(t => t != null);
                if (type == null)
                {
                    Console.WriteLine(className + ": класс не найден");
                    continue;
                }
                try
                {
                    string message = "";
                    var command = (IExternalCommand)Activator.CreateInstance(type);
                    Result result = command.Execute(new ExternalCommandData(uiApp), ref message, new ElementSet());
                    Console.WriteLine(className + ": " + result + (string.IsNullOrEmpty(message) ? "" : " — " + message));
                    // Raised events run straight after each command here, while Revit runs them
                    // later, once it is idle.
                    ExternalEvent.RunRaised(uiApp);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(className + ": исключение " + ex.GetBaseException().GetType().Name
                        + ": " + ex.GetBaseException().Message);
                }
            }

            foreach (KeyValuePair<IExternalApplication, UIControlledApplication> app in started)
            {
                app.Key.OnShutdown(app.Value);
            }
            return 0;
        }

        private static void PrintRibbon(UIControlledApplication ui)
        {
            foreach (string tab in ui.Tabs)
            {
                Console.WriteLine("Вкладка «" + tab + "»");
                foreach (RibbonPanel panel in ui.Panels.Where(p => p.Tab == tab))
                {
                    Console.WriteLine("  Панель «" + panel.Name + "»");
                    foreach (RibbonItem item in panel.Items)
                    {
                        Console.WriteLine("    " + Describe(item));
                        if (item is PulldownButton pulldown)
                        {
                            foreach (PushButton button in pulldown.Items) Console.WriteLine("      " + Describe(button));
                        }
                    }
                }
            }
        }

        private static string Describe(RibbonItem item)
        {
            string text = "«" + item.ItemText.Replace("\n", " ") + "»";
            if (item is PushButton button) text += " → " + button.ClassName;
            return item.Enabled ? text : text + " (неактивна)";
        }
    }
}
