/*
 * Builds an editor form with a name field and a multi-line JSON text box for a custom server
 * profile, and saves it on request. The constructor loads the name from the initial profile and
 * the JSON from the store's raw text, then sets ready so RenderForm can build the form. Callbacks
 * write edits into the remarks and content fields. DoSaveAsync checks the name, parses content for
 * the address and port, and stores an encoded profile together with the raw text.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

using TelriRel.Models;
using TelriRel.Services;
using TelriRel.Views.Settings;

namespace TelriRel.Views.Servers
{
    /// <summary>ServerCustomWindow.cs: CUSTOM (complete config JSON escape hatch).</summary>
    [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
    internal class ServerCustomWindow : ServerEditorBase
    {
        private string remarks;
        private string content;
        private bool remarksErr;
        /// <summary>
        /// Stays false until the constructor has loaded remarks and content, so a RenderForm call
        /// made before then builds nothing.
        /// </summary>
        private bool ready;
        private TextBox editorBox;

        public ServerCustomWindow(MainWindow main, string guid, bool running, string subId)
            : base(main, guid, running, subId)
        {
            remarks = initialConfig.Remarks ?? "";
            // The JSON comes from the store's raw entry for the edited guid, not from the profile,
            // and is empty when there is no entry.
            content = store.GetRaw(editGuid) ?? "";
            ready = true;
            RenderForm();
        }

        protected override string TypeName { get { return "CUSTOM"; } }
        protected override bool ShowNetwork { get { return false; } }
        protected override bool ShowSecurity { get { return false; } }
        protected override void ProtocolFields() { }

        protected override void RenderForm()
        {
            if (!ready)
            {
                return;
            }
            // Each render replaces the whole form, so the remarks error flag is shown from its
            // current value.
            form.Children.Clear();
            form.Children.Add(Field(L("server_lab_remarks"), remarks, delegate (string v) { remarks = v; }, remarksErr, null));
            StackPanel c = new StackPanel { Margin = new Thickness(16, 4, 16, 4), Spacing = 4 };
            c.Children.Add(new TextBlock { Text = L("server_lab_content"), FontSize = 12, Foreground = SetKit.OnSurfaceVariant });
            editorBox = new TextBox
            {
                Text = content,
                AcceptsReturn = true,
                AcceptsTab = true,
                Watermark = "{ }",
                FontFamily = new FontFamily("Consolas,DejaVu Sans Mono,monospace"),
                FontSize = 14,
                MinHeight = 420,
                Background = Brushes.Transparent,
                Foreground = SetKit.OnSurface,
                BorderBrush = SetKit.InputBorder,
                SelectionBrush = new SolidColorBrush(Color.FromUInt32(0x66FF5040), 1)
            };
            // Keeps content in step with every edit, so a rebuild of the form or a save uses the
            // latest text.
            editorBox.TextChanged += delegate (object sender, TextChangedEventArgs re)
            {
                content = editorBox.Text ?? "";
            };
            c.Children.Add(editorBox);
            form.Children.Add(c);
            form.Children.Add(new Border { Height = 36 });
        }

        protected override async System.Threading.Tasks.Task DoSaveAsync()
        {
            // A name that is only whitespace counts as missing: the form is redrawn with the error
            // shown, and nothing is parsed or saved.
            remarksErr = remarks.Trim().Length == 0;
            if (remarksErr)
            {
                RenderForm();
                return;
            }
            string server = "";
            string port = "";
            try
            {
                var parsed = HbServerUtil.ParseCustom(content);
                server = parsed.host ?? "";
                port = parsed.port ?? "";
                if (remarks.Length == 0)
                {
                    remarks = parsed.name;
                }
            }
            catch (Exception ex)
            {
                // A non-empty inner exception message is preferred over the outer one; if both are
                // empty, the generic malformed JSON text is shown.
                string detail = ex.InnerException?.Message;
                string msg = (detail != null && detail.Length > 0) ? detail : (ex.Message ?? "");
                detail = msg;
                await SetKit.InfoDlg(DlgOwner, "", detail.Length > 0 ? string.Format(L("toast_malformed_json_detail"), detail) : L("toast_malformed_json"), 440);
                return;
            }
            Profile profile = initialConfig.Clone();
            profile.ConfigType = "CUSTOM";
            profile.Remarks = remarks;
            profile.Server = server;
            profile.ServerPort = port;
            profile.Description = HbServerUtil.GenerateDescription(profile);
            // The raw JSON is saved under the guid that encoding returns, so a later edit of this
            // server reloads the same text.
            SavedGuid = store.SaveServer(editGuid, profile);
            store.SetRaw(SavedGuid, content);
            // A restart is requested only when isRunning is set.
            RestartService = isRunning;
            RequestClose();
        }
    }
}
