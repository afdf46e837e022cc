/*
 * Lets the user pick components from every loaded proxy and arrange them into numbered sectors of
 * a quick-access menu, then save that layout together with a ring or list style. The form keeps
 * one list of chosen items and hands that same list instance to the nested preview panel, so the
 * panel's drawing, hit tests and drops all read and edit the form's data directly, and the panel's
 * flat indices are indices into it. Items reach that list through the add button, a double-click,
 * or a drag from the catalogue whose payload has source index -1; drags that start inside the
 * panel carry the item's current index, so dropping them moves the item instead of adding it. The
 * list is kept grouped by ascending sector so a flat index can be turned into a position inside a
 * sector. Saving writes sector and id pairs in list order, then the style.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.Kernel;
using GHRadialDrawer.Icons;

namespace GHRadialDrawer
{
    // 目录视图：左侧电池列表（来自 Grasshopper.Instances.ComponentServer 的散件 proxy），
    // 右侧预览画布 ——按当前样式用 MenuStyles 的逻辑渲染（带吸附后的实际
    // 扇区位置），支持在画布里拖拽电池改归属、吸附到分区来确定放在哪个分区；
    // 上/下按钮交换选中电池与相邻电池的顺序和分区。
    internal class FavoritesConfigForm : Form
    {
        /// <summary>
        /// Opens the dialog modally, owned by the document editor when one exists so that
        /// CenterParent centres it there; the using block disposes the form once the dialog closes.
        /// </summary>
        public static void ShowConfigDialog()
        {
            using (var form = new FavoritesConfigForm())
            {
                var owner = Instances.DocumentEditor;
                if (owner != null) form.ShowDialog(owner);
                else form.ShowDialog();
            }
        }

        /// <summary>
        /// Chosen items, shared by reference with the preview panel. LoadData orders them by
        /// sector, and the panel inserts drops at the matching place inside a sector.
        /// </summary>
        private readonly List<ProxyItem> _favItems = new List<ProxyItem>();
        /// <summary>
        /// Every usable proxy, sorted by name. _favItems holds these same instances, so a Sector
        /// set on a chosen item is also visible on the catalogue entry.
        /// </summary>
        private readonly List<ProxyItem> _allItems = new List<ProxyItem>();

        private TextBox _txtSearch;
        private CheckBox _chkShowOld;
        private ListBox _lstAll;
        private FavoritesPreviewPanel _panel;
        private ComboBox _cboStyle;
        /// <summary>
        /// A left press in the catalogue arms a drag at _dragStart, and a later move beyond the
        /// system drag size starts it.
        /// </summary>
        private Point _dragStart;
        private bool _dragArmed;

        public FavoritesConfigForm()
        {
            Text = "常用电池抽屉 - 配置";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(704, 500);
            ShowInTaskbar = false;

            var lblSearch = NewLabel("搜索：", 12, 17);
            _txtSearch = new TextBox { Location = new Point(62, 13), Size = new Size(250, 24) };
            _txtSearch.TextChanged += OnSearchChanged;
            Controls.Add(_txtSearch);
            Controls.Add(lblSearch);

            _chkShowOld = new CheckBox { Text = "显示旧版本", Location = new Point(322, 13), AutoSize = true };
            // Rebuilds with the current search text so that toggling the box keeps the filter.
            _chkShowOld.CheckedChanged += delegate { RefillAllList(_txtSearch.Text.Trim()); };
            Controls.Add(_chkShowOld);

            var lblAll = NewLabel("已加载的电池（拖拽到预览画布 / 双击追加）", 12, 46);
            // Multi-select lets the add button take several items at once, while a drag carries
            // only SelectedItem.
            _lstAll = new ListBox
            {
                Location = new Point(12, 66),
                Size = new Size(300, 340),
                SelectionMode = SelectionMode.MultiExtended,
                HorizontalScrollbar = true,
            };
            _lstAll.DoubleClick += OnAddClicked;
            _lstAll.MouseDown += OnAllMouseDown;
            _lstAll.MouseMove += OnAllMouseMove;
            Controls.Add(_lstAll);
            Controls.Add(lblAll);

            var btnAdd = NewButton("添加 >>", 318, 140, 68);
            btnAdd.Click += OnAddClicked;
            var btnRemove = NewButton("<< 移除", 318, 180, 68);
            btnRemove.Click += OnRemoveClicked;
            var btnUp = NewButton("上移", 318, 240, 68);
            btnUp.Click += OnUpClicked;
            var btnDown = NewButton("下移", 318, 280, 68);
            btnDown.Click += OnDownClicked;
            Controls.Add(btnAdd);
            Controls.Add(btnRemove);
            Controls.Add(btnUp);
            Controls.Add(btnDown);

            var lblFav = NewLabel("预览画布（图标可拖动，吸附到分区；空分区可直接放入）", 392, 46);
            // The panel receives the same list instance, not a copy.
            _panel = new FavoritesPreviewPanel(_favItems);
            _panel.Location = new Point(392, 66);
            _panel.Size = new Size(300, 340);
            _panel.BorderStyle = BorderStyle.FixedSingle;
            Controls.Add(_panel);
            Controls.Add(lblFav);

            // 预览区样式切换
            var lblStyle = NewLabel("弹窗样式：", 12, 428);
            _cboStyle = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Location = new Point(76, 424),
                Size = new Size(120, 26),
            };
            _cboStyle.Items.Add("圆环形"); // Radial
            _cboStyle.Items.Add("列表形"); // List
            // Index 1 always means the list style and any other index means the ring style; the
            // same mapping is used when loading, when switching and when saving.
            _cboStyle.SelectedIndex = (MenuStyles.CurrentKind == MenuStyleKind.List) ? 1 : 0;
            _cboStyle.SelectedIndexChanged += OnStyleChanged;
            Controls.Add(_cboStyle);
            Controls.Add(lblStyle);

            var lblCredit = NewLabel("作者：张三    版本：1.6.1", 12, 464);
            lblCredit.ForeColor = Color.Gray;
            Controls.Add(lblCredit);

            var btnGesture = NewButton("手势操作设置", 368, 458, 104);
            btnGesture.Click += delegate { GestureSettingsForm.ShowSettingsDialog(); };
            var btnSave = NewButton("保存并应用", 480, 458, 104);
            btnSave.Click += OnSaveClicked;
            var btnCancel = NewButton("取消", 592, 458, 100);
            // Closes the modal dialog without saving anything.
            btnCancel.DialogResult = DialogResult.Cancel;
            Controls.Add(btnGesture);
            Controls.Add(btnSave);
            Controls.Add(btnCancel);

            // Enter saves and Escape cancels.
            AcceptButton = btnSave;
            CancelButton = btnCancel;

            // LoadData must run last because it fills _lstAll and calls into _panel and _cboStyle.
            LoadData();
        }

        private Label NewLabel(string text, int x, int y)
        {
            return new Label { Text = text, Location = new Point(x, y), AutoSize = true };
        }

        private Button NewButton(string text, int x, int y, int width)
        {
            return new Button { Text = text, Location = new Point(x, y), Size = new Size(width, 30) };
        }

        /// <summary>
        /// The catalogue icons are this dialog's own clones, so they are freed with it.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing) foreach (var p in _allItems) if (p.Icon != null) p.Icon.Dispose();
            base.Dispose(disposing);
        }

        // ---------------- 数据加载 ----------------
        private void LoadData()
        {
            // Builds the catalogue from the component server, then turns the saved sector entries,
            // or the defaults when nothing is saved, into chosen items that refer to catalogue
            // instances.
            _allItems.Clear();
            foreach (IGH_ObjectProxy proxy in Instances.ComponentServer.ObjectProxies)
            {
                if (proxy == null || proxy.Desc == null) continue;
                // Any exception while reading one proxy skips only that proxy.
                try
                {
                    // The kind is compared as a lower-cased string, and proxies of kind "assembly"
                    // are left out.
                    var kind = proxy.Kind.ToString().ToLowerInvariant();
                    if (kind == "assembly") continue;
                    var name = proxy.Desc.Name;
                    if (string.IsNullOrEmpty(name)) continue;
                    // The icon is cloned so the item has its own bitmap.
                    _allItems.Add(new ProxyItem
                    {
                        Id = proxy.Guid,
                        Name = name,
                        Obsolete = proxy.Obsolete,
                        Icon = proxy.Icon != null ? (Bitmap)proxy.Icon.Clone() : null,
                    });
                }
                catch { }
            }
            // Case-insensitive name order, which is also the list box order because
            // ProxyItem.ToString returns the name.
            _allItems.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));

            _favItems.Clear();
            var byId = new Dictionary<Guid, ProxyItem>();
            // If two proxies share a Guid, the later one replaces the earlier in the lookup.
            foreach (var p in _allItems) byId[p.Id] = p;
            // With no saved layout, LoadSectorEntries gives the defaults spread round-robin over 8
            // sectors.
            var saved = FavoritesConfig.LoadSectorEntries();
            foreach (var entry in saved)
            {
                ProxyItem item;
                // Entries whose id matches no loaded proxy are dropped, so they vanish from the
                // next save.
                if (!byId.TryGetValue(entry.Id, out item)) continue; // 插件未安装则自动跳过
                item.Sector = entry.Sector;
                _favItems.Add(item);
            }
            // OrderBy is stable, so saved sectors 2, 0, 2, 1 become 0, 1, 2, 2 with the two
            // sector-2 items in their saved order. The list is refilled in place because the panel
            // holds this exact instance.
            var ordered = _favItems.OrderBy(x => x.Sector).ToList();
            _favItems.Clear();
            foreach (var it in ordered) _favItems.Add(it);

            RefillAllList(null);
            // Setting the style also resets the panel's zoom and pan to fit the loaded layout.
            _panel.SetStyle(_cboStyle.SelectedIndex == 1 ? MenuStyleKind.List : MenuStyleKind.Radial);
        }

        /// <summary>
        /// Rebuilds the catalogue list box. An empty or null filter shows everything; otherwise
        /// names must contain the filter, ignoring case. With "show old" unchecked, an obsolete
        /// item is hidden only when another item of the same name is not obsolete. Counts cover the
        /// whole catalogue, not just filtered items, so an obsolete entry stays hidden even when
        /// the search matches only it. Example: two "Move" entries, one obsolete and one current,
        /// give tot 2 and cur 1, so the obsolete one is skipped; if both are obsolete, cur is
        /// missing and both are shown.
        /// </summary>
        private void RefillAllList(string filter)
        {
            // 先统计同名件数，供隐藏旧版本判断使用（仅未勾选"显示旧版本"时才构建集合）
            var nameCount = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var currentCount = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            if (!_chkShowOld.Checked)
            {
                foreach (var p in _allItems)
                {
                    // TryGetValue fills c with the stored count, so c becomes that count plus one,
                    // or 1 for the first occurrence.
                    int c = nameCount.TryGetValue(p.Name, out c) ? c + 1 : 1;
                    nameCount[p.Name] = c;
                    if (!p.Obsolete) { int cc = currentCount.TryGetValue(p.Name, out cc) ? cc + 1 : 1; currentCount[p.Name] = cc; }
                }
            }
            // BeginUpdate and EndUpdate suppress redraws while the items are replaced.
            _lstAll.BeginUpdate();
            _lstAll.Items.Clear();
            foreach (var p in _allItems)
            {
                if (!string.IsNullOrEmpty(filter) && p.Name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                if (!_chkShowOld.Checked)
                {
                    int tot = nameCount.TryGetValue(p.Name, out tot) ? tot : 1;
                    if (tot > 1 && p.Obsolete && currentCount.TryGetValue(p.Name, out int cur) && cur > 0)
                        continue;
                }
                _lstAll.Items.Add(p);
            }
            _lstAll.EndUpdate();
        }

        // ---------------- 画布按钮回调 ----------------
        private void OnSearchChanged(object sender, EventArgs e)
        {
            RefillAllList(_txtSearch.Text.Trim());
        }

        private void OnStyleChanged(object sender, EventArgs e)
        {
            _panel.SetStyle(_cboStyle.SelectedIndex == 1 ? MenuStyleKind.List : MenuStyleKind.Radial);
        }

        /// <summary>
        /// Inserts each selected catalogue item that is not already chosen, matched by Id, after the
        /// last item of its sector, so the list stays grouped by ascending sector. FindOpenSector
        /// counts the list as it grows, so several items added in one pass see the ones added
        /// before them.
        /// </summary>
        private void OnAddClicked(object sender, EventArgs e)
        {
            foreach (var obj in _lstAll.SelectedItems)
            {
                var item = obj as ProxyItem;
                if (item == null) continue;
                if (_favItems.Exists(x => x.Id == item.Id)) continue;
                item.Sector = _panel.FindOpenSector();
                _favItems.Insert(_favItems.FindLastIndex(x => x.Sector <= item.Sector) + 1, item);
            }
            _panel.Invalidate();
        }

        private void OnRemoveClicked(object sender, EventArgs e)
        {
            // The panel's selection is a flat index into _favItems, and -1 means nothing is
            // selected.
            var idx = _panel.SelectedIndex;
            if (idx < 0 || idx >= _favItems.Count) return;
            _favItems.RemoveAt(idx);
            _panel.SelectedIndex = -1;
            _panel.Invalidate();
        }

        private void OnUpClicked(object sender, EventArgs e)
        {
            var idx = _panel.SelectedIndex;
            // Does nothing at the first item or when nothing is selected (-1).
            if (idx <= 0) return;
            SwapItems(idx, idx - 1);
        }

        private void OnDownClicked(object sender, EventArgs e)
        {
            var idx = _panel.SelectedIndex;
            // Does nothing at the last item or when nothing is selected.
            if (idx < 0 || idx >= _favItems.Count - 1) return;
            SwapItems(idx, idx + 1);
        }

        /// <summary>
        /// Swaps both the list positions and the sector numbers, so each item takes over the
        /// other's slot. Inside one sector this only reorders. When the last item of sector 0 swaps
        /// with the first of sector 1, each item takes the other's sector, so the list stays
        /// grouped. The selection follows the moved item to b.
        /// </summary>
        private void SwapItems(int a, int b)
        {
            var ia = _favItems[a];
            var ib = _favItems[b];
            var sec = ia.Sector;
            ia.Sector = ib.Sector;
            ib.Sector = sec;
            _favItems[a] = ib;
            _favItems[b] = ia;
            _panel.SelectedIndex = b;
            _panel.Invalidate();
        }

        // ---------------- 拖拽：拖拽源（左侧列表） ----------------
        private void OnAllMouseDown(object sender, MouseEventArgs e)
        {
            // A drag is armed only for a left press while the catalogue has a selection; any other
            // press disarms it.
            if (e.Button != MouseButtons.Left || _lstAll.SelectedIndex < 0) { _dragArmed = false; return; }
            _dragStart = e.Location;
            _dragArmed = true;
        }

        private void OnAllMouseMove(object sender, MouseEventArgs e)
        {
            if (!_dragArmed || e.Button != MouseButtons.Left) return;
            var drag = SystemInformation.DragSize;
            // Until the pointer leaves the system drag rectangle on some axis, this is still
            // treated as a click.
            if (Math.Abs(e.X - _dragStart.X) < drag.Width && Math.Abs(e.Y - _dragStart.Y) < drag.Height) return;
            // Disarming first means one press starts at most one drag.
            _dragArmed = false;
            var item = _lstAll.SelectedItem as ProxyItem;
            if (item == null) return;
            // SourceIndex -1 tells the panel's drop handler that this is a new catalogue item, not
            // a reorder.
            var payload = new DragPayload { Item = item, SourceIndex = -1 };
            // DoDragDrop returns only after the drop or cancel; the panel's OnDragDrop does the
            // insertion.
            DoDragDrop(payload, DragDropEffects.Move);
        }

        // 保存并应用
        private void OnSaveClicked(object sender, EventArgs e)
        {
            // Saves each item's sector and Id in the current list order, then stores the chosen
            // style, and closes with OK.
            var entries = new List<SectorEntry>();
            foreach (var it in _favItems)
                entries.Add(new SectorEntry { Sector = it.Sector, Id = it.Id });
            FavoritesConfig.SaveFavorites(entries);
            MenuStyles.SetKind(_cboStyle.SelectedIndex == 1 ? MenuStyleKind.List : MenuStyleKind.Radial);
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Catalogue entry shared between both lists. Sector is the only field changed after
        /// loading.
        /// </summary>
        internal class ProxyItem
        {
            public Guid Id;
            public string Name;
            public Image Icon;
            public int Sector;
            public bool Obsolete;
            public override string ToString() { return Name; }
        }

        /// <summary>
        /// Travels as the drag data object, and the panel reads it back by its type.
        /// </summary>
        private class DragPayload
        {
            public ProxyItem Item;
            public int SourceIndex = -1; // 画布内来源下标，-1 表示来自左侧目录
        }

        // -------------------------------------------------------------------
        // 预览画布：按当前样式直接渲染（带吸附后的实际扇区位置）。
        // 支持：滚轮以光标为锚点缩放、右键拖拽平移；电池内部拖拽改归属吸附到分区；
        // 单击选中；居中自适应缩放（不超过 1 倍）。
        // -------------------------------------------------------------------
        internal class FavoritesPreviewPanel : Panel
        {
            /// <summary>
            /// Zoom limits for both the wheel and ResetView.
            /// </summary>
            private const float MinZoom = 0.15f;
            private const float MaxZoom = 6f;

            /// <summary>
            /// The form's chosen list itself; every index in this panel points into it.
            /// </summary>
            private readonly List<ProxyItem> _items;
            private IMenuStyle _style;
            private MenuStyleKind _kind = MenuStyleKind.Radial;
            private float _zoom = 1.0f;
            private PointF _pan = PointF.Empty;
            private SizeF _lastWin = SizeF.Empty; // 供平移夹取使用
            /// <summary>
            /// _hover and _selected are flat item indices; _dropSector and _dropPos are the current
            /// drop target during a drag, and -1 means none.
            /// </summary>
            private int _hover = -1;
            private int _selected = -1;
            private int _dropSector = -1;
            private int _dropPos = -1;
            /// <summary>
            /// While a drag is in progress, these sizes replace the real per-sector counts, so the
            /// list style can show an extra empty column.
            /// </summary>
            private int[] _dragSizes;
            // 平移状态（右键拖拽）
            private bool _panArmed;
            private Point _panStartMouse;
            private PointF _panStartPan;
            // 内部拖拽：左键落下并移动 >阈值 开始拖拽电池改归属/吸附；落下且位移小为选中
            private int _downIndex = -1;
            private Point _downPt;
            private bool _internalDragArmed;
            private Image _dragIcon;
            private PointF _dragPt;

            /// <summary>
            /// The double-buffer flags avoid flicker on the frequent redraws, and AllowDrop is
            /// needed for the drag events to fire. The second SetStyle call is this class's own
            /// overload, not Control.SetStyle.
            /// </summary>
            public FavoritesPreviewPanel(List<ProxyItem> items)
            {
                _items = items;
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                    | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                AllowDrop = true;
                SetStyle(MenuStyleKind.Radial);
            }

            public void SetStyle(MenuStyleKind kind)
            {
                // A new style object replaces the old one, and hover, selection and drop state are
                // cleared. As a result, the form's remove and move buttons have no target until
                // the user clicks an item again.
                _kind = kind;
                _style = (kind == MenuStyleKind.List) ? (IMenuStyle)new ListStyle() : new RadialStyle();
                _hover = -1; _selected = -1; _dropSector = -1; _dragSizes = null;
                ResetView();
            }

            // 自适应视图：不放大（最大 1 倍）、居中
            public void ResetView()
            {
                // Fits the laid-out window inside the client area with 8 px of margin on each
                // side, never above 1x, and centres it. Example: a 300 by 340 client and a 400 by
                // 300 window give min(284/400, 324/300) = 0.71, and pan.X = (300 - 284) / 2 = 8.
                // An empty window keeps 1x.
                List<FavoriteEntry> entries; PointF anchor; SizeF win; PointF[] points;
                LayoutPreview(out entries, out anchor, out win, out points);
                var clientRect = ClientRectangle;
                float z = 1f;
                if (win.Width > 0 && win.Height > 0)
                {
                    z = Math.Min((clientRect.Width - 16f) / win.Width, (clientRect.Height - 16f) / win.Height);
                    z = Math.Max(MinZoom, Math.Min(MaxZoom, Math.Min(1f, z)));
                }
                _zoom = z;
                _pan = new PointF((clientRect.Width - win.Width * z) / 2f, (clientRect.Height - win.Height * z) / 2f);
                Invalidate();
            }

            // 平移夹取：保持内容不会被完全平移出可视区
            private void ClampPan()
            {
                // Keeps at least 40 px of scaled content on screen on each axis. Example: client
                // width 300 and content 500 wide at 1x limit pan.X to between -460 and 260. If the
                // scaled content is narrower than 80 px, the range inverts and the content is
                // centred instead.
                if (_lastWin.Width <= 0 || _lastWin.Height <= 0) return;
                var cr = ClientRectangle;
                const float margin = 40f;
                float minPanX = margin - _lastWin.Width * _zoom;
                float maxPanX = cr.Width - margin;
                float minPanY = margin - _lastWin.Height * _zoom;
                float maxPanY = cr.Height - margin;
                if (minPanX > maxPanX) minPanX = maxPanX = (cr.Width - _lastWin.Width * _zoom) / 2f;
                if (minPanY > maxPanY) minPanY = maxPanY = (cr.Height - _lastWin.Height * _zoom) / 2f;
                _pan = new PointF(Math.Max(minPanX, Math.Min(maxPanX, _pan.X)),
                                   Math.Max(minPanY, Math.Min(maxPanY, _pan.Y)));
            }

            public int SelectedIndex
            {
                get { return _selected; }
                set { _selected = value; Invalidate(); }
            }

            // 左侧"添加 >>"用：找第一个未满的分区，否则新增分区（最多 8 个），都满则取 0
            public int FindOpenSector()
            {
                // The ring style takes the first of sectors 0 to 7 that is below the layout's
                // capacity, or 0 when all are full. The list style checks existing columns up to
                // the highest used sector at 24 each. If all are full, it opens the next column
                // while fewer than 8 exist, otherwise it returns 0. Example: column 0 holds 24 and
                // column 1 holds 3, so it returns 1; if both are full, it returns 2.
                if (_kind == MenuStyleKind.Radial)
                {
                    for (int s = 0; s < RadialMenuLayout.SectorCount; s++)
                        if (CountInSector(s) < RadialMenuLayout.SectorTotalCapacity())
                            return s;
                    return 0;
                }
                int maxSec = 0;
                foreach (var it in _items) if (it.Sector + 1 > maxSec) maxSec = it.Sector + 1;
                for (int i = 0; i < maxSec; i++)
                    if (CountInSector(i) < 24) return i;
                return (maxSec < RadialMenuLayout.SectorCount) ? maxSec : 0;
            }

            private int CountInSector(int sector)
            {
                int n = 0;
                foreach (var it in _items) if (it.Sector == sector) n++;
                return n;
            }

            private int SectorCapacity()
            {
                // Capacity used to refuse catalogue drops: the layout's total for the ring style,
                // 24 per column for the list style.
                return _kind == MenuStyleKind.Radial ? RadialMenuLayout.SectorTotalCapacity() : 24;
            }

            private int[] CurrentSizes()
            {
                // The ring style always reports 8 sectors. The list style reports columns up to
                // the highest used sector, at least 1 and at most 8. Items whose sector is out of
                // range are not counted. Example: sectors {0, 0, 2} give [2, 0, 1] for the list
                // and [2, 0, 1, 0, 0, 0, 0, 0] for the ring.
                if (_kind == MenuStyleKind.Radial)
                {
                    var ringSizes = new int[RadialMenuLayout.SectorCount];
                    foreach (var it in _items) if (it.Sector >= 0 && it.Sector < ringSizes.Length) ringSizes[it.Sector]++;
                    return ringSizes;
                }
                int sectors = 1;
                foreach (var it in _items) if (it.Sector + 1 > sectors) sectors = it.Sector + 1;
                if (sectors > RadialMenuLayout.SectorCount) sectors = RadialMenuLayout.SectorCount;
                var sizes = new int[sectors];
                foreach (var it in _items) if (it.Sector >= 0 && it.Sector < sectors) sizes[it.Sector]++;
                return sizes;
            }

            // sector 内第 pos 个电池在 _items 里的下标（跳过其他分区）
            private int FlatIndexOf(int sector, int pos)
            {
                // Expects _items grouped by ascending sector. flat counts items of earlier sectors
                // and seen counts items already passed in this sector, so a pos equal to the
                // sector's count yields the slot just after its last item. Example: sectors [0, 0,
                // 1, 1, 2] with sector 1 and pos 2 return 4, just before the sector-2 item; pos 0
                // returns 2.
                int flat = 0, seen = 0;
                for (int i = 0; i < _items.Count; i++)
                {
                    int s = _items[i].Sector;
                    if (s < sector) { flat++; continue; }
                    if (s == sector) { if (seen == pos) return i; seen++; }
                }
                return flat + seen;
            }

            private List<FavoriteEntry> BuildEntries()
            {
                var entries = new List<FavoriteEntry>();
                foreach (var it in _items)
                    entries.Add(new FavoriteEntry(it.Id, it.Name, it.Icon as Bitmap));
                return entries;
            }

            private void LayoutPreview(out List<FavoriteEntry> entries, out PointF anchor, out SizeF win, out PointF[] points)
            {
                // Every paint, hit test, fit and drop recomputes the layout from the live list, so
                // edits show up without any cached state. Drag sizes take priority when present,
                // and the window size is remembered for ClampPan.
                entries = BuildEntries();
                var sizes = (_dragSizes != null) ? _dragSizes : CurrentSizes();
                win = _style.GetWindowSize(entries, sizes);
                // 圆环中心＝窗口中心，列表左上即 0,0
                anchor = (_kind == MenuStyleKind.Radial) ? new PointF(win.Width / 2f, win.Height / 2f) : new PointF(0f, 0f);
                points = _style.ComputePoints(entries, sizes, anchor, win);
                _lastWin = win;
            }

            // 屏幕坐标 → 内容坐标（拖拽吸附点/拖拽叠加要映射到内容坐标）
            private PointF ContentFromScreen(int screenX, int screenY)
            {
                // Inverts the paint transform, content = (client - pan) / zoom. Example: zoom 2,
                // pan (10, 20) and client point (50, 60) give content (20, 20).
                var p = PointToClient(new Point(screenX, screenY));
                return new PointF((p.X - _pan.X) / _zoom, (p.Y - _pan.Y) / _zoom);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                var g = e.Graphics;
                List<FavoriteEntry> entries;
                PointF anchor;
                SizeF win;
                PointF[] points;
                LayoutPreview(out entries, out anchor, out win, out points);
                var sizes = (_dragSizes != null) ? _dragSizes : CurrentSizes();
                // Translating and then scaling maps content to client as pan + content * zoom,
                // which is the mapping the hit-test code inverts.
                g.TranslateTransform(_pan.X, _pan.Y);
                g.ScaleTransform(_zoom, _zoom);
                // A hovered item is highlighted in place of the selected one.
                int hlIndex = (_hover >= 0) ? _hover : _selected;
                _style.Render(g, entries, sizes, points, hlIndex, _dropSector, anchor, win);
                if (_dragIcon != null)
                {
                    using (var attr = new System.Drawing.Imaging.ImageAttributes())
                    {
                        var cm = new System.Drawing.Imaging.ColorMatrix();
                        // Matrix33 scales alpha, so the drag ghost is drawn at 55% opacity.
                        cm.Matrix33 = 0.55f;
                        attr.SetColorMatrix(cm);
                        var sz = _dragIcon.Size;
                        // Scales the icon so its longer side is 26 content units, centred on the
                        // cursor. Example: a 24 by 16 icon becomes about 26 by 17.
                        float s = RadialMenuLayout.IconSize / Math.Max(sz.Width, sz.Height);
                        float dw = sz.Width * s, dh = sz.Height * s;
                        var rect = new Rectangle((int)(_dragPt.X - dw / 2f), (int)(_dragPt.Y - dh / 2f),
                            (int)Math.Max(1f, dw), (int)Math.Max(1f, dh));
                        g.DrawImage(_dragIcon, rect, 0, 0, sz.Width, sz.Height,
                            GraphicsUnit.Pixel, attr);
                    }
                }
                g.ResetTransform();
            }

            protected override void OnPaintBackground(PaintEventArgs e)
            {
                // 清底为 #F6F8FA
                e.Graphics.Clear(Color.FromArgb(246, 248, 250));
            }

            protected override void OnMouseWheel(MouseEventArgs e)
            {
                // 滚轮以光标为锚点缩放
                base.OnMouseWheel(e);
                // Each wheel notch multiplies or divides the zoom by 1.15, within the limits.
                float newZoom = _zoom * (e.Delta > 0 ? 1.15f : 1f / 1.15f);
                newZoom = Math.Max(MinZoom, Math.Min(MaxZoom, newZoom));
                float ratio = newZoom / _zoom;
                // Keeps the content point under the cursor fixed. Example: at 1x with pan 0 and
                // the cursor at x = 100, zooming in gives pan.X = 100 - 100 * 1.15 = -15, and
                // content x 100 still lands at -15 + 115 = 100. ClampPan may then shift the
                // result.
                _pan = new PointF(e.X - (e.X - _pan.X) * ratio, e.Y - (e.Y - _pan.Y) * ratio);
                _zoom = newZoom;
                ClampPan();
                Invalidate();
            }

            protected override void OnMouseEnter(EventArgs e)
            {
                base.OnMouseEnter(e);
                // Focus is taken on hover so that wheel events reach this panel.
                Focus();
            }

            protected override void OnMouseMove(MouseEventArgs e)
            {
                base.OnMouseMove(e);
                // While panning, the pan is the start pan plus the mouse offset, and hover
                // tracking is skipped.
                if (_panArmed)
                {
                    if ((e.Button & MouseButtons.Right) != 0)
                    {
                        _pan = new PointF(_panStartPan.X + (e.X - _panStartMouse.X),
                                           _panStartPan.Y + (e.Y - _panStartMouse.Y));
                        ClampPan();
                        Invalidate();
                    }
                    return;
                }
                // 内部重排拖拽：左键按下并移动 >阈值 即开始拖拽；落下且位移小为选中
                if (_internalDragArmed && e.Button == MouseButtons.Left && _downIndex >= 0)
                {
                    var drag = SystemInformation.DragSize;
                    // Past the system drag size, the press becomes a reorder drag that carries the
                    // item's flat index; DoDragDrop blocks until the drop is done.
                    if (Math.Abs(e.X - _downPt.X) >= drag.Width || Math.Abs(e.Y - _downPt.Y) >= drag.Height)
                    {
                        _internalDragArmed = false;
                        var payload = new DragPayload { Item = _items[_downIndex], SourceIndex = _downIndex };
                        DoDragDrop(payload, DragDropEffects.Move);
                        return;
                    }
                }
                if (_style == null) return;
                List<FavoriteEntry> entries; PointF anchor; SizeF win; PointF[] points;
                LayoutPreview(out entries, out anchor, out win, out points);
                // Hover hit tests use the real sector sizes, not any drag sizes.
                var pt = new PointF((e.X - _pan.X) / _zoom, (e.Y - _pan.Y) / _zoom);
                int hit = _style.HitTest(pt, CurrentSizes(), points, anchor, win);
                if (hit != _hover)
                {
                    _hover = hit;
                    Invalidate();
                }
            }

            protected override void OnMouseDown(MouseEventArgs e)
            {
                base.OnMouseDown(e);
                if (e.Button == MouseButtons.Right)
                {
                    // Right-button panning captures the mouse so moves outside the panel still
                    // arrive until release.
                    _panArmed = true;
                    _panStartMouse = e.Location;
                    _panStartPan = _pan;
                    Capture = true;
                    return;
                }
                if (e.Button != MouseButtons.Left) return;
                Focus();
                _downPt = e.Location; _downIndex = -1; _internalDragArmed = false;
                if (_style == null) return;
                List<FavoriteEntry> entries; PointF anchor; SizeF win; PointF[] points;
                LayoutPreview(out entries, out anchor, out win, out points);
                var pt = new PointF((e.X - _pan.X) / _zoom, (e.Y - _pan.Y) / _zoom);
                // A hit selects the item and arms a possible reorder drag; a press on empty space
                // leaves the current selection as it is.
                int hit = _style.HitTest(pt, CurrentSizes(), points, anchor, win);
                if (hit >= 0)
                {
                    _selected = hit;
                    _downIndex = hit;
                    _internalDragArmed = true;
                    Invalidate();
                }
            }

            protected override void OnMouseUp(MouseEventArgs e)
            {
                base.OnMouseUp(e);
                if (e.Button == MouseButtons.Right && _panArmed)
                {
                    // Ends panning and releases the capture.
                    _panArmed = false; Capture = false; Invalidate();
                }
            }

            protected override void OnMouseLeave(EventArgs e)
            {
                base.OnMouseLeave(e);
                if (_hover != -1) { _hover = -1; Invalidate(); }
            }

            private DragPayload GetPayload(DragEventArgs e)
            {
                // Data of another type, or an exception while reading it, yields null, which the
                // drag handlers turn into a refused drop.
                try { return e.Data.GetData(typeof(DragPayload)) as DragPayload; }
                catch { return null; }
            }

            protected override void OnDragEnter(DragEventArgs e)
            {
                base.OnDragEnter(e);
                var payload = GetPayload(e);
                if (payload == null) { e.Effect = DragDropEffects.None; return; }
                // The ghost uses the dragged item's own icon image.
                _dragIcon = payload.Item.Icon;
                UpdateDragPosition(e);
                e.Effect = DragDropEffects.Move;
            }

            protected override void OnDragOver(DragEventArgs e)
            {
                base.OnDragOver(e);
                if (GetPayload(e) == null) { e.Effect = DragDropEffects.None; return; }
                UpdateDragPosition(e);
                e.Effect = DragDropEffects.Move;
            }

            private void UpdateDragPosition(DragEventArgs e)
            {
                // 光标用屏幕坐标换算到内容坐标（ContentFromScreen 内含 PointToClient）
                var dropPt = ContentFromScreen(e.X, e.Y);
                _dragPt = dropPt;
                var sizes = CurrentSizes();
                // 列表模式：拖到最右侧"新增分区"槽位时扩充预览窗口，尺寸随新分区变化
                if (_kind == MenuStyleKind.List && sizes.Length < RadialMenuLayout.SectorCount)
                {
                    var tmpWin = _style.GetWindowSize(BuildEntries(), sizes);
                    float shiftX = tmpWin.Width + 4f;
                    if (dropPt.X > shiftX)
                    {
                        var ext = new int[sizes.Length + 1];
                        Array.Copy(sizes, ext, sizes.Length);
                        ext[ext.Length - 1] = 0;
                        sizes = ext;
                    }
                }
                // Kept until ResetDragState, so painting uses the same sizes as the drop target.
                _dragSizes = sizes;
                List<FavoriteEntry> entries; PointF anchor; SizeF win; PointF[] points;
                LayoutPreview(out entries, out anchor, out win, out points);
                _style.DropTargetAt(dropPt, sizes, anchor, win, out _dropSector, out _dropPos);
                Invalidate();
            }

            protected override void OnDragLeave(EventArgs e)
            {
                base.OnDragLeave(e);
                ResetDragState();
            }

            protected override void OnDragDrop(DragEventArgs e)
            {
                base.OnDragDrop(e);
                var payload = GetPayload(e);
                // The target is read before ResetDragState clears it; sector -1 means the cursor
                // was over no valid target.
                int sector = _dropSector, pos = _dropPos;
                ResetDragState();
                if (payload == null || sector < 0) return;

                if (payload.SourceIndex >= 0)
                {
                    // 画布内重排：先移除源项，若留在原分区且目标在其后，目标位置前移 1 再插回
                    int src = payload.SourceIndex;
                    if (src < 0 || src >= _items.Count) return;
                    var moved = _items[src];
                    if (moved.Sector == sector)
                    {
                        int srcPos = 0;
                        for (int i = 0; i < src; i++) if (_items[i].Sector == sector) srcPos++;
                        if (pos > srcPos) pos--;
                    }
                    _items.RemoveAt(src);
                    int countAfter = CountInSector(sector);
                    // Clamps the position to 0 through the sector's count after removal, then sets
                    // the sector before FlatIndexOf looks up the slot.
                    if (pos > countAfter) pos = countAfter;
                    if (pos < 0) pos = 0;
                    moved.Sector = sector;
                    _items.Insert(FlatIndexOf(sector, pos), moved);
                    _selected = _items.IndexOf(moved);
                }
                else
                {
                    // 目录电池：已存在则忽略
                    if (_items.Exists(x => x.Id == payload.Item.Id)) { Invalidate(); return; }
                    if (CountInSector(sector) >= SectorCapacity())
                    {
                        RadialMenuController.Log("分区 " + sector + " 已满（容量 " + SectorCapacity() + "），放置被拒绝");
                        Invalidate(); return;
                    }
                    // The catalogue instance itself is inserted, so its Sector field is changed
                    // too.
                    var newItem = payload.Item;
                    newItem.Sector = sector;
                    int countAfter = CountInSector(sector);
                    if (pos > countAfter) pos = countAfter;
                    if (pos < 0) pos = 0;
                    _items.Insert(FlatIndexOf(sector, pos), newItem);
                    _selected = _items.IndexOf(newItem);
                }
                Invalidate();
            }

            private void ResetDragState()
            {
                // Clears the drop target, extra drag column, ghost and armed reorder, then redraws
                // without them.
                _dropSector = -1;
                _dropPos = -1;
                _dragSizes = null;
                _dragIcon = null;
                _internalDragArmed = false;
                Invalidate();
            }
        }
    }
}
