/*
 * Edits a room-rule INI file through one Windows Forms window: for each of three modes (duel,
 * assassin, deathmatch) it keeps a whitelist of character ids 0–38 and weapon ids 1–59, plus three
 * duplicate-pick rules, an on/off switch and a kick delay. Main creates MainForm, whose
 * constructor picks a CJK-capable font and a DPI scale, calls BuildUI to stack the switch,
 * character, weapon and rule panels and the bottom bar inside one auto-sizing root panel, applies
 * defaults, then fits the window to that panel. The checkboxes are the only store of the settings:
 * when the root width changes, Relayout snapshots them, rebuilds every control at the new width
 * and restores them. Save writes the boxes to RoomRule.ini beside the executable in GB2312, adding
 * union keys for older readers; Load resets to defaults, parses the keys and falls back to those
 * union keys when per-mode keys are missing.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Windows.Forms;

namespace RestrictCharConfig
{
    /// <summary>
    /// The form is its own model: whatever its CheckBox arrays have checked is the configuration,
    /// and save, load and rebuild all read or write those controls. CharDefs rows are {id, name,
    /// group} with ids 0–19 classic and 20–38 MOD, so a row's index equals its id. WeaponGroups
    /// rows are {base id, name, variant ids}; the twelve variant arrays hold 6+6+5×7+4×3 = 59 ids,
    /// covering 1 through 59 once each, and each row's first variant is its base id.
    /// </summary>
    public class MainForm : Form
    {
        // 角色列表
        private static readonly object[][] CharDefs = new object[][]
        {
            new object[]{  0, "孟星魂", "经典角色" },
            new object[]{  1, "冷燕",     "经典角色" },
            new object[]{  2, "铁胡子",   "经典角色" },
            new object[]{  3, "夜猫子",   "经典角色" },
            new object[]{  4, "破空",     "经典角色" },
            new object[]{  5, "冯浩",     "经典角色" },
            new object[]{  6, "孙剑",     "经典角色" },
            new object[]{  7, "萧安",     "经典角色" },
            new object[]{  8, "子舆",     "经典角色" },
            new object[]{  9, "王强",     "经典角色" },
            new object[]{ 10, "无名",     "经典角色" },
            new object[]{ 11, "葉翔",     "经典角色" },
            new object[]{ 12, "小何",     "经典角色" },
            new object[]{ 13, "鳳鳳",     "经典角色" },
            new object[]{ 14, "石群",     "经典角色" },
            new object[]{ 15, "屠城",     "经典角色" },
            new object[]{ 16, "范璇",     "经典角色" },
            new object[]{ 17, "高寄萍",   "经典角色" },
            new object[]{ 18, "孙玉伯",   "经典角色" },
            new object[]{ 19, "律香川",   "经典角色" },

            new object[]{ 20, "孟星魂墨烬", "MOD角色" },
            new object[]{ 21, "孟星魂冥陲", "MOD角色" },
            new object[]{ 22, "孟星魂玄鎏", "MOD角色" },
            new object[]{ 23, "孟星魂流星", "MOD角色" },
            new object[]{ 24, "孟星魂蝴蝶", "MOD角色" },
            new object[]{ 25, "孟星魂素鳞", "MOD角色" },
            new object[]{ 26, "孟星魂玉簪", "MOD角色" },
            new object[]{ 27, "孟星魂𮅾山", "MOD角色" },
            new object[]{ 28, "孟星魂黥蓝", "MOD角色" },
            new object[]{ 29, "孟星魂朱砂", "MOD角色" },
            new object[]{ 30, "孟星魂柑霞", "MOD角色" },
            new object[]{ 31, "孟星魂鲎骸", "MOD角色" },
            new object[]{ 32, "孟星魂碧殒", "MOD角色" },
            new object[]{ 33, "孟星魂泊黄", "MOD角色" },
            new object[]{ 34, "孟星魂棠寐", "MOD角色" },
            new object[]{ 35, "孟星魂墟白", "MOD角色" },
            new object[]{ 36, "冷燕经典",   "MOD角色" },
            new object[]{ 37, "高寄萍巴黎世家", "MOD角色" },
            new object[]{ 38, "空白",       "MOD角色" },
        };

        // 武器列表 - v2.3: 全编号1~59 (含飞镖/飞轮/火铳/双刺/匕首/剑/长枪/大刀/大锤变体)
        private static readonly object[][] WeaponGroups = new object[][]
        {
            new object[]{ 1,  "飞镖", new[]{ 1, 10, 19, 28, 37, 46 } },
            new object[]{ 2,  "飞轮", new[]{ 2, 11, 20, 29, 38, 59 } },
            new object[]{ 3,  "火铳", new[]{ 3, 12, 21, 30, 39 } },
            new object[]{ 4,  "双刺", new[]{ 4, 13, 22, 31, 40 } },
            new object[]{ 5,  "匕首", new[]{ 5, 14, 23, 32, 41 } },
            new object[]{ 6,  "剑",   new[]{ 6, 15, 24, 33, 42 } },
            new object[]{ 7,  "长枪", new[]{ 7, 16, 25, 34, 43 } },
            new object[]{ 8,  "大刀", new[]{ 8, 17, 26, 35, 44 } },
            new object[]{ 9,  "大锤", new[]{ 9, 18, 27, 36, 45 } },
            new object[]{ 47, "乾坤刀", new[]{ 47, 48, 49, 50 } },
            new object[]{ 51, "指虎",   new[]{ 51, 52, 53, 54 } },
            new object[]{ 55, "忍刀",   new[]{ 55, 56, 57, 58 } },
        };

        // 角色 CheckBox 数组 (v2.3: 盟主/暗杀/死斗三组)
        private CheckBox[] _charDuelCheckBoxes;
        /// <summary>
        /// Each character array has one box per CharDefs row in the same order, so index i is the
        /// box for id i; the box Tag also holds that id as an int, and save and load go by Tag.
        /// </summary>
        private CheckBox[] _charAssassinCheckBoxes;
        private CheckBox[] _charDeathmatchCheckBoxes;

        // 武器 CheckBox 数组 (v2.3: 盟主/暗杀/死斗三组)
        private CheckBox[] _weaponDuelCheckBoxes;
        /// <summary>
        /// Weapon arrays hold 59 boxes in WeaponGroups row order, not id order (index 0 is id 1,
        /// index 1 is id 10), so any code looking up a weapon id must match on Tag rather than on
        /// the index.
        /// </summary>
        private CheckBox[] _weaponAssassinCheckBoxes;
        private CheckBox[] _weaponDeathmatchCheckBoxes;

        // 其他选项
        private CheckBox _chkEnabled;
        /// <summary>
        /// Saved under the key DeathmatchSameTeamDuplicate, although its text applies it to both
        /// assassin and deathmatch modes.
        /// </summary>
        private CheckBox _chkSameTeamDup;      // 同队允许重复
        private CheckBox _chkCrossTeamDup;     // 异队允许重复
        private CheckBox _chkDuelDup;          // 盟主模式允许重复
        /// <summary>
        /// Range 0–300 set in BuildRulesPanel; OnLoad clamps into that range before assigning,
        /// because NumericUpDown.Value throws when given a value outside Minimum..Maximum.
        /// </summary>
        private NumericUpDown _numKickDelay;    // 踢人延迟
        /// <summary>
        /// Written only by UpdateStatus after a save or load, and by the initial text set in
        /// BuildBottomBar.
        /// </summary>
        private TextBox _txtStatus;
        private Button _btnSave;
        private Button _btnLoad;

        // 主面板
        private Panel _root;

        // ==================== DPI 缩放 ====================
        private static float _scale = 1f;

        /// <summary>
        /// Declares the user32 call that marks the process DPI-aware so Windows does not
        /// bitmap-stretch the window; Main calls it before any window exists and ignores any
        /// failure.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetProcessDPIAware();

        /// <summary>
        /// Base 10px spacing times _scale; since _scale is clamped to 1..2 this is 10 to 20. It is
        /// recomputed on every read, so controls built after _scale is set use the scaled value.
        /// </summary>
        private int PAD { get { return (int)(10 * _scale); } }

        /// <summary>
        /// Returns the first candidate font that GDI+ really resolves under that name, and as a
        /// side effect sets _scale from the system default font size; the constructor relies on
        /// this before BuildUI reads PAD.
        /// </summary>
        private static Font GetCompatibleUIFont(float sizePt)
        {
            // Tried in order and the first real match wins, so the UI faces are preferred over the
            // older SimHei and SimSun fallbacks.
            string[] candidates = {
                "Microsoft YaHei UI",  // Windows 10/11
                "Microsoft YaHei",     // Windows 7+
                "微软雅黑",             // 中文版通用名
                "SimHei",               // 黑体
                "SimSun"                // 宋体
            };
            // def supplies only the reference size for _scale and the fallback family; the finally
            // block disposes it on every path, including the early return of a match.
            Font def = SystemFonts.DefaultFont;
            try
            {
                foreach (string name in candidates)
                {
                    // A constructor failure for one name is swallowed so the next candidate is
                    // still tried.
                    try
                    {
                        Font f = new Font(name, sizePt, FontStyle.Regular, GraphicsUnit.Point);
                        // GDI+ quietly substitutes another family when a name is not installed, so
                        // comparing the resolved Name or FontFamily.Name with the requested name
                        // tells a real match from a substitute.
                        if (f.Name.Equals(name, StringComparison.OrdinalIgnoreCase) ||
                            f.FontFamily.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                        {
                            // Scale is the default font size over 9pt, clamped to 1..2: a 9pt
                            // default gives 1.0, 13.5pt gives 1.5, 8.25pt gives about 0.917 and is
                            // raised to 1, and anything above 18pt is held at 2.
                            _scale = def.SizeInPoints / 9f;
                            if (_scale < 1f) _scale = 1f;
                            if (_scale > 2f) _scale = 2f;
                            return f;
                        }
                        // A substituted font is disposed before the next name is tried, so each
                        // rejected attempt releases its GDI handle.
                        f.Dispose();
                    }
                    catch { }
                }
                // No candidate matched, so no scaling is applied and the default family is used at
                // the requested size.
                _scale = 1f;
                return new Font(def.FontFamily, sizePt, FontStyle.Regular, GraphicsUnit.Point);
            }
            finally { if (def != null) def.Dispose(); }
        }

        /// <summary>
        /// WinForms needs the UI thread in a single-threaded apartment, for example for OLE-based
        /// features such as the clipboard and drag and drop.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            // Awareness only takes effect if set before any window is created; if the call is
            // unavailable the exception is swallowed and the app runs unaware.
            try { SetProcessDPIAware(); } catch { }

            Application.EnableVisualStyles();
            // Must be called before the first control is created, otherwise WinForms throws; false
            // selects GDI TextRenderer drawing, which the constructor pairs with a CJK font.
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }

        /// <summary>
        /// Root display width the current layout was built for; -1 means not yet known. The Resize
        /// handler compares against it to ignore changes under 2px.
        /// </summary>
        private int _lastRootW = -1;
        /// <summary>
        /// True while Relayout rebuilds; the Resize handler returns early during that time so size
        /// changes caused by the rebuild itself do not start another rebuild.
        /// </summary>
        private bool _inRelayout = false;

        /// <summary>
        /// Order matters: the font and _scale must be set before BuildUI, because every control
        /// size, PAD value and text measurement is derived from Form.Font and _scale.
        /// </summary>
        public MainForm()
        {
            // 70% DPI 下 SystemFonts.DefaultFont 几乎总是 8.25pt Microsoft Sans Serif (没中文)
            // + SetCompatibleTextRenderingDefault(false) 组合时, 会渲染成乱码方块, 中文看不见.
            Font = GetCompatibleUIFont(9.5f);
            Text = "流星蝴蝶剑 9.07 — 房间规则配置器 v2.3";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.Sizable;
            // This minimum is reassigned at the end of the constructor, capped to the fitted
            // client size.
            MinimumSize = new Size(1180, 760);
            // 初始大小 (随后按内容尺寸重新设定)
            ClientSize = new Size(1500, 880);
            MaximizeBox = true;
            MinimizeBox = true;
            // Lets the user scroll to hidden content when the fitted size is cut back to the
            // screen working area.
            AutoScroll = true;
            AutoScrollMargin = new Size(PAD, PAD);
            BackColor = Color.FromArgb(245, 245, 250);

            // BuildUI must run before ApplyDefaults, which dereferences the checkbox arrays and
            // rule boxes that BuildUI creates.
            BuildUI();
            ApplyDefaults();

            // auto-size 方案:
            // 1. 立即 PerformLayout, 让所有控件的 Right/Bottom 被更新
            // 2. DoEvents 处理 pending 的 resize / paint 事件
            // 3. 读 _root.PreferredSize (WinForms 算出的精确内容尺寸), 无需再遍历控件或估算
            // 4. 一次性设定 ClientSize, 确保底部按钮可完整可见
            PerformLayout();
            Application.DoEvents();

            // _root is set by the first BuildUI call, so this branch always runs after a
            // successful build.
            if (_root != null)
            {
                int rootW = _root.PreferredSize.Width;
                int rootH = _root.PreferredSize.Height;

                // ClientSize.Width 必须包含 _root, 再加垂直滚动条与右侧留白
                int desiredW = rootW + SystemInformation.VerticalScrollBarWidth + 2 * PAD;
                // Worked example: content of 1400×900 at PAD 10 with a 17px scroll bar gives 1400
                // + 17 + 20 = 1437 wide and 920 high.
                int desiredH = rootH + 2 * PAD;
                // Minimum floors are applied first and the working-area caps below afterwards, so
                // on a small screen the cap wins over the 1180×760 minimum.
                desiredW = Math.Max(desiredW, MinimumSize.Width);
                desiredH = Math.Max(desiredH, MinimumSize.Height);

                // 不超过工作区
                Rectangle wa = Screen.FromControl(this).WorkingArea;
                // For a 1920×1040 working area the caps are 1824 wide and 956 high (1040 × 0.92 =
                // 956.8, truncated by the int cast).
                desiredW = Math.Min(desiredW, (int)(wa.Width  * 0.95));
                desiredH = Math.Min(desiredH, (int)(wa.Height * 0.92));

                ClientSize = new Size(desiredW, desiredH);
                CenterToScreen();
                // The new minimum never exceeds the fitted client size, so a window capped by the
                // screen can still be made as small as it was fitted; otherwise it is 1180×800.
                MinimumSize = new Size(Math.Min(desiredW, 1180), Math.Min(desiredH, 800));
            }
        }

        // ==================== UI 构建 ====================

        private void BuildUI()
        {
            // 若为重建(宽度变化触发)，清空父容器上已有控件
            Panel root;
            // The first call finds _root null and creates a docked, auto-sizing panel; later
            // calls, made from Relayout, reuse that panel and empty it first.
            if (_root != null)
            {
                root = _root;
                // Clear only detaches the old controls. Dispose them and the fonts made for them,
                // or each rebuild leaves their window and GDI handles behind.
                List<Control> oldControls = new List<Control>();
                // The list grows while it is walked, so the index loop with a live Count also
                // visits children of children, giving a flat list of every descendant.
                foreach (Control c in root.Controls) oldControls.Add(c);
                List<Font> oldFonts = new List<Font>();
                for (int i = 0; i < oldControls.Count; i++)
                {
                    // Fonts equal to the form's shared Font are left alone; only the per-control
                    // fonts created by the Build methods are collected for disposal.
                    if (oldControls[i].Font != Font) oldFonts.Add(oldControls[i].Font);
                    foreach (Control c in oldControls[i].Controls) oldControls.Add(c);
                }
                // Controls are detached before disposal, and fonts are disposed last so no control
                // is still alive when its font is released.
                root.Controls.Clear();
                foreach (Control c in oldControls) c.Dispose();
                foreach (Font f in oldFonts) f.Dispose();
            }
            else
            {
                root = new Panel();
                // Docked to the top with GrowAndShrink, the panel takes the form's width and its
                // content's height; that width drives every panel width below and is what the
                // Resize handler watches.
                root.Dock = DockStyle.Top;
                root.AutoSize = true;
                root.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                root.Padding = new Padding(PAD, PAD, PAD, PAD);
                this.Controls.Add(root);
                _root = root;
            }

            // Running y offset: each section builder returns the y just below what it placed, and
            // one PAD separates sections.
            int topY = 0;
            Panel charsPnl, weaponsPnl, rulesPnl;

            // 第一项：启用限制规则 (用户开关，取消勾选则不限制任何角色/武器)
            _chkEnabled = new CheckBox();
            _chkEnabled.Text = "启用房间限制规则 (取消勾选则 RestrictChar.dll 不执行任何限制)";
            _chkEnabled.Location = new Point(0, topY);
            _chkEnabled.AutoSize = true;
            // A new bold Font for each build; because it differs from the form Font it is
            // collected and disposed at the next rebuild.
            _chkEnabled.Font = new Font(Font.FontFamily, Font.Size + 1f, FontStyle.Bold);
            _chkEnabled.ForeColor = Color.FromArgb(180, 30, 30);
            root.Controls.Add(_chkEnabled);
            // Advance past the switch plus a PAD gap so the character panel starts below it.
            topY += _chkEnabled.Height + PAD;

            // 角色面板 (v2.3: 盟主/暗杀/死斗三组)
            topY = BuildCharsPanel(root, topY, out charsPnl);

            topY += PAD;

            // 武器面板 (v2.3: 盟主/暗杀/死斗三组)
            topY = BuildWeaponsPanel(root, topY, out weaponsPnl);

            topY += PAD;

            // 规则面板
            topY = BuildRulesPanel(root, topY, out rulesPnl);

            topY += PAD;

            // 底部按钮行 + 状态区
            BuildBottomBar(root, topY);

            // 注册重排逻辑
            int w = root.DisplayRectangle.Width;
            // Records the width this layout was built for, so a later Resize at the same width
            // does not trigger a rebuild.
            if (w > 0) _lastRootW = w;
            // Runs on every root resize; the checks below decide whether a full rebuild is needed.
            root.Resize += delegate
            {
                if (_inRelayout) return;
                int nw = root.DisplayRectangle.Width;
                // A zero or negative width, as with a collapsed client area, is ignored so panels
                // are never laid out at that width.
                if (nw <= 0) return;
                // The first valid width only seeds _lastRootW and does not rebuild.
                if (_lastRootW < 0)
                {
                    _lastRootW = nw;
                    return;
                }
                // Changes under 2px are ignored: 1460 to 1461 keeps the layout, 1460 to 1462
                // rebuilds. Height changes alone never rebuild.
                if (Math.Abs(nw - _lastRootW) < 2) return;
                _lastRootW = nw;
                // Relayout calls BuildUI again, which recomputes every panel from the new root
                // width.
                Relayout();
            };
        }

        // ---------------- 重排 / 状态保留 ----------------

        /// <summary>主面板宽度变化时重排, 保留当前勾选状态</summary>
        private void Relayout()
        {
            // Set before BuildUI so Resize events raised by the rebuild are ignored; the finally
            // block clears it even if rebuilding throws.
            _inRelayout = true;
            try
            {
                // 1. 保存当前所有勾选状态
                bool[] charDuelState, charAssassinState, charDeathmatchState;
                bool[] wpDuelState, wpAssassinState, wpDeathmatchState;
                bool sameTeamDup, crossDup, duelDup;
                decimal kickDelay;
                bool enabled;
                // State must be captured before BuildUI, because BuildUI replaces every array and
                // rule field with new, unchecked controls.
                SaveState(out charDuelState, out charAssassinState, out charDeathmatchState,
                    out wpDuelState, out wpAssassinState, out wpDeathmatchState,
                    out sameTeamDup, out crossDup, out duelDup, out kickDelay, out enabled);

                // 2. 重建 UI (会清掉所有子控件)
                BuildUI();

                // 3. 还原勾选状态
                RestoreState(charDuelState, charAssassinState, charDeathmatchState,
                    wpDuelState, wpAssassinState, wpDeathmatchState,
                    sameTeamDup, crossDup, duelDup, kickDelay, enabled);
            }
            finally
            {
                _inRelayout = false;
            }
        }

        /// <summary>
        /// Copies every option into plain values; a null field (nothing built yet) reads as
        /// unchecked and the kick delay falls back to 20, the same value ApplyDefaults uses.
        /// </summary>
        private void SaveState(out bool[] charDuelState, out bool[] charAssassinState, out bool[] charDeathmatchState,
            out bool[] wpDuelState, out bool[] wpAssassinState, out bool[] wpDeathmatchState,
            out bool sameTeamDup, out bool crossDup, out bool duelDup,
            out decimal kickDelay, out bool enabled)
        {
            charDuelState = SaveCheckBoxArray(_charDuelCheckBoxes);
            charAssassinState = SaveCheckBoxArray(_charAssassinCheckBoxes);
            charDeathmatchState = SaveCheckBoxArray(_charDeathmatchCheckBoxes);
            wpDuelState = SaveCheckBoxArray(_weaponDuelCheckBoxes);
            wpAssassinState = SaveCheckBoxArray(_weaponAssassinCheckBoxes);
            wpDeathmatchState = SaveCheckBoxArray(_weaponDeathmatchCheckBoxes);
            sameTeamDup = _chkSameTeamDup != null && _chkSameTeamDup.Checked;
            crossDup = _chkCrossTeamDup != null && _chkCrossTeamDup.Checked;
            duelDup = _chkDuelDup != null && _chkDuelDup.Checked;
            kickDelay = _numKickDelay != null ? _numKickDelay.Value : 20;
            enabled = _chkEnabled != null && _chkEnabled.Checked;
        }

        /// <summary>
        /// Position-by-position snapshot of one array; a null array gives null, which
        /// RestoreCheckBoxArray then skips, and a null entry reads as false.
        /// </summary>
        private bool[] SaveCheckBoxArray(CheckBox[] boxes)
        {
            if (boxes == null) return null;
            bool[] arr = new bool[boxes.Length];
            for (int i = 0; i < boxes.Length; i++)
                if (boxes[i] != null) arr[i] = boxes[i].Checked;
            return arr;
        }

        /// <summary>
        /// Writes the snapshot back into the freshly built controls; each null guard skips a field
        /// the rebuild did not create.
        /// </summary>
        private void RestoreState(bool[] charDuelState, bool[] charAssassinState, bool[] charDeathmatchState,
            bool[] wpDuelState, bool[] wpAssassinState, bool[] wpDeathmatchState,
            bool sameTeamDup, bool crossDup, bool duelDup,
            decimal kickDelay, bool enabled)
        {
            RestoreCheckBoxArray(_charDuelCheckBoxes, charDuelState);
            RestoreCheckBoxArray(_charAssassinCheckBoxes, charAssassinState);
            RestoreCheckBoxArray(_charDeathmatchCheckBoxes, charDeathmatchState);
            RestoreCheckBoxArray(_weaponDuelCheckBoxes, wpDuelState);
            RestoreCheckBoxArray(_weaponAssassinCheckBoxes, wpAssassinState);
            RestoreCheckBoxArray(_weaponDeathmatchCheckBoxes, wpDeathmatchState);
            if (_chkSameTeamDup != null) _chkSameTeamDup.Checked = sameTeamDup;
            if (_chkCrossTeamDup != null) _chkCrossTeamDup.Checked = crossDup;
            if (_chkDuelDup != null) _chkDuelDup.Checked = duelDup;
            // The value came from a spinner with the same 0–300 range, or is the default 20, so it
            // always fits the new spinner.
            if (_numKickDelay != null) _numKickDelay.Value = kickDelay;
            if (_chkEnabled != null) _chkEnabled.Checked = enabled;
        }

        /// <summary>
        /// Copies up to the shorter of the two lengths, so any extra boxes keep their new unchecked
        /// state and any extra saved values are dropped.
        /// </summary>
        private void RestoreCheckBoxArray(CheckBox[] boxes, bool[] state)
        {
            if (state == null || boxes == null) return;
            for (int i = 0; i < Math.Min(state.Length, boxes.Length); i++)
                if (boxes[i] != null) boxes[i].Checked = state[i];
        }

        // ---------------- 角色面板 (v2.3: 盟主/暗杀/死斗三组) ----------------
        private int BuildCharSubPanel(Control parent, int x, int y, int w,
            string title, Color titleColor, int colsChar, out CheckBox[] outBoxes)
        {
            // Builds one mode's character box (title, four preset buttons, classic grid, MOD
            // caption, MOD grid) and returns only its height, so the caller can line three up side
            // by side.
            Panel pnl = new Panel();
            pnl.Location = new Point(x, y);
            pnl.Width = w;
            pnl.BackColor = Color.FromArgb(250, 250, 253);
            pnl.BorderStyle = BorderStyle.FixedSingle;
            pnl.Padding = new Padding(PAD / 2);
            parent.Controls.Add(pnl);

            int px = PAD / 2;
            int py = PAD / 2;
            int gap = PAD / 2;

            // Inner width is the client width minus the padding on both sides; for example a 458px
            // client width at PAD 10 gives 448.
            int pw = pnl.ClientSize.Width - 2 * (PAD / 2);

            // 4 个按钮, 算出统一的按钮宽 & 按钮高
            Button btnAll = MakeSmallBtn("全选");
            Button btnNone = MakeSmallBtn("全不选");
            Button btnClassic = MakeSmallBtn("仅经典");
            Button btnMod = MakeSmallBtn("仅MOD");
            Size[] btnSizes = new[] { btnAll.PreferredSize, btnNone.PreferredSize, btnClassic.PreferredSize, btnMod.PreferredSize };
            int btnW = 64;
            // All four buttons share one size: the widest preferred width plus 10, at least 64,
            // and the tallest preferred height plus 4, at least 24.
            foreach (Size sz in btnSizes) btnW = Math.Max(btnW, sz.Width + 10);
            int rowH = 0;
            foreach (Size sz in btnSizes) rowH = Math.Max(rowH, sz.Height);
            rowH = Math.Max(rowH + 4, 24);

            int panelRight = pw - gap;

            // 标题
            Label lbl = new Label();
            lbl.Text = title;
            lbl.Font = new Font(Font.FontFamily, Font.Size + 0.3f, FontStyle.Bold);
            lbl.ForeColor = titleColor;
            lbl.Location = new Point(px, py);
            lbl.MaximumSize = new Size(pw - 2 * px, 0);
            lbl.AutoSize = true;
            pnl.Controls.Add(lbl);
            py += lbl.Height + gap / 2;

            // 按钮行（从右往左排列）
            int bx = panelRight - btnW;
            // Buttons are placed right to left from panelRight, so btnMod ends up rightmost and
            // btnAll leftmost, each step moving left by one button width plus a gap.
            btnMod.Location = new Point(bx, py);
            btnMod.Size = new Size(btnW, rowH);
            pnl.Controls.Add(btnMod);
            bx -= btnW + gap;
            btnClassic.Location = new Point(bx, py);
            btnClassic.Size = new Size(btnW, rowH);
            pnl.Controls.Add(btnClassic);
            bx -= btnW + gap;
            btnNone.Location = new Point(bx, py);
            btnNone.Size = new Size(btnW, rowH);
            pnl.Controls.Add(btnNone);
            bx -= btnW + gap;
            btnAll.Location = new Point(bx, py);
            btnAll.Size = new Size(btnW, rowH);
            pnl.Controls.Add(btnAll);

            py += rowH + gap;

            // 角色 CheckBox 网格, colsChar 列
            int classicCount = 20;
            // classicCount of 20 relies on the first 20 CharDefs rows being the classic group; the
            // group strings in the table are not read. The widest expected label is measured to
            // size the cells.
            Size charTextSize = TextRenderer.MeasureText("孟星魂巴黎世家(37)", Font);
            // cbW is the larger of text width + 24 and the even share of a row, then cut back to
            // the share when the share is over 60px. In effect cells equal the share whenever it
            // exceeds 60px; e.g. pw 448, px 5, gap 5, two columns gives (448 − 10 − 5) / 2 = 216.
            int cbW = Math.Max(charTextSize.Width + 24, (pw - 2 * px - gap * (colsChar - 1)) / colsChar);
            int cbFit = (pw - 2 * px - gap * (colsChar - 1)) / colsChar;
            if (cbW > cbFit && cbFit > 60) cbW = cbFit;
            // Each cell is as tall as the measured label plus 8px for the check glyph.
            int cbH = charTextSize.Height + 8;
            // One slot per CharDefs row (39), filled by the two loops below so every slot is set.
            outBoxes = new CheckBox[CharDefs.Length];

            for (int i = 0; i < classicCount; i++)
            {
                // Row-major placement: with two columns, id 7 lands in row 3, column 1.
                int r = i / colsChar;
                int c = i % colsChar;
                int v = (int)CharDefs[i][0];
                string name = (string)CharDefs[i][1];
                CheckBox cb = MakeCheckBox(
                    string.Format("{0}({1})", name, v),
                    v, px + c * (cbW + gap), py + r * cbH, cbW);
                outBoxes[i] = cb;
                pnl.Controls.Add(cb);
            }
            // Row count is a ceiling division: 20 classic ids in two columns take 10 rows, and the
            // MOD grid below (19 ids) takes (19 + 1) / 2 = 10 rows.
            py += ((classicCount + colsChar - 1) / colsChar) * cbH + gap / 2;

            Label lbl2 = new Label();
            lbl2.Text = "── MOD (20~38) ──";
            lbl2.ForeColor = Color.FromArgb(100, 100, 160);
            lbl2.Font = new Font(Font.FontFamily, Font.Size - 0.5f);
            lbl2.Location = new Point(px, py);
            lbl2.MaximumSize = new Size(pw - 2 * px, 0);
            lbl2.AutoSize = true;
            pnl.Controls.Add(lbl2);
            py += lbl2.Height + gap / 2;

            for (int i = classicCount; i < CharDefs.Length; i++)
            {
                // MOD indices restart at zero, so id 20 starts at column 0 of its own grid beneath
                // the caption.
                int r = (i - classicCount) / colsChar;
                int c = (i - classicCount) % colsChar;
                int v = (int)CharDefs[i][0];
                string name = (string)CharDefs[i][1];
                CheckBox cb = MakeCheckBox(
                    string.Format("{0}({1})", name, v),
                    v, px + c * (cbW + gap), py + r * cbH, cbW);
                cb.ForeColor = Color.FromArgb(90, 70, 140);
                outBoxes[i] = cb;
                pnl.Controls.Add(cb);
            }
            int rows2 = ((CharDefs.Length - classicCount) + colsChar - 1) / colsChar;
            py += rows2 * cbH;

            // The handlers capture this outBoxes array, so after a rebuild the new buttons act on
            // the new array.
            RegisterCharSubHandlers(btnAll, btnNone, btnClassic, btnMod, outBoxes);

            // Height is the last row bottom plus one PAD of margin.
            pnl.Height = py + PAD;
            return pnl.Height;
        }

        private int BuildCharsPanel(Control parent, int topY, out Panel pnl)
        {
            // Full-width panel holding the heading and three character sub-panels side by side;
            // unlike the sub-panel builder it returns the bottom y, topY plus its height.
            pnl = new Panel();
            pnl.Location = new Point(0, topY);
            // Width is read from the parent once at build time, which is why a width change needs
            // a full rebuild rather than a plain resize.
            pnl.Width = parent.ClientSize.Width;
            pnl.BackColor = Color.White;
            pnl.BorderStyle = BorderStyle.FixedSingle;
            pnl.Padding = new Padding(PAD / 2);
            parent.Controls.Add(pnl);

            int px = PAD / 2;
            int py = PAD / 2;

            // 标签
            Label lbl = new Label();
            lbl.Text = "【允许选择的角色】  勾选后对应模式下客机才能选用   ⚠ 盟主 / 暗杀 / 死斗 分别独立配置";
            lbl.Font = new Font(Font.FontFamily, Font.Size + 0.5f, FontStyle.Bold);
            lbl.Location = new Point(px, py);
            lbl.MaximumSize = new Size(pnl.ClientSize.Width - 2 * px, 0);
            lbl.AutoSize = true;
            pnl.Controls.Add(lbl);
            py += lbl.Height + PAD / 2;

            // 三组并排
            int gap = PAD / 2;
            // Three columns share the inner width with two gaps: a 1450px client width at PAD 10
            // gives (1450 − 10 − 10) / 3 = 476.
            int subW = (pnl.ClientSize.Width - 2 * px - 2 * gap) / 3;

            // All three sub-panels use two columns, and each one fills its own array field through
            // the out parameter.
            int h = BuildCharSubPanel(pnl, px, py, subW,
                "【盟主模式(混战)】允许角色", Color.FromArgb(20, 80, 160), 2, out _charDuelCheckBoxes);
            int h2 = BuildCharSubPanel(pnl, px + subW + gap, py, subW,
                "【暗杀模式】允许角色", Color.FromArgb(160, 40, 40), 2, out _charAssassinCheckBoxes);
            int h3 = BuildCharSubPanel(pnl, px + 2 * (subW + gap), py, subW,
                "【死斗模式】允许角色", Color.FromArgb(170, 100, 10), 2, out _charDeathmatchCheckBoxes);

            // The tallest sub-panel sets the section height so the next section starts below all
            // three.
            py += Math.Max(h, Math.Max(h2, h3));

            pnl.Height = py + PAD;
            return topY + pnl.Height;
        }

        // 武器面板 (v2.3: 盟主/暗杀/死斗三组, 全编号1~59)
        private int BuildWeaponsPanel(Control parent, int topY, out Panel pnl)
        {
            // Same layout as the character section, but each sub-panel lists weapons grouped by
            // type; returns the bottom y.
            pnl = new Panel();
            pnl.Location = new Point(0, topY);
            pnl.Width = parent.ClientSize.Width;
            pnl.BackColor = Color.White;
            pnl.BorderStyle = BorderStyle.FixedSingle;
            pnl.Padding = new Padding(PAD / 2);
            parent.Controls.Add(pnl);

            int px = PAD / 2;
            int py = PAD / 2;

            Label lbl = new Label();
            lbl.Text = "【允许选择的武器】  勾选后对应模式下客机才能选用   ⚠ 同种武器的变体编号各自独立(1~59), 盟主 / 暗杀 / 死斗 分别配置";
            lbl.Font = new Font(Font.FontFamily, Font.Size + 0.5f, FontStyle.Bold);
            lbl.Location = new Point(px, py);
            lbl.MaximumSize = new Size(pnl.ClientSize.Width - 2 * px, 0);
            lbl.AutoSize = true;
            pnl.Controls.Add(lbl);
            py += lbl.Height + PAD / 2;

            // 三组并排(每组 12 种武器, 变体编号 1~59)
            int gap = PAD / 2;
            int subW = (pnl.ClientSize.Width - 2 * px - 2 * gap) / 3;

            int h = BuildWeaponSubPanel(pnl, px, py, subW,
                "【盟主模式(混战)】允许武器", Color.FromArgb(20, 80, 160), out _weaponDuelCheckBoxes);
            int h2 = BuildWeaponSubPanel(pnl, px + subW + gap, py, subW,
                "【暗杀模式】允许武器", Color.FromArgb(160, 40, 40), out _weaponAssassinCheckBoxes);
            int h3 = BuildWeaponSubPanel(pnl, px + 2 * (subW + gap), py, subW,
                "【死斗模式】允许武器", Color.FromArgb(170, 100, 10), out _weaponDeathmatchCheckBoxes);

            py += Math.Max(h, Math.Max(h2, h3));

            pnl.Height = py + PAD;
            return topY + pnl.Height;
        }

        // 武器单个模式面板(1~59 全编号)
        private int BuildWeaponSubPanel(Control parent, int x, int y, int w,
            string title, Color titleColor, out CheckBox[] outBoxes)
        {
            // Builds one mode's weapon box: title, four preset buttons, then one row per
            // WeaponGroups entry with the weapon name followed by one checkbox per variant id;
            // returns its height.
            Panel pnl = new Panel();
            pnl.Location = new Point(x, y);
            pnl.Width = w;
            pnl.BackColor = Color.FromArgb(250, 250, 253);
            pnl.BorderStyle = BorderStyle.FixedSingle;
            pnl.Padding = new Padding(PAD / 2);
            parent.Controls.Add(pnl);

            int px = PAD / 2;
            int py = PAD / 2;
            int gap = PAD / 2;

            int pw = pnl.ClientSize.Width - 2 * (PAD / 2);

            Button btnAll = MakeSmallBtn("全选");
            Button btnNone = MakeSmallBtn("全不选");
            Button btnBase = MakeSmallBtn("仅基准");
            Button btnMelee = MakeSmallBtn("仅近战");
            Size[] btnSizes = new[] { btnAll.PreferredSize, btnNone.PreferredSize, btnBase.PreferredSize, btnMelee.PreferredSize };
            int btnW = 60;
            // Sizing follows the character sub-panel, with a 60px floor and 12px of padding on the
            // widest preferred width.
            foreach (Size sz in btnSizes) btnW = Math.Max(btnW, sz.Width + 12);
            int rowH = 0;
            foreach (Size sz in btnSizes) rowH = Math.Max(rowH, sz.Height);
            rowH = Math.Max(rowH + 4, 24);

            int panelRight = pw - gap;

            Label lbl = new Label();
            lbl.Text = title;
            lbl.Font = new Font(Font.FontFamily, Font.Size + 0.3f, FontStyle.Bold);
            lbl.ForeColor = titleColor;
            lbl.Location = new Point(px, py);
            lbl.MaximumSize = new Size(pw - 2 * px, 0);
            lbl.AutoSize = true;
            pnl.Controls.Add(lbl);
            py += lbl.Height + gap / 2;

            int bx = panelRight - btnW;
            btnMelee.Location = new Point(bx, py);
            btnMelee.Size = new Size(btnW, rowH);
            pnl.Controls.Add(btnMelee);
            bx -= btnW + gap;
            btnBase.Location = new Point(bx, py);
            btnBase.Size = new Size(btnW, rowH);
            pnl.Controls.Add(btnBase);
            bx -= btnW + gap;
            btnNone.Location = new Point(bx, py);
            btnNone.Size = new Size(btnW, rowH);
            pnl.Controls.Add(btnNone);
            bx -= btnW + gap;
            btnAll.Location = new Point(bx, py);
            btnAll.Size = new Size(btnW, rowH);
            pnl.Controls.Add(btnAll);

            py += rowH + gap;

            // 每行一个武器名后跟其全部变体编号 (飞镖 => 1,10,19,28,37,46)
            int total = 0;
            // outBoxes is sized by this sum and ci advances once per variant below, so every slot
            // is filled exactly once, in group order.
            foreach (object[] grp in WeaponGroups) total += ((int[])grp[2]).Length; // 各组变体数之和 = 59
            outBoxes = new CheckBox[total];
            // Cells fit the widest id text "59" plus 24px for the glyph; the name column fits the
            // longest name, the three-character 乾坤刀, plus 14.
            Size idSize = TextRenderer.MeasureText("59", Font);
            int cbW = idSize.Width + 24;
            int cbH = idSize.Height + 10;
            int labelW = TextRenderer.MeasureText("乾坤刀", Font).Width + 14;

            int ci = 0;
            Color variantColor = Color.FromArgb(110, 110, 120);
            for (int grp = 0; grp < WeaponGroups.Length; grp++)
            {
                int baseId = (int)WeaponGroups[grp][0];
                string baseName = (string)WeaponGroups[grp][1];
                int[] variants = (int[])WeaponGroups[grp][2];

                // 行标签: 武器名称
                Label rowLbl = new Label();
                rowLbl.Text = baseName;
                rowLbl.Font = new Font(Font.FontFamily, Font.Size, FontStyle.Bold);
                rowLbl.Location = new Point(px, py + 2);
                rowLbl.Size = new Size(labelW, cbH);
                pnl.Controls.Add(rowLbl);

                // Boxes start after the name column and advance by cbW with no gap between them;
                // the widest rows have six variants.
                int cbX = px + labelW + gap / 2;
                for (int j = 0; j < variants.Length; j++)
                {
                    int v = variants[j];
                    CheckBox cb = MakeCheckBox(v.ToString(), v, cbX, py, cbW);
                    cb.Height = cbH;
                    // The base id, each row's first variant, is drawn bold with a new Font that is
                    // disposed at the next rebuild; every other variant is grey.
                    if (v == baseId) cb.Font = new Font(Font.FontFamily, Font.Size, FontStyle.Bold);
                    else cb.ForeColor = variantColor;
                    outBoxes[ci++] = cb;
                    pnl.Controls.Add(cb);
                    cbX += cbW;
                }
                // Rows are stacked cbH + 2 apart.
                py += cbH + 2;
            }
            py += gap / 2;

            RegisterWeaponSubHandlers(btnAll, btnNone, btnBase, btnMelee, outBoxes);

            pnl.Height = py + PAD;
            return pnl.Height;
        }

        private int BuildRulesPanel(Control parent, int topY, out Panel pnl)
        {
            // Builds the duplicate-rule checkboxes and the kick-delay row; it creates the rule
            // fields that SaveState, ApplyDefaults and OnSave read.
            pnl = new Panel();
            pnl.Location = new Point(0, topY);
            pnl.Width = parent.ClientSize.Width;
            pnl.BackColor = Color.White;
            pnl.BorderStyle = BorderStyle.FixedSingle;
            pnl.Padding = new Padding(PAD / 2);
            parent.Controls.Add(pnl);

            int px = PAD / 2;
            int py = PAD / 2;
            // DisplayRectangle already excludes the panel's padding, and px is subtracted from it
            // again.
            int innerW = pnl.DisplayRectangle.Width - 2 * px;

            Label lbl = new Label();
            lbl.Text = "【重复选择规则】   (默认: 同队禁止、异队允许、盟主禁止)";
            lbl.Font = new Font(Font.FontFamily, Font.Size + 0.5f, FontStyle.Bold);
            lbl.Location = new Point(px, py);
            lbl.MaximumSize = new Size(innerW, 0);
            lbl.AutoSize = true;
            pnl.Controls.Add(lbl);
            py += lbl.Height + PAD / 2;

            // The longest rule text is measured only for its height, which sets the spinner height
            // and the kick row height.
            Size ruleTextSize = TextRenderer.MeasureText("盟主模式(混战): 允许重复选择同一角色         (不勾=禁止, 盟主模式必须选不同角色)", Font);
            int indent = px + PAD / 2;

            _chkSameTeamDup = MakeRuleCB("暗杀/死斗模式: 同队伍允许重复选择同一角色   (不勾 = 禁止, 即同队伍不能选相同角色)", indent, py);
            // Capping MaximumSize at the inner width makes the auto-sizing checkbox wrap long text
            // instead of running past the panel edge.
            _chkSameTeamDup.MaximumSize = new Size(innerW - PAD / 2, 0);
            _chkSameTeamDup.Width = innerW - PAD / 2;
            pnl.Controls.Add(_chkSameTeamDup);
            py += _chkSameTeamDup.Height + 2;

            _chkCrossTeamDup = MakeRuleCB("暗杀/死斗模式: 不同队伍允许选择同一角色    (默认允许, 即红蓝队可各选一个孟星魂对打)", indent, py);
            _chkCrossTeamDup.MaximumSize = new Size(innerW - PAD / 2, 0);
            _chkCrossTeamDup.Width = innerW - PAD / 2;
            pnl.Controls.Add(_chkCrossTeamDup);
            py += _chkCrossTeamDup.Height + 2;

            _chkDuelDup = MakeRuleCB("盟主模式(混战): 允许重复选择同一角色         (不勾 = 禁止, 盟主模式必须全员选不同角色)", indent, py);
            _chkDuelDup.MaximumSize = new Size(innerW - PAD / 2, 0);
            _chkDuelDup.Width = innerW - PAD / 2;
            pnl.Controls.Add(_chkDuelDup);
            py += _chkDuelDup.Height + PAD / 2;

            // 分隔线
            Panel hr = new Panel();
            hr.BackColor = Color.FromArgb(220, 220, 220);
            hr.Location = new Point(px, py);
            hr.Width = innerW;
            hr.Height = 1;
            pnl.Controls.Add(hr);
            py += PAD / 2;

            // 踢人设置区域
            Label lblSetting = new Label();
            lblSetting.Text = "【踢人设置】";
            lblSetting.Font = new Font(Font.FontFamily, Font.Size, FontStyle.Bold);
            lblSetting.Location = new Point(indent, py);
            lblSetting.MaximumSize = new Size(innerW - PAD / 2, 0);
            lblSetting.AutoSize = true;
            pnl.Controls.Add(lblSetting);
            py += lblSetting.Height + PAD / 4;

            Label lblKick = new Label();
            lblKick.Text = "违规后自动踢出延迟:";
            lblKick.Font = Font;
            lblKick.Location = new Point(indent, py + 1);
            lblKick.AutoSize = true;
            pnl.Controls.Add(lblKick);

            _numKickDelay = new NumericUpDown();
            // This 0–300 range is the one OnLoad clamps to and the hint label describes; 20
            // matches ApplyDefaults.
            _numKickDelay.Minimum = 0;
            _numKickDelay.Maximum = 300;
            _numKickDelay.Value = 20;
            _numKickDelay.Font = Font;
            // The spinner is placed after the measured label, so the label must already be added
            // and auto-sized at this point.
            int kickX = indent + lblKick.Width + PAD / 2;
            _numKickDelay.Location = new Point(kickX, py - 2);
            _numKickDelay.Size = new Size(90, ruleTextSize.Height);
            pnl.Controls.Add(_numKickDelay);

            Label lblKickUnit = new Label();
            lblKickUnit.Text = "秒";
            lblKickUnit.Font = Font;
            lblKickUnit.Location = new Point(_numKickDelay.Right + PAD / 2, py + 1);
            lblKickUnit.AutoSize = true;
            pnl.Controls.Add(lblKickUnit);

            // The row is as tall as the tallest of the spinner and the two labels.
            py += Math.Max(ruleTextSize.Height, Math.Max(lblKick.Height, lblKickUnit.Height)) + PAD / 4;

            Label lblHint = new Label();
            lblHint.Text = "(0 = 立即踢出, 范围 0 ~ 300 秒; F9手动立即踢不受此延迟影响, 不发公告)";
            lblHint.Font = Font;
            lblHint.ForeColor = Color.FromArgb(80, 80, 80);
            lblHint.Location = new Point(indent, py);
            lblHint.MaximumSize = new Size(innerW - PAD / 2, 0);
            lblHint.AutoSize = true;
            pnl.Controls.Add(lblHint);
            py += lblHint.Height + PAD / 2;

            pnl.Height = py + PAD;
            return topY + pnl.Height;
        }

        /// <summary>
        /// Puts Save and Load on the left and a multi-line status box across the rest, then sets
        /// the parent height so root's preferred size includes this bar.
        /// </summary>
        private void BuildBottomBar(Control parent, int topY)
        {
            // 左侧两个按钮, 右侧状态区
            int px = PAD / 2;
            // Margins come from the root's DisplayRectangle, so the bar starts inside the root's
            // padding.
            int leftMargin = parent.DisplayRectangle.Left;
            int rightMargin = parent.DisplayRectangle.Right;

            _btnSave = new Button();
            _btnSave.Text = "💾  保存配置到 RoomRule.ini";
            _btnSave.Font = new Font(Font.FontFamily, Font.Size + 1f, FontStyle.Bold);
            _btnSave.Size = _btnSave.PreferredSize;
            // Save is at least 280×42; Load below is at least 240 wide and copies Save's height so
            // both buttons match.
            _btnSave.Width = Math.Max(_btnSave.Width + 24, 280);
            _btnSave.Height = Math.Max(_btnSave.Height + 12, 42);
            _btnSave.Location = new Point(leftMargin, topY);
            _btnSave.BackColor = Color.FromArgb(70, 130, 180);
            _btnSave.ForeColor = Color.White;
            _btnSave.FlatStyle = FlatStyle.Flat;
            // 底栏左侧元素不要吸附右边
            _btnSave.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            _btnSave.Click += OnSave;
            parent.Controls.Add(_btnSave);

            _btnLoad = new Button();
            _btnLoad.Text = "📂  从 RoomRule.ini 加载";
            _btnLoad.Font = new Font(Font.FontFamily, Font.Size + 1f, FontStyle.Bold);
            _btnLoad.Size = _btnLoad.PreferredSize;
            _btnLoad.Width = Math.Max(_btnLoad.Width + 24, 240);
            _btnLoad.Height = _btnSave.Height;
            _btnLoad.Location = new Point(_btnSave.Right + PAD, topY);
            _btnLoad.BackColor = Color.FromArgb(95, 158, 160);
            _btnLoad.ForeColor = Color.White;
            _btnLoad.FlatStyle = FlatStyle.Flat;
            _btnLoad.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            _btnLoad.Click += OnLoad;
            parent.Controls.Add(_btnLoad);

            // 状态文本框: 填满剩余宽度
            _txtStatus = new TextBox();
            int statusX = _btnLoad.Right + PAD;
            // The status box takes the rest of the row but never less than 300px; e.g. right edge
            // 1470, px 5 and statusX 600 give 865.
            int statusW = Math.Max(300, rightMargin - px - statusX);
            // Two button heights plus PAD, e.g. 42 × 2 + 10 = 94 at the minimum button height.
            int statusH = _btnSave.Height * 2 + PAD;
            _txtStatus.Location = new Point(statusX, topY);
            _txtStatus.Size = new Size(statusW, statusH);
            _txtStatus.ReadOnly = true;
            _txtStatus.BackColor = Color.FromArgb(250, 250, 252);
            _txtStatus.ForeColor = Color.FromArgb(40, 40, 40);
            _txtStatus.Multiline = true;
            _txtStatus.WordWrap = true;
            _txtStatus.ScrollBars = ScrollBars.Vertical;
            _txtStatus.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            _txtStatus.Font = Font;
            _txtStatus.Text = "请勾选规则后, 点击【保存配置】生成 RoomRule.ini\n(角色: 盟主 / 暗杀·死斗 两组; 武器: 盟主 / 暗杀 / 死斗 三组, 1~59全编号)";
            parent.Controls.Add(_txtStatus);

            // 底栏高度计入父容器, 这样 root.PreferredSize 就会包含底栏,
            // AutoSize 才能正确撑开 ClientSize, 按钮保证可见
            parent.Height = topY + _txtStatus.Height + PAD * 2;
        }

        /// <summary>
        /// Fixed-size checkbox tagged with its numeric id: the caller sets the width, the height is
        /// the text height plus 8, and AutoSize is off so long names are clipped to the cell.
        /// </summary>
        private CheckBox MakeCheckBox(string text, int tag, int x, int y, int w)
        {
            return new CheckBox
            {
                Text = text,
                Tag = tag,
                Font = Font,
                Location = new Point(x, y),
                Size = new Size(w, TextRenderer.MeasureText(text, Font).Height + 8),
                AutoSize = false
            };
        }

        /// <summary>
        /// Auto-sizing, untagged checkbox used for the rule options; callers then set MaximumSize
        /// so the text wraps.
        /// </summary>
        private CheckBox MakeRuleCB(string text, int x, int y)
        {
            return new CheckBox
            {
                Text = text,
                Font = Font,
                Location = new Point(x, y),
                AutoSize = true
            };
        }

        /// <summary>
        /// Creates an unplaced button only so its PreferredSize can be measured; callers set its
        /// size and location.
        /// </summary>
        private Button MakeSmallBtn(string text)
        {
            return new Button { Text = text, Font = Font };
        }

        /// <summary>
        /// Null-tolerant: a null array or null entry is skipped.
        /// </summary>
        private void SetAllBoxes(CheckBox[] boxes, bool check)
        {
            if (boxes != null)
                foreach (CheckBox cb in boxes)
                    if (cb != null) cb.Checked = check;
        }

        // ==================== 子面板 "全选/全不选/预设" 按钮的绑定逻辑 ====================
        private void RegisterCharSubHandlers(Button btnAll, Button btnNone, Button btnClassic, Button btnMod, CheckBox[] boxes)
        {
            // Each delegate captures the boxes array of its own sub-panel, so these buttons affect
            // only that one mode.
            btnAll.Click += delegate { SetAllBoxes(boxes, true); };
            btnNone.Click += delegate { SetAllBoxes(boxes, false); };
            btnClassic.Click += delegate
            {
                SetAllBoxes(boxes, false);
                // Uses slots 0–19, which hold the classic ids because CharDefs index equals id.
                for (int i = 0; i < 20 && i < boxes.Length; i++) boxes[i].Checked = true;
            };
            btnMod.Click += delegate
            {
                SetAllBoxes(boxes, false);
                // Every slot from 20 onward is a MOD character.
                for (int i = 20; i < boxes.Length; i++) boxes[i].Checked = true;
            };
        }

        private void RegisterWeaponSubHandlers(Button btnAll, Button btnNone, Button btnBase, Button btnMelee, CheckBox[] boxes)
        {
            btnAll.Click += delegate { SetAllBoxes(boxes, true); };
            btnNone.Click += delegate { SetAllBoxes(boxes, false); };
            // Matches by Tag against the first id of each WeaponGroups row; this list is written
            // out here rather than read from the table.
            btnBase.Click += delegate
            {
                SetAllBoxes(boxes, false);
                int[] bases = new[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 47, 51, 55 };
                foreach (CheckBox cb in boxes)
                    if (Array.IndexOf(bases, (int)cb.Tag) >= 0) cb.Checked = true;
            };
            btnMelee.Click += delegate
            {
                SetAllBoxes(boxes, false);
                // Selects every variant of each group whose base id is listed: five groups of 5
                // and three of 4 give 37 boxes.
                int[] melee = new[] { 5, 6, 7, 8, 9, 47, 51, 55 }; // 匕首/剑/长枪/大刀/大锤/乾坤刀/指虎/忍刀
                foreach (object[] grp in WeaponGroups)
                {
                    if (Array.IndexOf(melee, (int)grp[0]) < 0) continue;
                    int[] variants = (int[])grp[2];
                    // For each variant the first box with that Tag is checked and the search
                    // stops, at most 59 × 59 comparisons per click.
                    foreach (int v in variants)
                        foreach (CheckBox cb in boxes)
                            if ((int)cb.Tag == v) { cb.Checked = true; break; }
                }
            };
        }

        // ==================== 默认值 ====================

        private void ApplyDefaults()
        {
            // Resets every option to its starting value; used at startup and at the start of
            // OnLoad, so scalar keys missing from a file keep these values while the whitelists
            // are always overwritten afterwards.
            _chkEnabled.Checked = true;

            // 角色默认: 三组均只勾经典20人(0~19), MOD 不勾
            for (int i = 0; i < 20; i++)
            {
                // Indexes 0–19 are the classic ids; all three arrays must exist, so this has to
                // run after BuildUI.
                _charDuelCheckBoxes[i].Checked = true;
                _charAssassinCheckBoxes[i].Checked = true;
                _charDeathmatchCheckBoxes[i].Checked = true;
            }
            for (int i = 20; i < _charDuelCheckBoxes.Length; i++)
            {
                _charDuelCheckBoxes[i].Checked = false;
                _charAssassinCheckBoxes[i].Checked = false;
                _charDeathmatchCheckBoxes[i].Checked = false;
            }

            // 武器默认: 三组均全选(1~59)
            SetAllBoxes(_weaponDuelCheckBoxes, true);
            SetAllBoxes(_weaponAssassinCheckBoxes, true);
            SetAllBoxes(_weaponDeathmatchCheckBoxes, true);

            // 规则默认
            _chkSameTeamDup.Checked = false;   // 同队禁止
            _chkCrossTeamDup.Checked = true;    // 异队允许
            _chkDuelDup.Checked = false;        // 盟主禁止

            // 踢人默认
            _numKickDelay.Value = 20;
        }

        // ==================== 文件路径 ====================

        private string IniPath
        {
            // Recomputed on every access; save, load and the status messages all use this one
            // path.
            get
            {
                // 使用程序所在目录
                // The path comes from the program's base directory, not the working directory, so
                // the file always sits beside the executable.
                return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RoomRule.ini");
            }
        }

        // ==================== 保存 ====================

        private void OnSave(object sender, EventArgs e)
        {
            // Builds the whole INI in memory, writes it in one call, then reports counts; any
            // exception is shown in both the status box and a message box.
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("; ============================================================");
                sb.AppendLine(";  流星蝴蝶剑9.07 联机房间规则配置文件 RoomRule.ini");
                sb.AppendLine(";  此文件由 RestrictCharConfig.exe v2.3 自动生成");
                // Local time of the save, written only as a comment line.
                sb.AppendLine(";  生成时间: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                sb.AppendLine(";  v2.3: 角色/武器白名单均分盟主/暗杀/死斗三组, 武器为1~59全编号");
                sb.AppendLine("; ============================================================");
                sb.AppendLine("");
                sb.AppendLine("[RoomRule]");
                sb.AppendLine("; 是否启用限制 (0=关闭, 1=开启)");
                // Booleans are written as 1 or 0; OnLoad treats only an exact "1" as true.
                sb.AppendLine("Enabled=" + (_chkEnabled.Checked ? "1" : "0"));
                sb.AppendLine("");
                sb.AppendLine("; ---------- 允许选择的角色 (逗号分隔, 按模式分别配置) ----------");
                sb.AppendLine("; 盟主模式(混战)允许角色");
                // Per-mode lists are checked ids in array order: characters come out ascending,
                // weapons in WeaponGroups order, e.g. 1,10,19,28,37,46,2,11,…
                sb.AppendLine("AllowedCharsDuel=" + CollectCheckedIds(_charDuelCheckBoxes));
                sb.AppendLine("; 暗杀模式允许角色");
                sb.AppendLine("AllowedCharsAssassin=" + CollectCheckedIds(_charAssassinCheckBoxes));
                sb.AppendLine("; 死斗模式允许角色");
                sb.AppendLine("AllowedCharsDeathmatch=" + CollectCheckedIds(_charDeathmatchCheckBoxes));
                sb.AppendLine("; 兼容两组版: 暗杀/死斗合并(仅v2.0~v2.1两组版DLL使用)");
                // The Team and bare keys are unions for older readers of the file; OnLoad uses
                // them only when the per-mode keys are missing.
                sb.AppendLine("AllowedCharsTeam=" + CollectUnionIds(_charAssassinCheckBoxes, _charDeathmatchCheckBoxes));
                sb.AppendLine("; 兼容旧版: 全部允许角色(三组的并集,仅旧版DLL使用)");
                sb.AppendLine("AllowedChars=" + CollectUnionIds(_charDuelCheckBoxes, _charAssassinCheckBoxes, _charDeathmatchCheckBoxes));
                sb.AppendLine("");
                sb.AppendLine("; ---------- 允许选择的武器 (逗号分隔, 按模式分别配置) ----------");
                sb.AppendLine("; 武器编号1~59(含变体,同种变体各自独立):");
                sb.AppendLine(";   飞镖=1,10,19,28,37,46  飞轮=2,11,20,29,38,59  火铳=3,12,21,30,39  双刺=4,13,22,31,40");
                sb.AppendLine(";   匕首=5,14,23,32,41  剑=6,15,24,33,42  长枪=7,16,25,34,43  大刀=8,17,26,35,44  大锤=9,18,27,36,45");
                sb.AppendLine(";   乾坤刀=47,48,49,50  指虎=51,52,53,54  忍刀=55,56,57,58");
                sb.AppendLine("; 盟主模式(混战)允许武器");
                sb.AppendLine("AllowedWeaponsDuel=" + CollectCheckedIds(_weaponDuelCheckBoxes));
                sb.AppendLine("; 暗杀模式允许武器");
                sb.AppendLine("AllowedWeaponsAssassin=" + CollectCheckedIds(_weaponAssassinCheckBoxes));
                sb.AppendLine("; 死斗模式允许武器");
                sb.AppendLine("AllowedWeaponsDeathmatch=" + CollectCheckedIds(_weaponDeathmatchCheckBoxes));
                sb.AppendLine("; 兼容两组版: 暗杀/死斗合并(仅v2.1两组版DLL使用)");
                sb.AppendLine("AllowedWeaponsTeam=" + CollectUnionIds(_weaponAssassinCheckBoxes, _weaponDeathmatchCheckBoxes));
                sb.AppendLine("; 兼容旧版: 全部允许武器(三组的并集,仅旧版DLL使用)");
                sb.AppendLine("AllowedWeapons=" + CollectUnionIds(_weaponDuelCheckBoxes, _weaponAssassinCheckBoxes, _weaponDeathmatchCheckBoxes));
                sb.AppendLine("");
                sb.AppendLine("; ==================== 重复选择规则 ====================");
                sb.AppendLine("DeathmatchSameTeamDuplicate=" + (_chkSameTeamDup.Checked ? "1" : "0"));
                sb.AppendLine("DeathmatchCrossTeamDuplicate=" + (_chkCrossTeamDup.Checked ? "1" : "0"));
                sb.AppendLine("DuelModeDuplicate=" + (_chkDuelDup.Checked ? "1" : "0"));
                sb.AppendLine("");
                sb.AppendLine("; ==================== 踢人设置 ====================");
                // Written as a whole number of seconds.
                sb.AppendLine("KickDelay=" + (int)_numKickDelay.Value);

                // OnLoad reads with the same GB2312 encoding, so the two calls must be changed
                // together or the Chinese comment lines will not round-trip.
                File.WriteAllText(IniPath, sb.ToString(), Encoding.GetEncoding("GB2312"));

                // 统计当前勾选
                int charDuelCnt = 0, charAssassinCnt = 0, charDeathmatchCnt = 0;
                int wpDuelCnt = 0, wpAssassinCnt = 0, wpDeathmatchCnt = 0;
                // The build methods fill every array slot, so no null checks are needed in these
                // counts.
                foreach (CheckBox cb in _charDuelCheckBoxes) if (cb.Checked) charDuelCnt++;
                foreach (CheckBox cb in _charAssassinCheckBoxes) if (cb.Checked) charAssassinCnt++;
                foreach (CheckBox cb in _charDeathmatchCheckBoxes) if (cb.Checked) charDeathmatchCnt++;
                foreach (CheckBox cb in _weaponDuelCheckBoxes) if (cb.Checked) wpDuelCnt++;
                foreach (CheckBox cb in _weaponAssassinCheckBoxes) if (cb.Checked) wpAssassinCnt++;
                foreach (CheckBox cb in _weaponDeathmatchCheckBoxes) if (cb.Checked) wpDeathmatchCnt++;
                // Placeholders 4–6 are the weapon counts, so each mode line pairs its character
                // count with its weapon count.
                UpdateStatus(string.Format(
                    "[OK] 配置已保存!\r\n\r\n文件: {0}\r\n\r\n盟主: 角色 {1} 个 / 武器 {4} 个\r\n暗杀: 角色 {2} 个 / 武器 {5} 个\r\n死斗: 角色 {3} 个 / 武器 {6} 个\r\n踢人延迟: {7} 秒",
                    IniPath, charDuelCnt, charAssassinCnt, charDeathmatchCnt,
                    wpDuelCnt, wpAssassinCnt, wpDeathmatchCnt, (int)_numKickDelay.Value));
            }
            catch (Exception ex)
            {
                UpdateStatus("[ERROR] 保存失败: " + ex.Message);
                MessageBox.Show("保存失败:\n" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // ==================== 加载 ====================

        private void OnLoad(object sender, EventArgs e)
        {
            // Parses the INI line by line into per-mode id sets, fills missing per-mode lists from
            // the legacy union keys, then sets every checkbox from its set.
            try
            {
                // A missing file only warns and returns before ApplyDefaults, so the current
                // settings stay untouched.
                if (!File.Exists(IniPath))
                {
                    UpdateStatus("[WARN] 未找到文件: " + IniPath);
                    MessageBox.Show("未找到 RoomRule.ini\n请先保存一次。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                string[] lines = File.ReadAllLines(IniPath, Encoding.GetEncoding("GB2312"));

                // Defaults first, so a scalar key missing from the file keeps its default; a key
                // repeated in the file overwrites earlier values for scalars and adds to the set
                // for lists.
                ApplyDefaults();

                HashSet<int> charDuelSet = new HashSet<int>();
                HashSet<int> charAssassinSet = new HashSet<int>();
                HashSet<int> charDeathmatchSet = new HashSet<int>();
                HashSet<int> wpDuelSet = new HashSet<int>();
                HashSet<int> wpAssassinSet = new HashSet<int>();
                HashSet<int> wpDeathmatchSet = new HashSet<int>();
                // 兼容旧版合并字段(对应新字段缺失时回退用)
                HashSet<int> charTeamSet  = new HashSet<int>();
                HashSet<int> charAllSet   = new HashSet<int>();
                HashSet<int> wpTeamSet    = new HashSet<int>();
                HashSet<int> wpAllSet     = new HashSet<int>();
                // The Loaded flags record that a per-mode key was present even with an empty
                // value, so an empty list means nothing allowed instead of triggering the legacy
                // fallback.
                bool charDuelLoaded = false, charTeamLoaded = false, charAssassinLoaded = false;
                bool charDeathmatchLoaded = false;
                bool wpDuelLoaded = false, wpTeamLoaded = false, wpAssassinLoaded = false;
                bool wpDeathmatchLoaded = false;

                foreach (string line in lines)
                {
                    string l = line.Trim();
                    // Blank lines, ';' or '#' comments and section headers are skipped; section
                    // names are not checked, so keys are read from any section.
                    if (l.Length == 0 || l.StartsWith(";") || l.StartsWith("#")) continue;
                    if (l.StartsWith("[") && l.EndsWith("]")) continue;
                    int idx = l.IndexOf('=');
                    // idx <= 0 drops lines with no '=' or with an empty key.
                    if (idx <= 0) continue;
                    string key = l.Substring(0, idx).Trim();
                    // Only the first '=' splits the line, so the value may itself contain '='.
                    string val = l.Substring(idx + 1).Trim();

                    // Keys match case-sensitively and unknown keys are ignored.
                    switch (key)
                    {
                        case "Enabled":
                            // Anything but exactly "1", including "01" or "true", reads as false.
                            _chkEnabled.Checked = (val == "1");
                            break;
                        case "AllowedCharsDuel":
                            ParseIntList(val, charDuelSet);
                            charDuelLoaded = true;
                            break;
                        case "AllowedCharsTeam":
                            ParseIntList(val, charTeamSet);
                            charTeamLoaded = true;
                            break;
                        case "AllowedCharsAssassin":
                            ParseIntList(val, charAssassinSet);
                            charAssassinLoaded = true;
                            break;
                        case "AllowedCharsDeathmatch":
                            ParseIntList(val, charDeathmatchSet);
                            charDeathmatchLoaded = true;
                            break;
                        case "AllowedChars":
                            ParseIntList(val, charAllSet);
                            break;
                        case "AllowedWeaponsDuel":
                            ParseIntList(val, wpDuelSet);
                            wpDuelLoaded = true;
                            break;
                        case "AllowedWeaponsTeam":
                            ParseIntList(val, wpTeamSet);
                            wpTeamLoaded = true;
                            break;
                        case "AllowedWeaponsAssassin":
                            ParseIntList(val, wpAssassinSet);
                            wpAssassinLoaded = true;
                            break;
                        case "AllowedWeaponsDeathmatch":
                            ParseIntList(val, wpDeathmatchSet);
                            wpDeathmatchLoaded = true;
                            break;
                        case "AllowedWeapons":
                            ParseIntList(val, wpAllSet);
                            break;
                        case "DeathmatchSameTeamDuplicate":
                            _chkSameTeamDup.Checked = (val == "1");
                            break;
                        case "DeathmatchCrossTeamDuplicate":
                            _chkCrossTeamDup.Checked = (val == "1");
                            break;
                        case "DuelModeDuplicate":
                            _chkDuelDup.Checked = (val == "1");
                            break;
                        case "KickDelay":
                            {
                                int delay;
                                // A non-numeric value makes TryParse fail and leaves delay at 0,
                                // so the spinner shows 0.
                                int.TryParse(val, out delay);
                                // Clamped into the spinner range before assigning: 500 becomes
                                // 300, −5 becomes 0.
                                if (delay < 0) delay = 0;
                                if (delay > 300) delay = 300;
                                _numKickDelay.Value = delay;
                            }
                            break;
                    }
                }

                // 兼容旧版两组 / 旧版单组: 新字段缺失时回退
                if (!charDuelLoaded)
                {
                    // Duel falls back only to the all-modes AllowedChars list; if that key is
                    // absent too, the set stays empty and every duel box ends unchecked.
                    foreach (int v in charAllSet) charDuelSet.Add(v);
                }
                if (!charAssassinLoaded)
                {
                    // Assassin and deathmatch prefer the two-group Team key, then the all-modes
                    // key. Example: only AllowedChars=0,1 and AllowedCharsTeam=2 give duel {0,1}
                    // and assassin and deathmatch {2}.
                    HashSet<int> src = charTeamLoaded ? charTeamSet : charAllSet;
                    foreach (int v in src) charAssassinSet.Add(v);
                }
                if (!charDeathmatchLoaded)
                {
                    HashSet<int> src = charTeamLoaded ? charTeamSet : charAllSet;
                    foreach (int v in src) charDeathmatchSet.Add(v);
                }
                if (!wpDuelLoaded)
                {
                    // Weapons follow the same fallback order as characters.
                    foreach (int v in wpAllSet) wpDuelSet.Add(v);
                }
                if (!wpAssassinLoaded)
                {
                    HashSet<int> src = wpTeamLoaded ? wpTeamSet : wpAllSet;
                    foreach (int v in src) wpAssassinSet.Add(v);
                }
                if (!wpDeathmatchLoaded)
                {
                    HashSet<int> src = wpTeamLoaded ? wpTeamSet : wpAllSet;
                    foreach (int v in src) wpDeathmatchSet.Add(v);
                }

                // Every box is set from its set, so ids in the file that match no box are ignored
                // and boxes whose id is absent end up unchecked.
                foreach (CheckBox cb in _charDuelCheckBoxes) cb.Checked = charDuelSet.Contains((int)cb.Tag);
                foreach (CheckBox cb in _charAssassinCheckBoxes) cb.Checked = charAssassinSet.Contains((int)cb.Tag);
                foreach (CheckBox cb in _charDeathmatchCheckBoxes) cb.Checked = charDeathmatchSet.Contains((int)cb.Tag);
                foreach (CheckBox cb in _weaponDuelCheckBoxes) cb.Checked = wpDuelSet.Contains((int)cb.Tag);
                foreach (CheckBox cb in _weaponAssassinCheckBoxes) cb.Checked = wpAssassinSet.Contains((int)cb.Tag);
                foreach (CheckBox cb in _weaponDeathmatchCheckBoxes) cb.Checked = wpDeathmatchSet.Contains((int)cb.Tag);

                UpdateStatus("[OK] 配置加载成功!\r\n文件: " + IniPath);
            }
            catch (Exception ex)
            {
                UpdateStatus("[ERROR] 加载失败: " + ex.Message);
                MessageBox.Show("加载失败:\n" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // ==================== 辅助函数 ====================

        /// <summary>
        /// 收集给定 CheckBox[] 中所有勾选项, 用逗号分隔
        /// </summary>
        private string CollectCheckedIds(CheckBox[] boxes)
        {
            // Checked ids in array order, joined by commas with no spaces; a null array or none
            // checked gives an empty string, saved as e.g. "AllowedCharsDuel=".
            List<string> parts = new List<string>();
            if (boxes != null)
                foreach (CheckBox cb in boxes)
                    if (cb != null && cb.Checked)
                        parts.Add(((int)cb.Tag).ToString());
            return string.Join(",", parts.ToArray());
        }

        /// <summary>
        /// 收集多个 CheckBox[] 的并集, 用逗号分隔(用于兼容旧版合并字段)
        /// </summary>
        private string CollectUnionIds(params CheckBox[][] sets)
        {
            // The HashSet collapses an id checked in more than one mode to one entry.
            HashSet<int> all = new HashSet<int>();
            if (sets != null)
                foreach (CheckBox[] set in sets)
                    if (set != null)
                        foreach (CheckBox cb in set)
                            if (cb != null && cb.Checked) all.Add((int)cb.Tag);
            List<string> parts = new List<string>();
            foreach (int v in all) parts.Add(v.ToString());
            // The sort compares strings, not numbers, so {2, 10, 1} is written as 1,10,2;
            // ParseIntList accepts any order, so the loaded set is the same.
            parts.Sort();
            return string.Join(",", parts.ToArray());
        }

        private static void ParseIntList(string s, HashSet<int> result)
        {
            if (string.IsNullOrEmpty(s)) return;
            // Commas, semicolons, spaces and tabs all separate values and empty pieces are
            // dropped, so "1, 2;;3" yields {1, 2, 3}; non-integer tokens are skipped and
            // duplicates collapse in the set.
            string[] tokens = s.Split(new char[] { ',', ';', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string t in tokens)
            {
                int v;
                if (int.TryParse(t.Trim(), out v)) result.Add(v);
            }
        }

        private void UpdateStatus(string msg)
        {
            // Replaces the whole status text rather than appending to it.
            _txtStatus.Text = msg;
        }
    }
}
