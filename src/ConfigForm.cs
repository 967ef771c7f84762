/*
 * Builds a three-tab settings dialog around one shared Settings object. The constructor fills each
 * control from that object, and the OK handler copies every control back into it and saves it.
 * RefreshLicense reads the current license status and fills the License tab and the status strip.
 * It then calls Lock, which enables or disables the licensed controls and sets the locked flag
 * that the collage toggle also checks. Activating or removing a key calls the licensing code and
 * then refreshes. A background check started at the end of the constructor refreshes again on the
 * UI thread when it reports back.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

namespace NorreTix {
  // The Settings dialog: which folders to pull from, and how the slideshow changes.
  // Controls that need a license are greyed out (and leave their saved value untouched)
  // once the trial is over, and a License tab lets the key be entered.
  class ConfigForm : Form {
    /// <summary>
    /// The caller's Settings. The OK handler edits it in place and passes it to
    /// Program.SaveSettings.
    /// </summary>
    readonly Settings s;

    public ConfigForm(Settings settings) {
      s = settings;
      // Paired with ResumeLayout and PerformLayout at the end of the constructor, so adding dozens
      // of controls does not trigger a layout pass for each one.
      SuspendLayout();
      Text = "NorreTix - Settings";
      Font = new Font("Segoe UI", 9F);
      FormBorderStyle = FormBorderStyle.FixedDialog;
      StartPosition = FormStartPosition.CenterScreen;
      MaximizeBox = MinimizeBox = false;
      ClientSize = new Size(580, 476);
      // If the icon cannot be pulled from the executable, the exception is swallowed and the form
      // keeps its default icon.
      try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

      Root = new Panel { Dock = DockStyle.Fill };
      Controls.Add(Root);

      Tabs = new TabControl { Left = 10, Top = 10, Width = 560, Height = 414 };
      TabPage pPhotos = Page("Photos"), pDisplay = Page("Display"), pLicense = Page("License");
      Tabs.TabPages.AddRange(new TabPage[] { pPhotos, pDisplay, pLicense });

      // ---------------- Photos ----------------
      lblFolders = Label("", 12, 12, 528);
      lstFolders = new ListBox { Left = 12, Top = 34, Width = 420, Height = 124, HorizontalScrollbar = true, IntegralHeight = false };
      // A null Folders array leaves the list empty instead of throwing.
      if (s.Folders != null) foreach (string f in s.Folders) lstFolders.Items.Add(f);
      Button addF = Button("Add folder...", 440, 34, 100);
      addF.Click += (o, e) => {
        using (FolderBrowserDialog d = new FolderBrowserDialog()) {
          d.Description = "Choose a folder that contains photos";
          // The browser starts at the selected folder only if that path still exists on disk.
          if (lstFolders.SelectedItem != null && Directory.Exists(lstFolders.SelectedItem.ToString())) d.SelectedPath = lstFolders.SelectedItem.ToString();
          // Duplicates are found by exact string comparison in Items.Contains, so a path that
          // differs only in letter case counts as a new entry.
          if (d.ShowDialog(this) == DialogResult.OK && !lstFolders.Items.Contains(d.SelectedPath)) lstFolders.Items.Add(d.SelectedPath);
        }
      };
      Button remF = Button("Remove", 440, 66, 100);
      // SelectedIndex is -1 when nothing is selected, and then the click does nothing.
      remF.Click += (o, e) => { if (lstFolders.SelectedIndex >= 0) lstFolders.Items.RemoveAt(lstFolders.SelectedIndex); };
      chkRecursive = Check("Include subfolders", 12, 164, 300, s.Recursive);

      Label lblEx = Label("Skip these folders (and their subfolders):", 12, 204, 420);
      lstExclude = new ListBox { Left = 12, Top = 226, Width = 420, Height = 96, HorizontalScrollbar = true, IntegralHeight = false };
      if (s.ExcludeFolders != null) foreach (string f in s.ExcludeFolders) lstExclude.Items.Add(f);
      Button addE = Button("Add folder...", 440, 226, 100);
      addE.Click += (o, e) => {
        using (FolderBrowserDialog d = new FolderBrowserDialog()) {
          d.Description = "Choose a folder to skip";
          // The skip-folder browser starts from the selection in the photo-folder list, not from
          // the skip list.
          if (lstFolders.SelectedItem != null && Directory.Exists(lstFolders.SelectedItem.ToString())) d.SelectedPath = lstFolders.SelectedItem.ToString();
          if (d.ShowDialog(this) == DialogResult.OK && !lstExclude.Items.Contains(d.SelectedPath)) lstExclude.Items.Add(d.SelectedPath);
        }
      };
      Button remE = Button("Remove", 440, 258, 100);
      remE.Click += (o, e) => { if (lstExclude.SelectedIndex >= 0) lstExclude.Items.RemoveAt(lstExclude.SelectedIndex); };

      Label note = Label("Each screen shows its own random photos from these folders. Supported: JPEG, HEIC, PNG, WebP, BMP, GIF and TIFF. Phone photos are turned the right way up automatically.", 12, 334, 528);
      note.Height = 40;
      note.ForeColor = Muted;
      pPhotos.Controls.AddRange(new Control[] { lblFolders, lstFolders, addF, remF, chkRecursive, lblEx, lstExclude, addE, remE, note });

      // ---------------- Display ----------------
      // Licensed settings: Ken Burns, Collage, Photos per screen, Fit, Photo gap,
      // Caption position, Caption lines, Click opens folder. Seconds per photo and
      // Crossfade are free and always editable.
      Label lblPlayback = Header("Playback", 12, 10);
      Label lblInt = Label("Seconds per photo:", 12, 38, 130);
      // Saved values are clamped first because setting NumericUpDown.Value outside
      // Minimum..Maximum throws ArgumentOutOfRangeException. For example, a saved 900 shows as
      // 600.
      numInterval = Num(146, 35, 60, 2, 600, Clamp(s.IntervalSec, 2, 600));
      chkFade = Check("Crossfade", 236, 36, 100, s.Crossfade);
      chkKenBurns = Check("Ken Burns motion", 346, 36, 190, s.KenBurns);
      chkCollage = Check("Collage mode (a few photos side by side)", 12, 68, 290, s.Collage);
      Label lblPhotos = Label("Photos per screen:", 316, 70, 120);
      numPhotos = Num(440, 67, 55, 1, 6, Clamp(s.PhotosPerScreen, 1, 6));
      Label lblFit = Label("Fill the screen:", 12, 103, 92);
      cmbFit = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Left = 106, Top = 99, Width = 326 };
      cmbFit.Items.AddRange(new object[] { "Pick photos that fit together (no gaps)", "Crop photos to fit (no gaps)", "Whole photos only (black at the ends)" });
      // FitValues maps combo index to the saved Fit value (index 0 → 2, 1 → 1, 2 → 0). A saved Fit
      // of 0 selects index 2, "Whole photos only". An unknown Fit gives IndexOf -1, which Math.Max
      // turns into index 0.
      cmbFit.SelectedIndex = Math.Max(0, Array.IndexOf(FitValues, s.Fit));
      Label lblGap = Label("Space:", 446, 103, 46);
      numGap = Num(492, 100, 48, 0, 200, Clamp(s.PhotoGap, 0, 200));
      ToolTip tip = new ToolTip();
      tip.SetToolTip(cmbFit, "Pick photos that fit together: chooses photos whose shapes fill the screen, trimming them very little.\nCrop photos to fit: takes any photos and trims them to fill the screen.\nWhole photos only: never trims; leftover space is black.");
      tip.SetToolTip(numGap, "Space between photos, in pixels (0 = none)");
      // The three collage sub-controls are enabled only while collage is checked and the form is
      // not locked. Here locked is still false, and Lock later reapplies the same rule.
      EventHandler collageToggle = (o, e) => numPhotos.Enabled = cmbFit.Enabled = numGap.Enabled = chkCollage.Checked && !locked;
      chkCollage.CheckedChanged += collageToggle;
      // Runs the handler once to set the initial enabled state; the handler ignores its arguments,
      // so nulls are fine.
      collageToggle(null, null);

      Label lblCaptions = Header("Captions", 12, 136);
      Label lblCapPos = Label("Position:", 12, 164, 70);
      cmbCaption = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Left = 86, Top = 160, Width = 170 };
      cmbCaption.Items.AddRange(new object[] { "Off (no caption)", "Top left", "Top center", "Top right", "Bottom left", "Bottom center", "Bottom right" });
      // Index 0 means no caption and 1–6 are the positions. Clamping keeps a bad saved value from
      // throwing when SelectedIndex is set.
      cmbCaption.SelectedIndex = Clamp(s.CaptionPos, 0, 6);
      Label lblCapLines = Label("Show these lines (the number is the text size, in pixels):", 12, 196, 528);
      chkName = Check("File name", 12, 222, 140, s.ShowName);
      numNameFont = Num(160, 220, 55, 6, 200, Clamp(s.NameFontSize, 6, 200));
      chkPath = Check("Folder path", 12, 250, 140, s.ShowPath);
      numPathFont = Num(160, 248, 55, 6, 200, Clamp(s.PathFontSize, 6, 200));
      chkDate = Check("Date taken", 12, 278, 140, s.ShowDate);
      numDateFont = Num(160, 276, 55, 6, 200, Clamp(s.DateFontSize, 6, 200));

      Label lblInteraction = Header("Interaction", 12, 318);
      chkClick = Check("Click a photo to open its folder in File Explorer (press Esc to exit)", 12, 344, 528, s.ClickOpensFolder);
      lblLocked = Label("Greyed out: licensed features. Your choices are kept and come back with a license key.", 12, 368, 528);
      lblLocked.ForeColor = Bad;
      lblLocked.Visible = false;

      // These are exactly the controls Lock disables. A new licensed control must be listed here,
      // or it stays editable after the trial.
      licensedOnly = new Control[] {
        chkKenBurns, chkCollage, numPhotos, cmbFit, numGap,
        cmbCaption, chkName, numNameFont, chkPath, numPathFont, chkDate, numDateFont, chkClick
      };
      pDisplay.Controls.AddRange(new Control[] {
        lblPlayback, lblInt, numInterval, chkFade, chkKenBurns, chkCollage, lblPhotos, numPhotos, lblFit, cmbFit, lblGap, numGap,
        lblCaptions, lblCapPos, cmbCaption, lblCapLines, chkName, numNameFont, chkPath, numPathFont, chkDate, numDateFont,
        lblInteraction, chkClick, lblLocked
      });

      // ---------------- License ----------------
      Label lblLicense = Header("License", 12, 10);
      lblStatus = Label("", 12, 32, 528);
      lblStatus.Height = 42;
      lblStatus.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
      lblStatusDetail = Label("", 12, 76, 528);
      lblStatusDetail.Height = 50;
      lblStatusDetail.ForeColor = Muted;

      Label lblKey = Label("License key:", 12, 130, 300);
      txtKey = new TextBox {
        Left = 12, Top = 152, Width = 528, Height = 58, Multiline = true,
        Font = new Font("Consolas", 9F), CharacterCasing = CharacterCasing.Upper
      };
      Button btnActivate = Button("Activate", 12, 218, 100);
      btnActivate.Click += (o, e) => ActivateKey();
      Button btnBuy = Button("Buy a license...", 120, 218, 130);
      btnBuy.Click += (o, e) => Product.OpenUrl("https://photoslides.example/pricing");
      btnRemoveKey = Button("Remove key", 258, 218, 110);
      btnRemoveKey.Click += (o, e) => RemoveKey();
      lblResult = Label("", 12, 250, 528);
      lblResult.Height = 36;

      Label lblAbout = Header("About", 12, 290);
      Label lblVersion = Label("NorreTix 1.1.1", 12, 312, 528);
      Label lblCopy = Label("© 2026 Lorvatix Consulting Ltd.", 12, 332, 528);
      LinkLabel lnkWeb = Link("photoslides.example", 12, 356, 160);
      lnkWeb.LinkClicked += (o, e) => Product.OpenUrl("https://photoslides.example");
      LinkLabel lnkHelp = Link("Help", 176, 356, 100);
      lnkHelp.LinkClicked += (o, e) => Product.OpenUrl("https://photoslides.example/help");
      pLicense.Controls.AddRange(new Control[] { lblLicense, lblStatus, lblStatusDetail, lblKey, txtKey, btnActivate, btnBuy, btnRemoveKey, lblResult, lblAbout, lblVersion, lblCopy, lnkWeb, lnkHelp });

      // ---------------- the strip under the tabs ----------------
      lnkStatus = Link("", 14, 440, 370);
      // Index 2 is the License tab, because of the order the pages were added in.
      lnkStatus.LinkClicked += (o, e) => Tabs.SelectedIndex = 2;
      Button ok = Button("OK", 400, 436, 80);
      // A button's DialogResult closes the dialog after its Click handlers run, so the save below
      // finishes before the form closes.
      ok.DialogResult = DialogResult.OK;
      Button cancel = Button("Cancel", 488, 436, 82);
      cancel.DialogResult = DialogResult.Cancel;
      ok.Click += (o, e) => {
        List<string> folders = new List<string>();
        foreach (object item in lstFolders.Items) folders.Add(item.ToString());
        s.Folders = folders.ToArray();
        s.Recursive = chkRecursive.Checked;
        List<string> exclude = new List<string>();
        foreach (object item in lstExclude.Items) exclude.Add(item.ToString());
        s.ExcludeFolders = exclude.ToArray();
        s.IntervalSec = (int)numInterval.Value;
        s.Crossfade = chkFade.Checked;
        s.KenBurns = chkKenBurns.Checked;
        s.Collage = chkCollage.Checked;
        s.PhotosPerScreen = (int)numPhotos.Value;
        // This reverses the mapping used when the combo was filled. Math.Max guards against a -1
        // index.
        s.Fit = FitValues[Math.Max(0, cmbFit.SelectedIndex)];
        s.PhotoGap = (int)numGap.Value;
        // The value is always 0–6, because it was set from a clamped value and a DropDownList
        // cannot hold free text.
        s.CaptionPos = cmbCaption.SelectedIndex;
        s.NameFontSize = (int)numNameFont.Value;
        s.PathFontSize = (int)numPathFont.Value;
        s.DateFontSize = (int)numDateFont.Value;
        s.ShowName = chkName.Checked;
        s.ShowPath = chkPath.Checked;
        s.ShowDate = chkDate.Checked;
        s.ClickOpensFolder = chkClick.Checked;
        // Locked controls are written back too. Since disabled controls still hold their loaded
        // values, those settings are saved unchanged.
        Program.SaveSettings(s);
      };
      Root.Controls.AddRange(new Control[] { Tabs, lnkStatus, ok, cancel });
      AcceptButton = ok;
      CancelButton = cancel;

      // Runs synchronously, so the lock state is correct before the dialog is first shown.
      RefreshLicense();
      LicenseInfo checkedKey = Licensing.GetStatus().Key;
      Activation.CheckInBackground(checkedKey, delegate {
        // The callback may arrive on another thread, so BeginInvoke moves the refresh to the UI
        // thread. The handle and disposal checks, plus the empty catch, cover the form closing
        // before or during the call.
        try { if (IsHandleCreated && !IsDisposed) BeginInvoke((MethodInvoker)RefreshLicense); } catch { }
      });

      // The fixed pixel positions above assume 96 DPI. DPI scaling enlarges them on higher-DPI
      // screens.
      AutoScaleDimensions = new SizeF(96F, 96F);
      AutoScaleMode = AutoScaleMode.Dpi;
      ResumeLayout(false);
      PerformLayout();
    }

    readonly ListBox lstFolders;
    readonly CheckBox chkRecursive;
    readonly ListBox lstExclude;
    readonly NumericUpDown numInterval;
    readonly CheckBox chkFade;
    readonly CheckBox chkKenBurns;
    readonly CheckBox chkCollage;
    readonly NumericUpDown numPhotos;
    readonly ComboBox cmbFit;
    readonly NumericUpDown numGap;
    readonly ComboBox cmbCaption;
    readonly CheckBox chkName;
    readonly CheckBox chkPath;
    readonly CheckBox chkDate;
    readonly NumericUpDown numNameFont;
    readonly NumericUpDown numPathFont;
    readonly NumericUpDown numDateFont;
    readonly CheckBox chkClick;
    readonly Label lblFolders;
    readonly Label lblLocked;
    readonly Control[] licensedOnly;
    /// <summary>
    /// Mirrors the last Lock call. The collage toggle reads it, so checking Collage cannot
    /// re-enable its sub-controls while locked.
    /// </summary>
    bool locked;

    readonly Label lblStatus;
    readonly Label lblStatusDetail;
    readonly TextBox txtKey;
    readonly Button btnRemoveKey;
    readonly Label lblResult;
    readonly LinkLabel lnkStatus;

    internal readonly TabControl Tabs;
    internal readonly Panel Root;
    /// <summary>
    /// Indexed by the fit combo's SelectedIndex. It gives the stored Fit value in reverse order.
    /// </summary>
    static readonly int[] FitValues = { 2, 1, 0 };
    static readonly Color Good = Color.FromArgb(22, 128, 61);
    static readonly Color Warn = Color.FromArgb(176, 96, 0);
    static readonly Color Bad = Color.FromArgb(185, 28, 28);
    static readonly Color Muted = Color.FromArgb(90, 90, 90);

    /// <summary>
    /// Picks one of four states (licensed, key refused, trial running, trial over) and sets the
    /// headline colour, the detail text and the bottom link from it. It prefixes a warning when the
    /// saved key is invalid, enables Remove key only when a user key exists, and then locks or
    /// unlocks on TrialOver.
    /// </summary>
    void RefreshLicense() {
      LicenseStatus st = Licensing.GetStatus();
      lblStatus.Text = st.Headline;
      string detail;
      if (st.Licensed) {
        lblStatus.ForeColor = Good;
        detail = "Issued " + st.License.Issued.ToString("MMMM d, yyyy", CultureInfo.InvariantCulture) + ". Thank you for supporting NorreTix!";
        if (st.FromMachine) detail += " (Installed for all users of this PC.)";
        lnkStatus.Text = "Licensed · " + st.License.EditionName + " #" + st.License.Serial;
        // Fills the key box only with a per-user key and only when the box is empty, so typed text
        // is not overwritten and a machine-wide key is never shown. Select(0, 0) clears the
        // selection the assignment leaves.
        if (!st.FromMachine && txtKey.Text.Length == 0) { txtKey.Text = st.License.Key; txtKey.Select(0, 0); }
      } else if (st.Refused != null) {
        lblStatus.ForeColor = Bad;
        // Singular and plural follow the count, for example "1 day" but "3 days".
        detail = Activation.RefusedDetail(st.Refused) + (st.TrialExpired
            ? " Until then the screensaver runs with the basic settings and the watermark."
            : " The free trial still has " + st.TrialDaysLeft + (st.TrialDaysLeft == 1 ? " day" : " days") + " left.");
        lnkStatus.Text = "License key turned down · see the License tab";
      } else if (!st.TrialExpired) {
        lblStatus.ForeColor = Warn;
        detail = "Everything works during the trial. Afterwards the screensaver keeps working with the basic settings (one photo per screen, no motion or captions) and a “14-day trial over” watermark.";
        lnkStatus.Text = st.Headline + " · Buy or enter a license";
      } else {
        lblStatus.ForeColor = Bad;
        detail = "The screensaver now runs with the basic settings and a watermark. A license key brings back every feature, set the way you had it.";
        lnkStatus.Text = "Trial ended · Buy or enter a license";
      }
      if (st.SavedKeyInvalid) detail = "The license key saved on this PC is not valid. " + detail;
      lblStatusDetail.Text = detail;
      btnRemoveKey.Enabled = st.HasUserKey;
      Lock(st.TrialOver);
    }

    /// <summary>
    /// Disables or enables every licensed control. When unlocking, the three collage sub-controls
    /// follow the collage checkbox again instead of all being left enabled.
    /// </summary>
    void Lock(bool on) {
      locked = on;
      foreach (Control c in licensedOnly) c.Enabled = !on;
      if (!on) numPhotos.Enabled = cmbFit.Enabled = numGap.Enabled = chkCollage.Checked;
      lblLocked.Visible = on;
      lblFolders.Text = on ? "Photo folders  (without a license only the first folder is used):" : "Photo folders  (the slideshow pulls from all of these):";
      lblFolders.ForeColor = on ? Bad : SystemColors.ControlText;
    }

    void ShowResult(string text, Color color) { lblResult.ForeColor = color; lblResult.Text = text; }

    /// <summary>
    /// The key is parsed locally first, and a parse failure stops before any network call. The
    /// activation service is then asked, with 15000 passed as its limit. Only a Refused answer
    /// stops activation; any other answer saves the key, records the answer against the serial and
    /// refreshes the form.
    /// </summary>
    void ActivateKey() {
      LicenseInfo info = Licensing.Parse(txtKey.Text);
      if (info == null) { ShowResult("That key isn’t valid. Make sure you copied the whole key (it starts with CSLS-). Need help? support@photoslides.example", Bad); return; }

      ActivationAnswer who;
      Cursor busy = Cursor.Current;
      Cursor.Current = Cursors.WaitCursor;
      // The finally block restores the previous cursor even if Ask throws.
      try { who = Activation.Ask(info.Key, 15000); } finally { Cursor.Current = busy; }

      if (who.Result == CheckResult.Refused) { ShowResult(Activation.RefusedDetail(who.Reason), Bad); return; }
      // The key is saved before the answer is recorded. If saving fails, the method returns and
      // nothing is recorded.
      try { Licensing.SaveUserKey(info.Key); } catch (Exception ex) { ShowResult("Couldn’t save the key: " + ex.Message, Bad); return; }
      Activation.Record(info.Serial, who);

      txtKey.Text = info.Key;
      txtKey.Select(0, 0);
      RefreshLicense();
      string thanks = "Thank you! This copy is now licensed (" + info.EditionName + " license #" + info.Serial + ")";
      // The seat count appears only when the limit is above one. For example, Used 2 and Limit 3
      // gives "in use on 2 of 3 PCs.".
      if (who.Result == CheckResult.Ok) ShowResult(thanks + (who.Limit > 1 ? ", in use on " + who.Used + " of " + who.Limit + " PCs." : "."), Good);
      else ShowResult(thanks + ". photoslides.example couldn’t be reached to register this PC; it will try again by itself.", Good);
    }

    void RemoveKey() {
      // Any answer other than Yes, including closing the box, leaves the key in place.
      if (MessageBox.Show(this, "Remove the license key from this PC?\n\nYou can enter it again at any time.", "NorreTix", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
      try { Licensing.RemoveUserKey(); } catch (Exception ex) { ShowResult("Couldn’t remove the key: " + ex.Message, Bad); return; }
      // The box is cleared before RefreshLicense. If a machine-wide license is still valid, the
      // licensed branch will not refill the box, because it fills only from a per-user key.
      txtKey.Text = "";
      RefreshLicense();
      ShowResult("The license key was removed from this PC.", Muted);
    }

    static TabPage Page(string text) { return new TabPage(text) { UseVisualStyleBackColor = true }; }

    static Label Header(string text, int left, int top) {
      Label l = Label(text, left, top, 300);
      l.Font = new Font("Segoe UI", 9.75F, FontStyle.Bold);
      l.ForeColor = Color.FromArgb(32, 48, 80);
      return l;
    }
    static Label Label(string text, int left, int top, int width) { return new Label { Text = text, Left = left, Top = top, Width = width }; }
    static LinkLabel Link(string text, int left, int top, int width) { return new LinkLabel { Text = text, Left = left, Top = top, Width = width }; }
    static Button Button(string text, int left, int top, int width) { return new Button { Text = text, Left = left, Top = top, Width = width, Height = 27 }; }
    static CheckBox Check(string text, int left, int top, int width, bool val) { return new CheckBox { Text = text, Left = left, Top = top, Width = width, Checked = val }; }
    /// <summary>
    /// The object initializer assigns Minimum and Maximum before Value, so a Value inside the new
    /// range is accepted.
    /// </summary>
    static NumericUpDown Num(int left, int top, int width, int min, int max, int val) { return new NumericUpDown { Left = left, Top = top, Width = width, Minimum = min, Maximum = max, Value = val }; }
    /// <summary>
    /// Clamps into lo..hi, inclusive: Clamp(0, 2, 600) gives 2, and Clamp(700, 2, 600) gives 600.
    /// </summary>
    static int Clamp(int v, int lo, int hi) { return v < lo ? lo : (v > hi ? hi : v); }
  }
}
