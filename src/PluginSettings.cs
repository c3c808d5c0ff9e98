/*
 * Keeps the plugin's per-user settings as string values under one HKCU registry key: an API key,
 * and the last OBJ import scale that gave the right size. The readers open the key read-only and
 * return null when the key or the value is missing or cannot be read. The writers create the key
 * when it is absent.
 */
using System;
using System.Globalization;
using Microsoft.Win32;

namespace RalroTra;

public static class PluginSettings
{
    private const string RegistryPath = @"Software\RalroTra";
    private const string ApiKeyName = "UserApiKey";

    /// <summary>Рабочий масштаб импорта OBJ (ObjImportScale), запомненный между сессиями.</summary>
    private const string ObjScaleName = "ObjImportScale";

    public static string? GetApiKey()
    {
        // Any registry failure is logged and reported as no key, so callers handle it the same way
        // as a first run.
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegistryPath);
            var value = key?.GetValue(ApiKeyName) as string;
            Log.Debug("Settings", "чтение ключа: " + Log.MaskKey(value));
            return value;
        }
        catch (Exception ex)
        {
            Log.Warn("Settings", "не удалось прочитать ключ: " + ex.Message);
            return null;
        }
    }

    public static void SetApiKey(string? apiKey)
    {
        try
        {
            using (var key = Registry.CurrentUser.CreateSubKey(RegistryPath))
            {
                if (apiKey == null) key.DeleteValue(ApiKeyName, false);
                else key.SetValue(ApiKeyName, apiKey);
            }
            Log.Info("Settings", "ключ сохранён: " + Log.MaskKey(apiKey));
        }
        catch (Exception ex)
        {
            Log.Error("Settings", "не удалось сохранить ключ", ex);
            // Unlike the scale setter, a failed save is rethrown, so the caller learns that the
            // key was not stored.
            throw;
        }
    }

    /// <summary>Последний рабочий масштаб импорта OBJ, или null если ещё не подбирался.</summary>
    public static double? GetObjImportScale()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegistryPath);
            var value = key?.GetValue(ObjScaleName) as string;
            // Text that does not parse, and zero or negative values, count as unset, so the
            // importer falls back to its default scale of 1000.
            if (value != null
                && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var scale)
                && scale > 0)
            {
                return scale;
            }
        }
        catch (Exception ex)
        {
            Log.Warn("Settings", "масштаб импорта не прочитан: " + ex.Message);
        }
        return null;
    }

    /// <summary>Запоминает масштаб, при котором OBJ > Revit получил правильный размер.</summary>
    public static void SetObjImportScale(double scale)
    {
        try
        {
            using (var key = Registry.CurrentUser.CreateSubKey(RegistryPath))
            {
                // Round-trip format and the invariant culture let the reader's TryParse recover
                // the same double under any system locale; 0.3048 is stored as "0.3048".
                key.SetValue(ObjScaleName, scale.ToString("R", CultureInfo.InvariantCulture));
            }
            Log.Info("Settings", "рабочий масштаб импорта OBJ запомнен: " + scale.ToString("0.#####", CultureInfo.InvariantCulture));
        }
        catch (Exception ex)
        {
            Log.Warn("Settings", "масштаб импорта не сохранён: " + ex.Message);
        }
    }
}
