/*
 * Each test opens the settings window afresh, finds its controls by walking the control tree and
 * matching label, button and checkbox texts, and changes or reads them as a user would. Save and
 * load are driven through their buttons, and the INI that the window writes is parsed back into a
 * key-to-value dictionary for the checks. The one file path beside the test assembly is shared by
 * the window and the tests. It is deleted before and after every test, so no test sees another's
 * file. Check and Ids convert between checked boxes and the integer ids parsed from the box texts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace RestrictCharConfig.Tests
{
    /// <summary>
    /// Drives the real settings window through its control tree, as a user would, and reads the
    /// RoomRule.ini that it writes beside the test assembly. All tests stay in this one class.
    /// </summary>
    public class MainFormTests : IDisposable
    {
        /// <summary>
        /// Group titles: Group matches the first six exactly against label text. The last four are
        /// matched by Option with StartsWith, as prefixes of option checkbox texts.
        /// </summary>
        const string CharDuel = "【盟主模式(混战)】允许角色";
        const string CharAssassin = "【暗杀模式】允许角色";
        const string CharDeathmatch = "【死斗模式】允许角色";
        const string WeaponDuel = "【盟主模式(混战)】允许武器";
        const string WeaponAssassin = "【暗杀模式】允许武器";
        const string WeaponDeathmatch = "【死斗模式】允许武器";
        const string Enabled = "启用房间限制规则";
        const string SameTeamDup = "暗杀/死斗模式: 同队伍";
        const string CrossTeamDup = "暗杀/死斗模式: 不同队伍";
        const string DuelDup = "盟主模式(混战): 允许重复";

        /// <summary>
        /// CodeBase is a URI, and LocalPath turns it into a file system path. The tests assume that
        /// the window reads and writes RoomRule.ini in the same folder as this assembly.
        /// </summary>
        static readonly string IniFile = Path.Combine(
            Path.GetDirectoryName(new Uri(typeof(MainFormTests).Assembly.CodeBase).LocalPath), "RoomRule.ini");
        static readonly Encoding Gb2312 = Encoding.GetEncoding("GB2312");

        readonly MainForm _form;

        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own window. Deleting
        /// the file first means the window starts with no file left over from an earlier test or
        /// run.
        /// </summary>
        public MainFormTests()
        {
            File.Delete(IniFile);
            _form = new MainForm();
            _form.Show();
        }

        /// <summary>
        /// Runs after every test, even a failed one: it closes the window and removes whatever file
        /// the test left behind.
        /// </summary>
        public void Dispose()
        {
            _form.Close();
            File.Delete(IniFile);
        }

        // ---------------- the control tree ----------------

        static IEnumerable<Control> Tree(Control parent)
        {
            // Depth-first, with each parent yielded before its children. The root itself is never
            // yielded, only what lies below it.
            foreach (Control child in parent.Controls)
            {
                yield return child;
                foreach (Control grandChild in Tree(child)) yield return grandChild;
            }
        }

        Control Group(string title)
        {
            // Single throws when no label, or more than one, carries the title, so a duplicated
            // title fails the test. The label's parent container holds that group's checkboxes and
            // buttons.
            return Tree(_form).OfType<Label>().Single(l => l.Text == title).Parent;
        }

        void Press(string groupTitle, string button)
        {
            // The search stays inside one group because several groups carry buttons with the same
            // texts.
            Tree(Group(groupTitle)).OfType<Button>().Single(b => b.Text == button).PerformClick();
        }

        // Clicks the save or load button. A modal MessageBox that the click opens is closed from a
        // timer that ticks inside its loop, so no test hangs on it; returns how many were closed.
        int PressBottom(string textPart)
        {
            // A WinForms Timer ticks on the UI thread. PerformClick runs synchronously, so the
            // ticks arrive through the message loop of any modal box that the click opens, and
            // each tick closes every form except the window.
            int closed = 0;
            using (Timer timer = new Timer { Interval = 200 })
            {
                timer.Tick += delegate
                {
                    foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f != _form).ToArray())
                    {
                        f.Close();
                        closed++;
                    }
                };
                timer.Start();
                // Disposing the timer when the using block ends stops it, so it cannot close forms
                // opened later.
                Tree(_form).OfType<Button>().Single(b => b.Text.Contains(textPart)).PerformClick();
            }
            return closed;
        }

        // Character boxes read "name(id)", weapon boxes read "id".
        static int Id(CheckBox box)
        {
            // The digits at the end of the text, with an optional closing parenthesis after them:
            // "name(12)" gives 12 and "7" gives 7. Text with no trailing digits leaves the group
            // empty, and int.Parse then throws.
            return int.Parse(Regex.Match(box.Text, @"(\d+)\)?$").Groups[1].Value);
        }

        int[] Ids(string groupTitle)
        {
            // Only checked boxes are read, and ids are sorted because Assert.Equal compares arrays
            // in order.
            return Tree(Group(groupTitle)).OfType<CheckBox>().Where(c => c.Checked).Select(Id).OrderBy(i => i).ToArray();
        }

        void Check(string groupTitle, params int[] ids)
        {
            // Every box in the group is set, so the listed ids end up checked and all others
            // unchecked. With no ids, the group is cleared.
            foreach (CheckBox box in Tree(Group(groupTitle)).OfType<CheckBox>()) box.Checked = ids.Contains(Id(box));
        }

        CheckBox Option(string textStart)
        {
            return Tree(_form).OfType<CheckBox>().Single(c => c.Text.StartsWith(textStart));
        }

        /// <summary>
        /// Single assumes the window holds exactly one NumericUpDown, and exactly one multiline
        /// TextBox for the status text.
        /// </summary>
        NumericUpDown KickDelay { get { return Tree(_form).OfType<NumericUpDown>().Single(); } }

        TextBox Status { get { return Tree(_form).OfType<TextBox>().Single(t => t.Multiline); } }

        // ---------------- the file ----------------

        Dictionary<string, string> Save()
        {
            // A successful save must open no message box. Lines starting with ";" and lines
            // without "=", such as section headers, are skipped. Each remaining line splits at its
            // first "=", and ToDictionary throws if a key is written twice.
            Assert.Equal(0, PressBottom("保存配置"));
            return File.ReadAllLines(IniFile, Gb2312)
                .Where(l => !l.StartsWith(";") && l.Contains("="))
                .ToDictionary(l => l.Substring(0, l.IndexOf('=')), l => l.Substring(l.IndexOf('=') + 1));
        }

        static int[] List(string value)
        {
            // An empty value maps to an empty array. Splitting "" would give one empty token, and
            // int.Parse would throw on it.
            return value.Length == 0 ? new int[0] : value.Split(',').Select(int.Parse).OrderBy(i => i).ToArray();
        }

        static int[] Range(int first, int last)
        {
            // Inclusive at both ends: Range(1, 59) holds 59 ids.
            return Enumerable.Range(first, last - first + 1).ToArray();
        }

        static int[] Sorted(params int[] ids)
        {
            return ids.OrderBy(i => i).ToArray();
        }

        // ---------------- the jobs ----------------

        [Fact]
        public void SavingRightAfterStartWritesTheDefaults()
        {
            // With nothing touched, the save must write the window's starting state. That is
            // characters 0 to 19 and weapons 1 to 59 in every mode, a kick delay of 20, and the
            // listed flag values.
            Dictionary<string, string> ini = Save();

            Assert.Equal("1", ini["Enabled"]);
            foreach (string mode in new[] { "Duel", "Assassin", "Deathmatch" })
            {
                Assert.Equal(Range(0, 19), List(ini["AllowedChars" + mode]));
                Assert.Equal(Range(1, 59), List(ini["AllowedWeapons" + mode]));
            }
            Assert.Equal("0", ini["DeathmatchSameTeamDuplicate"]);
            Assert.Equal("1", ini["DeathmatchCrossTeamDuplicate"]);
            Assert.Equal("0", ini["DuelModeDuplicate"]);
            Assert.Equal("20", ini["KickDelay"]);
        }

        [Fact]
        public void CharacterQuickButtonsSetOnlyTheirOwnGroup()
        {
            // Each step presses a button on the state left by the previous step. The expected sets
            // are absolute, so a button replaces the group's selection rather than adding to it.
            // The other two character groups must stay at 0 to 19 throughout.
            foreach (var step in new[] {
                Tuple.Create("仅MOD", Range(20, 38)),
                Tuple.Create("仅经典", Range(0, 19)),
                Tuple.Create("全不选", new int[0]),
                Tuple.Create("全选", Range(0, 38)) })
            {
                Press(CharAssassin, step.Item1);
                Dictionary<string, string> ini = Save();

                Assert.Equal(step.Item2, List(ini["AllowedCharsAssassin"]));
                Assert.Equal(Range(0, 19), List(ini["AllowedCharsDuel"]));
                Assert.Equal(Range(0, 19), List(ini["AllowedCharsDeathmatch"]));
            }
        }

        [Fact]
        public void WeaponQuickButtonsSetOnlyTheirOwnGroup()
        {
            // Ids in the first five rows step by 9, for example 5, 14, 23, 32, 41. They are sorted
            // so that they compare in order with List.
            int[] melee = Sorted(
                5, 14, 23, 32, 41,   // 匕首
                6, 15, 24, 33, 42,   // 剑
                7, 16, 25, 34, 43,   // 长枪
                8, 17, 26, 35, 44,   // 大刀
                9, 18, 27, 36, 45,   // 大锤
                47, 48, 49, 50,      // 乾坤刀
                51, 52, 53, 54,      // 指虎
                55, 56, 57, 58);     // 忍刀
            // Clearing first shows that the following buttons build their own sets, rather than
            // keeping what was checked before.
            foreach (var step in new[] {
                Tuple.Create("全不选", new int[0]),
                Tuple.Create("仅基准", Sorted(1, 2, 3, 4, 5, 6, 7, 8, 9, 47, 51, 55)),
                Tuple.Create("仅近战", melee),
                Tuple.Create("全选", Range(1, 59)) })
            {
                Press(WeaponDeathmatch, step.Item1);
                Dictionary<string, string> ini = Save();

                Assert.Equal(step.Item2, List(ini["AllowedWeaponsDeathmatch"]));
                Assert.Equal(Range(1, 59), List(ini["AllowedWeaponsDuel"]));
                Assert.Equal(Range(1, 59), List(ini["AllowedWeaponsAssassin"]));
            }
        }

        [Fact]
        public void SaveWritesEachModeTheMergedKeysAndTheRules()
        {
            // Merged keys: the Team lists are the union of Assassin and Deathmatch, and the plain
            // keys the union of all three modes. Characters give {0, 5, 38} ∪ {1, 5} = {0, 1, 5,
            // 38} for Team, plus 20 to 38 for AllowedChars, with 38 counted once.
            Check(CharDuel, Range(20, 38));
            Check(CharAssassin, 0, 5, 38);
            Check(CharDeathmatch, 1, 5);
            Check(WeaponDuel, 1, 2, 3);
            Check(WeaponAssassin, 10, 59);
            Check(WeaponDeathmatch);
            Option(Enabled).Checked = false;
            Option(SameTeamDup).Checked = true;
            Option(CrossTeamDup).Checked = false;
            Option(DuelDup).Checked = true;
            KickDelay.Value = 125;

            Dictionary<string, string> ini = Save();

            Assert.Equal("0", ini["Enabled"]);
            Assert.Equal(Range(20, 38), List(ini["AllowedCharsDuel"]));
            Assert.Equal(Sorted(0, 5, 38), List(ini["AllowedCharsAssassin"]));
            Assert.Equal(Sorted(1, 5), List(ini["AllowedCharsDeathmatch"]));
            Assert.Equal(Sorted(0, 1, 5, 38), List(ini["AllowedCharsTeam"]));
            Assert.Equal(Sorted(0, 1, 5).Concat(Range(20, 38)), List(ini["AllowedChars"]));
            Assert.Equal(Sorted(1, 2, 3), List(ini["AllowedWeaponsDuel"]));
            Assert.Equal(Sorted(10, 59), List(ini["AllowedWeaponsAssassin"]));
            // An empty group is still written as a key with an empty value, so the raw string is
            // checked.
            Assert.Equal("", ini["AllowedWeaponsDeathmatch"]);
            Assert.Equal(Sorted(10, 59), List(ini["AllowedWeaponsTeam"]));
            Assert.Equal(Sorted(1, 2, 3, 10, 59), List(ini["AllowedWeapons"]));
            Assert.Equal("1", ini["DeathmatchSameTeamDuplicate"]);
            Assert.Equal("0", ini["DeathmatchCrossTeamDuplicate"]);
            Assert.Equal("1", ini["DuelModeDuplicate"]);
            Assert.Equal("125", ini["KickDelay"]);
            // The status line counts each mode's selection: 20 to 38 is 19 characters, and weapons
            // 1, 2 and 3 make 3.
            Assert.Contains("盟主: 角色 19 个 / 武器 3 个", Status.Text);
            Assert.Contains("暗杀: 角色 3 个 / 武器 2 个", Status.Text);
            Assert.Contains("死斗: 角色 2 个 / 武器 0 个", Status.Text);

            // A file that cannot be written is reported, not thrown.
            File.Delete(IniFile);
            // A directory standing at the file's path makes the write fail. The test expects
            // exactly one message box and a status starting with "[ERROR]". The finally block
            // removes the directory even if an assert fails.
            Directory.CreateDirectory(IniFile);
            try
            {
                Assert.Equal(1, PressBottom("保存配置"));
                Assert.StartsWith("[ERROR]", Status.Text);
            }
            finally { Directory.Delete(IniFile); }
        }

        [Fact]
        public void LoadReadsPerModeKeysOlderKeysAndLimits()
        {
            // Per-mode keys, with every separator, junk tokens, a comment and a section line.
            File.WriteAllLines(IniFile, new[] {
                "; 注释", "[RoomRule]", "Enabled=true",
                "AllowedCharsDuel=1, 2;3\t4 x 99", "AllowedCharsAssassin=5", "AllowedCharsDeathmatch=",
                "AllowedCharsTeam=7", "AllowedChars=8",
                "AllowedWeaponsDuel=1", "AllowedWeaponsAssassin=2,x", "AllowedWeaponsDeathmatch=3",
                "AllowedWeaponsTeam=4", "AllowedWeapons=5",
                "DeathmatchSameTeamDuplicate=1", "DeathmatchCrossTeamDuplicate=0", "DuelModeDuplicate=1",
                "KickDelay=999" }, Gb2312);
            // Commas, spaces, semicolons and tabs all separate ids, and "x" is skipped. 99 matches
            // no box, so Ids cannot show it. The Team and merged keys are ignored when per-mode
            // keys are present: 7 and 8 never appear. The test expects Enabled=true to clear the
            // option, and KickDelay 999 to be limited to 300.
            Assert.Equal(0, PressBottom("加载"));

            Assert.False(Option(Enabled).Checked);
            Assert.Equal(Sorted(1, 2, 3, 4), Ids(CharDuel));
            Assert.Equal(Sorted(5), Ids(CharAssassin));
            Assert.Empty(Ids(CharDeathmatch));
            Assert.Equal(Sorted(1), Ids(WeaponDuel));
            Assert.Equal(Sorted(2), Ids(WeaponAssassin));
            Assert.Equal(Sorted(3), Ids(WeaponDeathmatch));
            Assert.True(Option(SameTeamDup).Checked);
            Assert.False(Option(CrossTeamDup).Checked);
            Assert.True(Option(DuelDup).Checked);
            Assert.Equal(300, KickDelay.Value);

            // The older form: missing keys fall back to the merged ones, and rules to defaults.
            File.WriteAllLines(IniFile, new[] {
                "AllowedChars=20,21", "AllowedCharsTeam=22", "AllowedWeapons=4,5", "KickDelay=-5" }, Gb2312);
            // Duel characters come from AllowedChars, Assassin and Deathmatch characters from
            // AllowedCharsTeam, and all three weapon groups from AllowedWeapons. Missing flags
            // return to their starting values, and -5 is raised to 0.
            Assert.Equal(0, PressBottom("加载"));

            Assert.True(Option(Enabled).Checked);
            Assert.Equal(Sorted(20, 21), Ids(CharDuel));
            Assert.Equal(Sorted(22), Ids(CharAssassin));
            Assert.Equal(Sorted(22), Ids(CharDeathmatch));
            Assert.Equal(Sorted(4, 5), Ids(WeaponDuel));
            Assert.Equal(Sorted(4, 5), Ids(WeaponAssassin));
            Assert.Equal(Sorted(4, 5), Ids(WeaponDeathmatch));
            Assert.False(Option(SameTeamDup).Checked);
            Assert.True(Option(CrossTeamDup).Checked);
            Assert.False(Option(DuelDup).Checked);
            Assert.Equal(0, KickDelay.Value);

            // A missing file is reported and leaves the window as it is.
            File.Delete(IniFile);
            // One message box, a "[WARN]" status, and the checkboxes kept exactly as the previous
            // load left them.
            Assert.Equal(1, PressBottom("加载"));
            Assert.StartsWith("[WARN]", Status.Text);
            Assert.Equal(Sorted(20, 21), Ids(CharDuel));
        }

        [Fact]
        public void WideningTheWindowRebuildsThePanelsAndKeepsTheState()
        {
            Check(CharDeathmatch, 3, 30);
            Check(WeaponAssassin, 47);
            Option(CrossTeamDup).Checked = false;
            KickDelay.Value = 42;
            List<CheckBox> before = Tree(_form).OfType<CheckBox>().ToList();

            _form.Width += 300;
            // DoEvents handles the pending resize messages, so the panels are rebuilt before the
            // checks run.
            Application.DoEvents();

            // Every checkbox is a new object and all the old ones are disposed. Checked ids, flags
            // and the delay still carry over, and untouched groups keep their starting sets.
            Assert.Empty(Tree(_form).OfType<CheckBox>().Intersect(before));
            Assert.All(before, c => Assert.True(c.IsDisposed));
            Assert.Equal(Range(0, 19), Ids(CharDuel));
            Assert.Equal(Sorted(3, 30), Ids(CharDeathmatch));
            Assert.Equal(Sorted(47), Ids(WeaponAssassin));
            Assert.Equal(Range(1, 59), Ids(WeaponDeathmatch));
            Assert.False(Option(CrossTeamDup).Checked);
            Assert.Equal(42, KickDelay.Value);
        }
    }
}
