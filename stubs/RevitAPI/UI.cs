/*
 * Заглушка Revit API — не код Autodesk. Revit здесь нет, поэтому надстройка работает с этой
 * простой заменой: Autodesk.Revit.Attributes, Autodesk.Revit.UI и ControlledApplication, только
 * то, что вызывает src/, плюс конструкторы для RevitHost и тестов. Лента запоминает вкладки,
 * панели и кнопки, чтобы RevitHost мог её напечатать; внешние события копятся в очереди, пока
 * хозяин (RevitHost или тест) не выполнит их через ExternalEvent.RunRaised.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual, ReadOnly }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { Mode = mode; }
        public TransactionMode Mode { get; }
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public class ControlledApplication
    {
        public string VersionNumber { get; internal set; }
        public string VersionBuild { get; internal set; }
    }
}

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public class ExternalEvent
    {
        private static readonly Queue<IExternalEventHandler> Raised = new Queue<IExternalEventHandler>();
        private readonly IExternalEventHandler _handler;

        private ExternalEvent(IExternalEventHandler handler) { _handler = handler; }

        public static ExternalEvent Create(IExternalEventHandler handler) { return new ExternalEvent(handler); }

        /// <summary>
        /// Each Raise queues the handler again, so raising twice before RunRaised runs it twice;
        /// Revit keeps at most one pending request per event and answers a second Raise with
        /// Pending.
        /// </summary>
        public void Raise() { lock (Raised) { Raised.Enqueue(_handler); } }

        /// <summary>Выполняет поднятые события, как Revit в простое.</summary>
        public static void RunRaised(UIApplication app)
        {
            while (true)
            {
                IExternalEventHandler handler;
                lock (Raised)
                {
                    if (Raised.Count == 0) return;
                    handler = Raised.Dequeue();
                }
                handler.Execute(app);
            }
        }
    }

    public class UIApplication
    {
        public UIApplication(Document document) { ActiveUIDocument = new UIDocument(document); }
        public UIDocument ActiveUIDocument { get; }
    }

    public class UIDocument
    {
        internal UIDocument(Document document) { Document = document; }
        public Document Document { get; }
    }

    public class ExternalCommandData
    {
        public ExternalCommandData(UIApplication application) { Application = application; }
        public UIApplication Application { get; }
    }

    public class ElementSet { }

    public static class TaskDialog
    {
        /// <summary>
        /// Writes the title and instruction to the console and returns at once, whereas Revit shows
        /// a modal dialog and waits for the user.
        /// </summary>
        public static void Show(string title, string mainInstruction)
        {
            Console.WriteLine("[" + title + "] " + mainInstruction);
        }
    }

    // ---------------- лента ----------------

    public class UIControlledApplication
    {
        public UIControlledApplication(string versionNumber, string versionBuild)
        {
            ControlledApplication = new ControlledApplication { VersionNumber = versionNumber, VersionBuild = versionBuild };
        }

        public ControlledApplication ControlledApplication { get; }
        public List<string> Tabs { get; } = new List<string>();
        public List<RibbonPanel> Panels { get; } = new List<RibbonPanel>();

        public void CreateRibbonTab(string tabName)
        {
            if (Tabs.Contains(tabName)) throw new ArgumentException("Вкладка «" + tabName + "» уже существует.");
            Tabs.Add(tabName);
        }

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            if (!Tabs.Contains(tabName)) throw new ArgumentException("Нет вкладки «" + tabName + "».");
            var panel = new RibbonPanel(tabName, panelName);
            Panels.Add(panel);
            return panel;
        }
    }

    public class RibbonPanel
    {
        internal RibbonPanel(string tab, string name) { Tab = tab; Name = name; }
        public string Tab { get; }
        public string Name { get; }
        public List<RibbonItem> Items { get; } = new List<RibbonItem>();

        public RibbonItem AddItem(RibbonItemData data)
        {
            RibbonItem item = data is PushButtonData push
                ? new PushButton(push)
                : new PulldownButton(data);
            Items.Add(item);
            return item;
        }
    }

    public abstract class RibbonItemData
    {
        protected RibbonItemData(string name, string text) { Name = name; Text = text; }
        public string Name { get; }
        public string Text { get; }
        public string ToolTip { get; set; }
        public string LongDescription { get; set; }
        public ImageSource Image { get; set; }
        public ImageSource LargeImage { get; set; }
    }

    public class PushButtonData : RibbonItemData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name, text)
        {
            AssemblyName = assemblyName;
            ClassName = className;
        }
        public string AssemblyName { get; }
        public string ClassName { get; }
    }

    public class PulldownButtonData : RibbonItemData
    {
        public PulldownButtonData(string name, string text) : base(name, text) { }
    }

    public class RibbonItem
    {
        /// <summary>
        /// Only the name, text and tooltip pass from the data; the images and long description are
        /// not kept, whereas a Revit ribbon item shows them.
        /// </summary>
        internal RibbonItem(RibbonItemData data) { Name = data.Name; ItemText = data.Text; ToolTip = data.ToolTip; }
        public string Name { get; }
        public string ItemText { get; set; }
        public string ToolTip { get; set; }
        public bool Enabled { get; set; } = true;
    }

    public class PushButton : RibbonItem
    {
        internal PushButton(PushButtonData data) : base(data) { ClassName = data.ClassName; }
        public string ClassName { get; }
    }

    public class PulldownButton : RibbonItem
    {
        internal PulldownButton(RibbonItemData data) : base(data) { }
        public List<PushButton> Items { get; } = new List<PushButton>();

        public PushButton AddPushButton(PushButtonData data)
        {
            var button = new PushButton(data);
            Items.Add(button);
            return button;
        }
    }
}
