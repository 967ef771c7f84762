/*
 * Exercises the command-line developer modes, licence-key parsing, trial accounting, settings
 * persistence and the photo search. Most tests begin by clearing the stored settings, so each one
 * starts from defaults and values written by one test never reach another. The trial tests write a
 * start date relative to today, so the expected day counts stay the same whenever they run. The
 * folder-walk test builds a real tree on disk and calls `ln`, so it needs a system that provides
 * that tool.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace NorreTix.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void VerifyWritesJsonForAKey()
        {
            // The file sits in a fresh temporary folder, so nothing left by an earlier run can be
            // read back.
            string outFile = Path.Combine(Helpers.TempDir(), "v.json");
            // The key is not valid, so Verify returns 1 and still writes its answer to the file.
            Assert.Equal(1, DevModes.Verify(new[] { "/verify", "CSLS-AAAA-BBBB", "CCCC", outFile }));
            Assert.Equal("{\"valid\":false}", File.ReadAllText(outFile).Trim());
            // An output file that cannot be written is a failure, not the usual answer.
            Assert.Equal(4, DevModes.Verify(new[] { "/verify", "CSLS-AAAA-BBBB", "CCCC", Path.Combine(outFile, "missing", "v.json") }));
        }

        // 116 base32 characters carrying 72 bytes whose first (the version) is given.
        static string Body(byte version)
        {
            // 72 bytes are 576 bits; padding to 580 bits gives exactly 116 groups of five, one
            // base32 character each.
            byte[] raw = new byte[72];
            raw[0] = version;
            // The second byte is set to 1 and every later byte stays zero.
            raw[1] = 1;
            const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
            string bits = string.Concat(raw.Select(b => Convert.ToString(b, 2).PadLeft(8, '0'))).PadRight(580, '0');
            return string.Concat(Enumerable.Range(0, 116).Select(i => alphabet[Convert.ToInt32(bits.Substring(i * 5, 5), 2)]));
        }

        [Fact]
        public void ParseRefusesWhatDoesNotVerify()
        {
            // Each case fails at a later check than the one before: no key, a key too short, a
            // wrong version, then a well-formed key whose signature does not verify.
            Assert.Null(Licensing.Parse(null));
            Assert.Null(Licensing.Parse("CSLS-ABCD"));                      // too short
            Assert.Null(Licensing.Parse("CSLS-" + Body(2)));                // another version
            Assert.Null(Licensing.Parse("CSLS-" + Body(1)));                // signature does not verify
        }

        [Fact]
        public void OkInTheSettingsDialogSavesWhatTheNextStartLoads()
        {
            Helpers.ClearRegistry();
            // Starting a fresh trial keeps the dialog out of the trial-over state, which locks
            // some options.
            Licensing.EnsureTrialStarted();
            Settings s = new Settings { Folders = new[] { "/photos/one", "/photos/two" }, ExcludeFolders = new[] { "/photos/one/old" },
                                        IntervalSec = 5, Recursive = false, Fit = 1, CaptionPos = 6, ShowPath = false, NameFontSize = 40 };
            using (ConfigForm f = new ConfigForm(s))
            {
                // The form is shown far off screen: it has to be shown before the accept button is
                // clicked, but it should not appear on the desktop.
                f.Location = new Point(-30000, -30000);
                f.Show();
                ((Button)f.AcceptButton).PerformClick();
            }
            Settings l = Program.LoadSettings();
            Assert.Equal(new[] { "/photos/one", "/photos/two" }, l.Folders);
            Assert.Equal(new[] { "/photos/one/old" }, l.ExcludeFolders);
            // Folder is read back as the first entry of Folders.
            Assert.Equal("/photos/one", l.Folder);
            // ShowName was never set, so the true here is its default surviving the save and the
            // load.
            Assert.Equal(new object[] { 5, false, 1, 6, false, 40, true },
                         new object[] { l.IntervalSec, l.Recursive, l.Fit, l.CaptionPos, l.ShowPath, l.NameFontSize, l.ShowName });
        }

        [Fact]
        public void LoadKeepsDefaultsAndReadsTheLegacyFolder()
        {
            Helpers.ClearRegistry();
            // A store holding only the single Folder value is read as a one-entry Folders list.
            Helpers.SetValue("Folder", "/old/photos");
            Helpers.SetValue("IntervalSec", "not a number");
            Settings l = Program.LoadSettings();
            Assert.Equal(new[] { "/old/photos" }, l.Folders);
            // A value that does not parse is ignored and the default of 8 seconds is kept.
            Assert.Equal(8, l.IntervalSec);
        }

        [Fact]
        public void RenderSettingsWritesOnePictureATab()
        {
            Helpers.ClearRegistry();
            string prefix = Path.Combine(Helpers.TempDir(), "s");
            // One PNG is written per tab, named from the prefix plus the tab name, and each must
            // be 580 by 476 pixels.
            Assert.Equal(0, DevModes.RenderSettings(new[] { "/rendersettings", prefix }));
            foreach (string tab in new[] { "photos", "display", "license" })
                using (Image png = Image.FromFile(prefix + "-" + tab + ".png"))
                    Assert.Equal(new Size(580, 476), png.Size);
        }

        static void TrialStartedDaysAgo(int days)
        {
            Helpers.ClearRegistry();
            // The date is written in invariant yyyy-MM-dd form from today's UTC date, so the
            // result does not depend on the machine's culture or time zone.
            Helpers.SetValue("TrialStart", DateTime.UtcNow.Date.AddDays(-days).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        }

        [Fact]
        public void TrialCountsFourteenDaysFromItsStart()
        {
            TrialStartedDaysAgo(3);
            LicenseStatus st = Licensing.GetStatus();
            // Started 3 days ago, the trial has 14 − 3 = 11 days left and shows no watermark.
            Assert.Equal(11, st.TrialDaysLeft);
            Assert.Null(st.Watermark);
            TrialStartedDaysAgo(-5);
            // A start date 5 days in the future still reports the full 14 days.
            Assert.Equal(14, Licensing.GetStatus().TrialDaysLeft);
            TrialStartedDaysAgo(14);
            Licensing.EnsureTrialStarted();                     // a readable start is kept
            st = Licensing.GetStatus();
            Assert.True(st.TrialOver);
            Assert.Equal("14-day trial over", st.Watermark);
        }

        [Fact]
        public void TrialOverKeepsOnlyTheBasicSettingsAndLocksTheDialog()
        {
            Settings s = new Settings { Folders = new[] { "/a", "/b" }, CaptionPos = 2, PhotosPerScreen = 4 };
            // TrialOver returns a separate Settings; the check on s below shows the original keeps
            // its CaptionPos of 2.
            Settings e = s.TrialOver();
            // Only the first folder is kept, and the listed options fall back to their basic
            // values.
            Assert.Equal(new[] { "/a" }, e.Folders);
            Assert.Equal(new object[] { false, 1, 0, false, false, 0, false },
                         new object[] { e.Collage, e.PhotosPerScreen, e.Fit, e.KenBurns, e.ClickOpensFolder, e.CaptionPos, e.ShowName });
            Assert.Equal(2, s.CaptionPos);

            // A start 20 days ago puts the trial past its 14 days while the dialog is built.
            TrialStartedDaysAgo(20);
            using (ConfigForm f = new ConfigForm(s))
            {
                // The second tab is the display tab.
                TabPage display = f.Tabs.TabPages[1];
                // Ken Burns is locked once the trial is over, while Crossfade stays available.
                Assert.False(display.Controls.OfType<CheckBox>().Single(c => c.Text == "Ken Burns motion").Enabled);
                Assert.True(display.Controls.OfType<CheckBox>().Single(c => c.Text == "Crossfade").Enabled);
            }
        }

        // root: a.jpg, B.PNG, notes.txt, sub/c.gif, skip/d.jpg, skip/deeper/e.jpg, loop -> root
        static string Tree()
        {
            string root = Helpers.TempDir();
            foreach (string f in new[] { "a.jpg", "B.PNG", "notes.txt", "sub/c.gif", "skip/d.jpg", "skip/deeper/e.jpg" })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, f)));
                File.WriteAllText(Path.Combine(root, f), "x");
            }
            // The link points back at root, so a walk that followed links would loop without end.
            System.Diagnostics.Process.Start("ln", "-s \"" + root + "\" \"" + Path.Combine(root, "loop") + "\"").WaitForExit();
            return root;
        }

        [Fact]
        public void GatherWalksSubfoldersSkipsExcludedFoldersLinksAndOtherFiles()
        {
            string root = Tree();
            Settings s = new Settings { Folders = new[] { root }, ExcludeFolders = new[] { Path.Combine(root, "skip") } };
            // The callback returns false here; the last assertion shows that one returning true
            // gives an empty list.
            List<string> found = Program.Gather(s, () => false);
            // notes.txt is skipped as not a picture, and skip is excluded together with its deeper
            // subfolder; the extension check ignores case, since B.PNG is found.
            Assert.Equal(new[] { "B.PNG", "a.jpg", "sub/c.gif" },
                         found.Select(f => f.Substring(root.Length + 1)).OrderBy(f => f, StringComparer.Ordinal));
            s.Recursive = false;
            // Without recursion only a.jpg and B.PNG at the top level remain.
            Assert.Equal(2, Program.Gather(s, () => false).Count);
            Assert.Empty(Program.Gather(s, () => true));
        }

        [Fact]
        public void InChosenFoldersFollowsRecursionAndExclusion()
        {
            // The chosen folder ends in a slash, and the checks below show it still matches its
            // own files but not a sibling such as /p/photosx.
            Settings s = new Settings { Folders = new[] { "/p/photos/" }, ExcludeFolders = new[] { "/p/photos/skip" } };
            Func<string, bool> chosen = Program.InChosenFolders(s);
            Assert.True(chosen("/p/photos/a.jpg"));
            Assert.True(chosen("/p/photos/sub/a.jpg"));
            Assert.False(chosen("/p/photos/skip/a.jpg"));
            // Exclusion also covers every folder below the excluded one.
            Assert.False(chosen("/p/photos/skip/more/a.jpg"));
            Assert.False(chosen("/p/photosx/a.jpg"));
            Assert.False(chosen("/p/a.jpg"));
            // The predicate is built again because the Recursive setting is read when
            // InChosenFolders is called.
            s.Recursive = false;
            chosen = Program.InChosenFolders(s);
            Assert.True(chosen("/p/photos/a.jpg"));
            Assert.False(chosen("/p/photos/sub/a.jpg"));
        }
    }
}
