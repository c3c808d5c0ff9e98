/*
 * Handles an image refresh request raised from the rendering page. When Revit runs this external
 * event, an image of the active document is exported through ViewImageExporter, and its Base64
 * text is pushed to the page through App.WindowManager.SendImageOnly. If there is no open
 * document, or the export fails, it only logs and sends nothing.
 */
using Autodesk.Revit.UI;

namespace RalroTra;

/// <summary>
/// Запрос обновления картинки, пришедший из страницы JalvotiaRender (кнопка «Картинка из Revit»).
/// </summary>
public class RenderRequestHandler : IExternalEventHandler
{
    public void Execute(UIApplication app)
    {
        try
        {
            var uiDoc = app?.ActiveUIDocument;
            if (uiDoc == null)
            {
                Log.Warn("Render", "обновление картинки отменено: нет активного документа");
                return;
            }

            var doc = uiDoc.Document;
            Log.Info("Render", "запрос обновления картинки из страницы");

            var result = ViewImageExporter.Export(doc, "JalvotiaRenderRefresh", null);
            if (!result.Ok)
            {
                Log.Error("Render", "обновление картинки не удалось: " + result.Error);
                return;
            }

            App.WindowManager.SendImageOnly(result.Base64);
            Log.Info("Render", "картинка обновлена: " + result.Bytes + " байт PNG");
        }
        catch (System.Exception ex)
        {
            // Every exception is logged here, so none propagates out of Execute.
            Log.Error("Render", "ошибка обработчика обновления картинки", ex);
        }
    }

    public string GetName() => "Jalvotia Render: обновление картинки";
}
