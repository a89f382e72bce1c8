/*
 * Collects export options for the document open in an Alibre session, exports it through
 * AlibreExporter, uploads the resulting files through ApiClient on a background thread, and then
 * opens a browser. The constructor describes the document once, builds controls whose layout
 * depends on whether the document lists objects, and restores saved tokens and preferences. It
 * also reads the volume and extents used by the filament estimate. Sign-in, token validation and
 * upload run off the UI thread and return through BeginInvoke. The _busy flag, set through
 * SetBusy, locks the controls from the start of an export until the upload finishes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using AlibreX;
using EvsaVio.Integrations.Core;
using EvsaVioAlibre.Export;

namespace EvsaVioAlibre.Ui
{
    /// <summary>
    /// The "Send to EvsaVio" dialog: authenticate, pick an active part/assembly,
    /// export it, then upload through Core's ApiClient and open the imported
    /// file in the browser.
    /// </summary>
    public sealed class SendDialog : Form
    {
        private readonly IADSession _session;
        /// <summary>
        /// Snapshot taken once in the constructor and never re-read, so configurations, objects and
        /// CanExport reflect the document as it was when the dialog opened.
        /// </summary>
        private readonly DocInfo _doc;
        private readonly PreferenceStore _prefs = new PreferenceStore(AlibreProfile.PrefsSubdir, AlibreProfile.DefaultPrefs());

        /// <summary>
        /// Null when signed out. ValidateTokenAsync compares this reference to the set it checked,
        /// so replacing it discards any late validation answer.
        /// </summary>
        private Tokens _tokens;
        /// <summary>
        /// Stays empty until a validation succeeds; UpdateAuthUi then shows plain "Signed in"
        /// without a name.
        /// </summary>
        private string _userName = "";

        // controls
        private Label _lblAccount;
        private Button _btnLogin;
        private Button _btnLogout;
        private ComboBox _cmbFormat;
        private ComboBox _cmbConfig;
        private CheckBox _chkAllConfigs;
        /// <summary>
        /// This list, the two select buttons and _chkOnePerObject stay null when the document has
        /// no object names, so every method that uses them checks for null first.
        /// </summary>
        private CheckedListBox _clbObjects;
        private Button _btnSelectAll;
        private Button _btnSelectNone;
        private CheckBox _chkOnePerObject;
        private ComboBox _cmbQuality;
        private NumericUpDown _numDensity;
        private Label _lblEstimate;
        private Button _btnSend;
        private ProgressBar _progress;
        private Label _lblStatus;

        /// <summary>
        /// Null or non-positive volume hides the filament line. When _extentsMm is non-null,
        /// UpdateEstimate indexes entries 0 to 2, so it must hold at least three values.
        /// </summary>
        private double? _volumeCm3;
        private double[] _extentsMm;
        private bool _busy;

        public SendDialog(IADSession session)
        {
            _session = session;
            _doc = AlibreExporter.Describe(session);
            // BuildUi has to run first because every following step writes to its controls.
            BuildUi();
            _tokens = TokenStore.Load();
            // Setting the density here fires ValueChanged before volume and extents are read, so
            // the estimate stays blank until the explicit UpdateEstimate call below.
            ApplySavedPrefs();
            // Runs after the saved export_all_configs value is applied, so the configuration
            // combo's enabled state matches the restored checkbox.
            PopulateConfigs();
            PopulateObjects();
            _volumeCm3 = AlibreExporter.GetVolumeCm3(session);
            _extentsMm = AlibreExporter.GetExtentsMm(session);
            UpdateEstimate();
            // A saved token is checked against the server once the window exists (the answer is
            // dropped without a handle) before the account label shows a name; until then the UI
            // reflects only the local token state.
            if (_tokens != null && _tokens.IsValid) Load += (s, e) => ValidateTokenAsync();
            else UpdateAuthUi();
            // Also writes the initial hint into the status label when the model cannot be exported
            // or no token is held.
            UpdateSendEnabled();
        }

        /// <summary>
        /// Lays controls out top to bottom with a running y offset that each section advances. The
        /// final height is derived from y, so adding or removing a row needs no manual resizing.
        /// </summary>
        private void BuildUi()
        {
            Text = "Send to EvsaVio";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            // Only a starting size; it is replaced at the end once y is known.
            ClientSize = new Size(360, 430);
            Font = SystemFonts.MessageBoxFont;

            int y = 12;

            // ---- account ----
            AddHeading("EvsaVio account", ref y);
            _lblAccount = new Label { Left = 12, Top = y, Width = 230, Height = 22, Text = "Not signed in", TextAlign = ContentAlignment.MiddleLeft };
            _btnLogin = new Button { Left = 250, Top = y - 2, Width = 96, Height = 26, Text = "Log in" };
            _btnLogin.Click += (s, e) => OnLogin();
            // Occupies the same spot as the login button, and UpdateAuthUi keeps exactly one of
            // the two visible.
            _btnLogout = new Button { Left = 250, Top = y - 2, Width = 96, Height = 26, Text = "Log out", Visible = false };
            _btnLogout.Click += (s, e) => OnLogout();
            Controls.Add(_lblAccount);
            Controls.Add(_btnLogin);
            Controls.Add(_btnLogout);
            y += 34;

            // ---- export options ----
            AddHeading("Export", ref y);

            AddLabel("Model", ref y);
            var lblModel = new Label { Left = 12, Top = y, Width = 336, Height = 18, ForeColor = SystemColors.ControlDarkDark, Text = ModelSummary() };
            Controls.Add(lblModel);
            y += 24;

            AddLabel("Format", ref y);
            _cmbFormat = new ComboBox { Left = 12, Top = y, Width = 336, DropDownStyle = ComboBoxStyle.DropDownList };
            _cmbFormat.Items.AddRange(new object[] { "STL", "3MF" });
            _cmbFormat.SelectedIndex = 0;
            Controls.Add(_cmbFormat);
            y += 30;

            AddLabel("Configuration", ref y);
            _cmbConfig = new ComboBox { Left = 12, Top = y, Width = 336, DropDownStyle = ComboBoxStyle.DropDownList };
            Controls.Add(_cmbConfig);
            y += 28;

            _chkAllConfigs = new CheckBox { Left = 12, Top = y, Width = 336, Height = 20, Text = "Export every configuration" };
            // While every configuration is exported, the single-configuration combo is disabled
            // and ReadOptions sends an empty Configuration.
            _chkAllConfigs.CheckedChanged += (s, e) => _cmbConfig.Enabled = !_chkAllConfigs.Checked;
            Controls.Add(_chkAllConfigs);
            y += 28;

            // object picker — only shown when there are objects to list
            if (_doc.ObjectNames.Count > 0)
            {
                // When shown, this block adds 96 + 30 + 28 = 154 pixels to the layout.
                AddLabel(_doc.ObjectLabel, ref y);
                _clbObjects = new CheckedListBox { Left = 12, Top = y, Width = 336, Height = 92, CheckOnClick = true, IntegralHeight = false };
                Controls.Add(_clbObjects);
                y += 96;
                _btnSelectAll = new Button { Left = 12, Top = y, Width = 90, Height = 24, Text = "Select all" };
                _btnSelectAll.Click += (s, e) => SetAllObjects(true);
                _btnSelectNone = new Button { Left = 108, Top = y, Width = 70, Height = 24, Text = "None" };
                _btnSelectNone.Click += (s, e) => SetAllObjects(false);
                Controls.Add(_btnSelectAll);
                Controls.Add(_btnSelectNone);
                y += 30;
                _chkOnePerObject = new CheckBox { Left = 12, Top = y, Width = 336, Height = 20, Text = "One file per object" };
                Controls.Add(_chkOnePerObject);
                y += 28;
            }

            AddLabel("Mesh quality", ref y);
            _cmbQuality = new ComboBox { Left = 12, Top = y, Width = 336, DropDownStyle = ComboBoxStyle.DropDownList };
            _cmbQuality.Items.AddRange(new object[] { "Coarse", "Standard", "Fine" });
            // Index 2 is "Fine", the same default that ApplySavedPrefs and SavePrefs fall back to.
            _cmbQuality.SelectedIndex = 2;
            Controls.Add(_cmbQuality);
            y += 30;

            AddLabel("Filament density (g/cm³)", ref y);
            // A saved density outside 0.1–30 would make setting Value fail, so ApplySavedPrefs
            // clamps it into this range first.
            _numDensity = new NumericUpDown { Left = 12, Top = y, Width = 120, DecimalPlaces = 2, Increment = 0.01M, Minimum = 0.1M, Maximum = 30M, Value = 1.24M };
            _numDensity.ValueChanged += (s, e) => UpdateEstimate();
            Controls.Add(_numDensity);
            y += 32;

            _lblEstimate = new Label { Left = 12, Top = y, Width = 336, Height = 34, ForeColor = SystemColors.ControlDarkDark };
            Controls.Add(_lblEstimate);
            y += 40;

            // ---- send ----
            _btnSend = new Button { Left = 12, Top = y, Width = 336, Height = 34, Text = "Send to EvsaVio", Font = new Font(Font, FontStyle.Bold) };
            _btnSend.Click += (s, e) => OnSend();
            Controls.Add(_btnSend);
            y += 40;

            _progress = new ProgressBar { Left = 12, Top = y, Width = 336, Height = 10, Visible = false };
            Controls.Add(_progress);
            y += 16;

            _lblStatus = new Label { Left = 12, Top = y, Width = 336, Height = 34, ForeColor = SystemColors.ControlDarkDark };
            Controls.Add(_lblStatus);

            // Leaves room below the 34-pixel status label.
            ClientSize = new Size(360, y + 40);
        }

        private void AddHeading(string text, ref int y)
        {
            Controls.Add(new Label { Left = 12, Top = y, Width = 336, Height = 18, Text = text, Font = new Font(Font, FontStyle.Bold), ForeColor = SystemColors.ControlDarkDark });
            y += 22;
        }

        private void AddLabel(string text, ref int y)
        {
            Controls.Add(new Label { Left = 12, Top = y, Width = 336, Height = 15, Text = text, ForeColor = SystemColors.ControlDarkDark });
            y += 17;
        }

        private string ModelSummary()
        {
            // An assembly wins over a part if both flags are set; neither flag gives the generic
            // "Model".
            string kind = _doc.IsAssembly ? "Assembly" : _doc.IsPart ? "Part" : "Model";
            string name = string.IsNullOrEmpty(_doc.Name) ? "(untitled)" : _doc.Name;
            return kind + ": " + name;
        }

        /// <summary>
        /// Selects the active configuration when it is in the list and the first one otherwise. The
        /// all-configurations option is only offered when there are at least two configurations.
        /// </summary>
        private void PopulateConfigs()
        {
            _cmbConfig.Items.Clear();
            foreach (string c in _doc.ConfigurationNames) _cmbConfig.Items.Add(c);
            if (_cmbConfig.Items.Count > 0)
            {
                int idx = _doc.ConfigurationNames.IndexOf(_doc.ActiveConfiguration);
                _cmbConfig.SelectedIndex = idx >= 0 ? idx : 0;
            }
            _chkAllConfigs.Enabled = _cmbConfig.Items.Count > 1;
            _cmbConfig.Enabled = !_chkAllConfigs.Checked;
        }

        private void PopulateObjects()
        {
            if (_clbObjects == null) return;
            _clbObjects.Items.Clear();
            // Every object starts checked, because object selection is not part of the saved
            // preferences.
            foreach (string o in _doc.ObjectNames) _clbObjects.Items.Add(o, true);
        }

        private void SetAllObjects(bool value)
        {
            if (_clbObjects == null) return;
            for (int i = 0; i < _clbObjects.Items.Count; i++)
                _clbObjects.SetItemChecked(i, value);
        }

        /// <summary>
        /// Returns indices in list order, which is the order of _doc.ObjectNames because
        /// PopulateObjects adds the names in that order. It returns an empty list when there is no
        /// picker.
        /// </summary>
        private List<int> ReadSelectedObjects()
        {
            var selected = new List<int>();
            if (_clbObjects == null) return selected;
            for (int i = 0; i < _clbObjects.Items.Count; i++)
                if (_clbObjects.GetItemChecked(i)) selected.Add(i);
            return selected;
        }

        private void UpdateEstimate()
        {
            var ci = System.Globalization.CultureInfo.CurrentCulture;
            var lines = new List<string>();

            if (_volumeCm3.HasValue && _volumeCm3.Value > 0)
            {
                // Example: 10 cm³ at 1.24 g/cm³ gives 12.4 g, shown as "12.4 g (10.00 cm³ solid)"
                // with the current culture's decimal separator.
                double grams = _volumeCm3.Value * (double)_numDensity.Value;
                lines.Add("Est. filament: " + grams.ToString("0.0", ci) + " g (" + _volumeCm3.Value.ToString("0.00", ci) + " cm³ solid)");
            }
            if (_extentsMm != null)
            {
                lines.Add("Size: " + _extentsMm[0].ToString("0.0", ci) + " × " + _extentsMm[1].ToString("0.0", ci) + " × " + _extentsMm[2].ToString("0.0", ci) + " mm");
            }
            _lblEstimate.Text = lines.Count > 0 ? string.Join(Environment.NewLine, lines.ToArray()) : "";
        }

        // ---- account ----

        private void OnLogin()
        {
            SetStatus("Opening your browser to sign in… (click Log in again to retry)", false);
            // The callback may arrive on another thread, so it is marshalled to the UI thread. If
            // the window has no handle, the result is dropped.
            OAuth.StartFlow(result =>
            {
                if (IsHandleCreated)
                    BeginInvoke(new Action(() => OnLoginDone(result)));
            });
        }

        /// <summary>
        /// On success the tokens are stored at once, but the account label changes only after
        /// ValidateTokenAsync has fetched the user name.
        /// </summary>
        private void OnLoginDone(AuthResult result)
        {
            _btnLogin.Enabled = true;
            if (!result.Success)
            {
                SetStatus("Sign-in failed: " + result.Error, true);
                return;
            }
            _tokens = result.ToTokens();
            TokenStore.Save(_tokens);
            ValidateTokenAsync();
        }

        private void OnLogout()
        {
            // Replacing _tokens with null also makes any validation still in flight ignore its
            // result.
            TokenStore.Clear();
            _tokens = null;
            _userName = "";
            UpdateAuthUi();
            UpdateSendEnabled();
            SetStatus("Signed out.", false);
        }

        /// <summary>
        /// Checks the captured token set by fetching the user. Any exception from that call
        /// triggers a single refresh and retry when a refresh token exists. If both attempts fail,
        /// the UI thread clears the stored tokens.
        /// </summary>
        private void ValidateTokenAsync()
        {
            var tokens = _tokens;
            if (tokens == null || !tokens.IsValid) { UpdateAuthUi(); return; }
            // A background thread, so a slow request does not keep the process alive after the
            // window closes.
            new Thread(() =>
            {
                string name = null;
                bool ok = false;
                Tokens fresh = null;
                try
                {
                    var user = ApiClient.GetUser(tokens.AccessToken);
                    name = ApiClient.UserDisplayName(user);
                    ok = true;
                }
                catch
                {
                    // Try a silent refresh, then retry once.
                    if (!string.IsNullOrEmpty(tokens.RefreshToken))
                    {
                        var refreshed = OAuth.RefreshAccessToken(tokens.RefreshToken);
                        if (refreshed.Success)
                        {
                            try
                            {
                                var user = ApiClient.GetUser(refreshed.AccessToken);
                                name = ApiClient.UserDisplayName(user);
                                fresh = refreshed.ToTokens();
                                ok = true;
                            }
                            catch { ok = false; }
                        }
                    }
                }
                // The form may have been closed while the request ran; BeginInvoke on a form
                // without a handle throws, so the result is dropped instead, but refreshed tokens
                // are still saved unless the user signed out or in anew before closing.
                if (!IsHandleCreated) { if (fresh != null && _tokens == tokens) TokenStore.Save(fresh); return; }
                BeginInvoke(new Action(() =>
                {
                    // A sign-out or new sign-in meanwhile replaced the token set that was checked.
                    if (_tokens != tokens) return;
                    if (ok)
                    {
                        // Stores the refreshed set both in the field and on disk in one step, so
                        // later comparisons use the new reference.
                        if (fresh != null) TokenStore.Save(_tokens = fresh);
                        _userName = name ?? "";
                    }
                    else
                    {
                        _tokens = null;
                        TokenStore.Clear();
                    }
                    UpdateAuthUi();
                    UpdateSendEnabled();
                }));
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Validity comes only from the local token object; the server check happens in
        /// ValidateTokenAsync.
        /// </summary>
        private void UpdateAuthUi()
        {
            bool signedIn = _tokens != null && _tokens.IsValid;
            _lblAccount.Text = signedIn ? (string.IsNullOrEmpty(_userName) ? "Signed in" : "Signed in as " + _userName) : "Not signed in";
            _btnLogin.Visible = !signedIn;
            _btnLogout.Visible = signedIn;
        }

        // ---- send ----

        private void OnSend()
        {
            // Checks run in this order: busy, signed in, exportable document, and at least one
            // object checked when a picker exists.
            if (_busy) return;
            if (_tokens == null || !_tokens.IsValid)
            {
                SetStatus("Please sign in first.", true);
                return;
            }
            if (!_doc.CanExport)
            {
                SetStatus("Open a part or assembly to export.", true);
                return;
            }
            if (_clbObjects != null && _clbObjects.Items.Count > 0 && ReadSelectedObjects().Count == 0)
            {
                // TrimEnd removes every trailing 's'. For example, a label "Parts" becomes "part".
                SetStatus("Select at least one " + _doc.ObjectLabel.ToLowerInvariant().TrimEnd('s') + " to export.", true);
                return;
            }

            var options = ReadOptions();
            // Preferences are saved before exporting, so they persist even if the export fails.
            SavePrefs();
            SetBusy(true);
            SetStatus("Exporting from Alibre…", false);

            ExportResult export;
            try
            {
                // Runs on the UI thread. Progress messages go through SetStatus, which writes
                // directly because no invoke is required here.
                export = AlibreExporter.Export(_session, options, msg => SetStatus(msg, false));
            }
            catch (Exception ex)
            {
                SetBusy(false);
                SetStatus("Export failed: " + ex.Message, true);
                return;
            }

            // The controls stay locked after this returns; UploadAsync unlocks them once its final
            // UI callback runs.
            UploadAsync(export);
        }

        private void UploadAsync(ExportResult export)
        {
            // Captured on the UI thread, so signing out during the upload does not change the
            // token being used.
            string token = _tokens.AccessToken;
            _progress.Visible = true;
            _progress.Value = 0;

            new Thread(() =>
            {
                string lastUrl = null;
                int uploaded = 0;
                string error = null;
                try
                {
                    // Files upload one after another. The first rejected or failing file stops the
                    // loop, later files are skipped, and uploaded counts only accepted files.
                    for (int i = 0; i < export.Files.Count; i++)
                    {
                        string path = export.Files[i];
                        string fileName = Path.GetFileName(path);
                        byte[] bytes = File.ReadAllBytes(path);
                        // The loop variable i is copied because the progress callback runs later
                        // through BeginInvoke, after i may have moved on.
                        int idx = i, count = export.Files.Count;
                        var resp = ApiClient.UploadFile(bytes, fileName, token, (sent, total) =>
                        {
                            // Example: 512 of 2048 bytes gives 25. A zero total reports 0, and the
                            // progress bar value is capped at 100.
                            int pct = total > 0 ? (int)(sent * 100 / total) : 0;
                            if (!IsHandleCreated) return;
                            BeginInvoke(new Action(() =>
                            {
                                _progress.Value = Math.Min(100, pct);
                                SetStatus("Uploading " + fileName + (count > 1 ? " (" + (idx + 1) + "/" + count + ")" : "") + " — " + pct + "%", false);
                            }));
                        });
                        // An upload counts as accepted only when the response carries a non-empty
                        // "uuid".
                        string uuid = Json.GetString(resp, "uuid", null);
                        if (string.IsNullOrEmpty(uuid))
                        {
                            error = "EvsaVio rejected " + fileName + ": " + Json.GetString(resp, "message", "unknown error");
                            break;
                        }
                        lastUrl = ApiClient.MakeImportUrl(uuid, fileName);
                        uploaded++;
                    }
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                }

                // A single file opens its own import URL; any other count opens the panel URL. On
                // failure the browser is not opened at all.
                string openUrl = (export.Files.Count == 1) ? lastUrl : ApiClient.MakePanelUrl();
                // The temporary export folder is deleted after success and after failure alike,
                // and when the dialog has closed, since the files are read into memory before
                // each upload.
                CleanupTemp(export);
                if (!IsHandleCreated) return;
                BeginInvoke(new Action(() =>
                {
                    _progress.Visible = false;
                    SetBusy(false);
                    if (error != null)
                    {
                        SetStatus("Upload failed: " + error, true);
                        return;
                    }
                    SetStatus(uploaded > 1
                        ? "Uploaded " + uploaded + " files — opening EvsaVio."
                        : "Upload complete — opening EvsaVio.", false);
                    OpenBrowser(openUrl);
                }));
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Errors while deleting are swallowed, so a locked file never turns a finished upload into
        /// a failure.
        /// </summary>
        private static void CleanupTemp(ExportResult export)
        {
            try
            {
                if (export.TempDir != null && Directory.Exists(export.TempDir))
                    Directory.Delete(export.TempDir, true);
            }
            catch { }
        }

        /// <summary>
        /// Empty URLs are ignored. UseShellExecute hands the URL to the system's default handler.
        /// </summary>
        private static void OpenBrowser(string url)
        {
            if (string.IsNullOrEmpty(url)) return;
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch { }
        }

        // ---- prefs & state ----

        private ExportOptions ReadOptions()
        {
            // The format is lowercased ("stl" or "3mf"), and the configuration is empty when all
            // configurations are exported.
            return new ExportOptions
            {
                Format = ((_cmbFormat.SelectedItem as string) ?? "STL").ToLowerInvariant(),
                Configuration = _chkAllConfigs.Checked ? "" : (_cmbConfig.SelectedItem as string ?? ""),
                ExportAllConfigs = _chkAllConfigs.Checked,
                NormalDeviationDeg = ExportOptions.NormalDeviationForQuality(_cmbQuality.SelectedItem as string),
                SelectedObjects = ReadSelectedObjects(),
                OneFilePerObject = _chkOnePerObject != null && _chkOnePerObject.Checked,
            };
        }

        /// <summary>
        /// Stored values are lowercase and are mapped back to combo text, for example "3mf" to
        /// "3MF" and "fine" to "Fine". SelectCombo keeps the current selection when nothing
        /// matches.
        /// </summary>
        private void ApplySavedPrefs()
        {
            var prefs = _prefs.Load();
            SelectCombo(_cmbFormat, Json.GetString(prefs, "format", "stl").ToUpperInvariant());
            SelectCombo(_cmbQuality, Capitalize(Json.GetString(prefs, "quality", "fine")));
            // Only a stored value that is actually the boolean true turns this on; missing or
            // non-bool values read as false.
            _chkAllConfigs.Checked = GetBool(prefs, "export_all_configs");
            if (_chkOnePerObject != null) _chkOnePerObject.Checked = GetBool(prefs, "one_file_per_object");
            double density = GetDouble(prefs, "filament_density", 1.24);
            _numDensity.Value = ClampDecimal(density, _numDensity.Minimum, _numDensity.Maximum);
        }

        /// <summary>
        /// Writes the same keys, in the same lowercase form, that ApplySavedPrefs reads back.
        /// </summary>
        private void SavePrefs()
        {
            _prefs.Save(new Dictionary<string, object>
            {
                { "format", (_cmbFormat.SelectedItem as string ?? "STL").ToLowerInvariant() },
                { "quality", (_cmbQuality.SelectedItem as string ?? "Fine").ToLowerInvariant() },
                { "export_all_configs", _chkAllConfigs.Checked },
                { "one_file_per_object", _chkOnePerObject != null && _chkOnePerObject.Checked },
                { "filament_density", (double)_numDensity.Value },
            });
        }

        /// <summary>
        /// Overwrites the status with a hint when the model cannot be exported or no valid token
        /// exists; otherwise the last status stays.
        /// </summary>
        private void UpdateSendEnabled()
        {
            _btnSend.Enabled = !_busy && _tokens != null && _tokens.IsValid && _doc.CanExport;
            if (!_doc.CanExport) SetStatus("Open a part or assembly to export.", false);
            else if (_tokens == null || !_tokens.IsValid) SetStatus("Sign in to EvsaVio to send this model.", false);
        }

        /// <summary>
        /// Null entries for an absent object picker are skipped. Unlocking re-enables everything,
        /// then UpdateSendEnabled decides again whether Send may be clicked.
        /// </summary>
        private void SetBusy(bool busy)
        {
            _busy = busy;
            foreach (Control c in new Control[] { _cmbFormat, _cmbConfig, _chkAllConfigs, _clbObjects, _btnSelectAll, _btnSelectNone, _chkOnePerObject, _cmbQuality, _numDensity, _btnSend, _btnLogin, _btnLogout })
            {
                if (c != null) c.Enabled = !busy;
            }
            if (!busy) UpdateSendEnabled();
        }

        /// <summary>
        /// Can be called from any thread: calls from other threads are re-posted to the UI thread.
        /// </summary>
        private void SetStatus(string text, bool error)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => SetStatus(text, error)));
                return;
            }
            _lblStatus.Text = text ?? "";
            _lblStatus.ForeColor = error ? Color.Firebrick : SystemColors.ControlDarkDark;
        }

        /// <summary>
        /// The match is exact, so the caller must pass text in the combo's own casing.
        /// </summary>
        private static void SelectCombo(ComboBox cmb, string value)
        {
            int idx = cmb.Items.IndexOf(value);
            if (idx >= 0) cmb.SelectedIndex = idx;
        }

        /// <summary>
        /// Only the first character changes: "fine" becomes "Fine", and an empty or null string is
        /// returned unchanged.
        /// </summary>
        private static string Capitalize(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            return char.ToUpperInvariant(s[0]) + s.Substring(1);
        }

        private static bool GetBool(IDictionary<string, object> p, string key)
        {
            object v;
            return p.TryGetValue(key, out v) && v is bool && (bool)v;
        }

        private static double GetDouble(IDictionary<string, object> p, string key, double fallback)
        {
            object v;
            // A null or unconvertible stored value falls back to the default rather than throwing.
            if (p.TryGetValue(key, out v) && v != null)
            {
                try { return Convert.ToDouble(v); } catch { }
            }
            return fallback;
        }

        /// <summary>
        /// Example: 45.0 becomes 30 and 0.05 becomes 0.1, the density control's limits.
        /// </summary>
        private static decimal ClampDecimal(double v, decimal min, decimal max)
        {
            decimal d = (decimal)v;
            if (d < min) return min;
            if (d > max) return max;
            return d;
        }
    }
}
