/*
 * Loads the stored API key into a password box when the window opens, and on save trims the entry,
 * refuses an empty key with a message, then stores it through PluginSettings and closes; if
 * storing throws, the error and the log path are shown and the window stays open for another try.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace RalroTra
{
    /// <summary>
    /// Simple API key entry window.
    /// </summary>
    public partial class SettingsWindow : Window
    {
        public SettingsWindow()
        {
            InitializeComponent();
            string saved = PluginSettings.GetApiKey();
            txtKey.Password = saved ?? "";
            Log.Debug("Settings", "окно настроек открыто, ключ: " + Log.MaskKey(saved));
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            string key = (txtKey.Password ?? "").Trim();
            if (string.IsNullOrEmpty(key)) { MessageBox.Show("Введите ключ", "Jalvotia Render"); return; }
            try
            {
                PluginSettings.SetApiKey(key);
                // A caller using ShowDialog sees true only after SetApiKey returned without
                // throwing.
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                Log.Error("Settings", "сохранение ключа", ex);
                MessageBox.Show("Не удалось сохранить ключ: " + ex.Message + "\n\nЛог: " + Log.FilePath,
                    "Jalvotia Render");
            }
        }
    }
}
