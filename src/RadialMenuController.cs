/*
 * Runs one controller that opens a favourites popup at the cursor on the active Grasshopper canvas
 * when ~ is pressed, and handles every gesture around it: dragging an item out to place a
 * component, copying a canvas component into a sector, and, in an organise mode entered by a long
 * press, reordering, deleting or stowing entries. Two inputs feed one set of shared fields: a
 * RhinoApp.Idle poll that reads key and button states with GetAsyncKeyState and finds edges
 * against the previous tick, and a message filter that sees button-down messages before the canvas
 * and may swallow them. Start must run first to register both, and Stop undoes them. Favourites
 * are read and written through FavoritesConfig as (sector, id) entries, while layout, hit testing
 * and drawing go to the IMenuStyle picked at activation. Every exit runs through Cancel,
 * CancelDrag, CancelStow or EndCollectState, which reset the fields the poll's branches test.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Rhino;
using Rhino.UI;

namespace GHRadialDrawer
{
  // 全局按键轮询（GetAsyncKeyState，~ 键）+ WM_LBUTTONDOWN / WM_RBUTTONDOWN 消息过滤，
  // 在画布光标处弹出常用电池抽屉。不自动消费画布事件，系统默认行为（拖选）不受影响。
  internal class RadialMenuController
  {
    /// <summary>
    /// Sequential layout matches the Win32 POINT struct so it can be passed by value to
    /// WindowFromPoint.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct POINT { public int X, Y; }

    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int vKey);
    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);
    [DllImport("user32.dll")] private static extern IntPtr WindowFromPoint(POINT p);
    [DllImport("user32.dll")] private static extern IntPtr GetAncestor(IntPtr hwnd, uint gaFlags);

    private const int TriggerKey = 0xC0;  // VK_OEM_3 = ~ 反撇号
    private const int VK_ESCAPE = 0x1B;
    private const int VK_LBUTTON = 0x01;
    private const int VK_RBUTTON = 0x02;
    private const uint GA_ROOT = 2;
    private const int EditHoldMs = 1500; // 按下 ~ 持续达此时长 → 进整理模式
    private const int HoldRingDelayMs = 500; // 进度环推迟显示，短按/收集连击（~+左键）不出环

    /// <summary>
    /// Single instance shared with the message filter, which reaches back through Instance to call
    /// the private button handlers.
    /// </summary>
    private static readonly RadialMenuController _instance = new RadialMenuController();
    public static RadialMenuController Instance { get { return _instance; } }
    /// <summary>
    /// Created once; the same instance is added in Start and must be the one passed to
    /// RemoveMessageFilter in Stop.
    /// </summary>
    private readonly TriggerMessageFilter _filter = new TriggerMessageFilter();

    // 诊断日志（每次 Log 追加一行带时间戳的文本）
    private static readonly string LogFile = Path.Combine(
      Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
      "GH_RadialDrawer", "log.txt");

    // 打包电池解析诊断（每个 key=实例名|DocumentId 只警告一次，防每帧刷屏）
    private static readonly HashSet<string> _clusterWarned = new HashSet<string>();

    /// <summary>
    /// Canvas whose Disposed event is subscribed; PollCanvas swaps it whenever ActiveCanvas
    /// changes, and while the popup is open all cursor-to-client conversions use it.
    /// </summary>
    private GH_Canvas _attachedCanvas;
    /// <summary>
    /// Reused across activations; recreated only when null or disposed.
    /// </summary>
    private OverlayForm _overlay;
    private bool _started;                  // 轮询是否在运行
    private bool _prevTriggerDown;          // 上一次轮询时 ~ 键的状态（用于沿检测）
    /// <summary>
    /// Previous-tick states for Esc and the mouse buttons; every branch of PollKeysTick stores them
    /// before returning so the next tick compares against fresh values.
    /// </summary>
    private bool _prevEscDown;
    private bool _prevLDown;
    private bool _prevRDown;
    /// <summary>
    /// True while the popup is showing; most poll and message-filter branches require it, and only
    /// TryActivate sets it.
    /// </summary>
    private bool _active;
    // 当前启用的弹窗样式（激活时决定），窗口尺寸 / 取点 / 窗口原点
    // 全部走 IMenuStyle，样式切换内聚在 MenuStyles。
    private IMenuStyle _style;
    /// <summary>
    /// Anchor in canvas client coordinates after clamping; the style computes item points, hit
    /// tests and drop targets relative to it.
    /// </summary>
    private PointF _anchor;
    /// <summary>
    /// Popup size from the style; with _winOrigin it defines the rectangle CursorOverPopup tests.
    /// </summary>
    private SizeF _winSize;
    private PointF _winOrigin;              // _anchor + GetAnchorOffset(_winSize)
    /// <summary>
    /// Resolved favourites in display order, index-aligned with _itemPoints; _hoverIndex indexes
    /// into both.
    /// </summary>
    private List<FavoriteEntry> _items;
    private int[] _sectorSizes;             // 各分区电池数
    /// <summary>
    /// Item centres in canvas client coordinates from ComputePoints; RenderOverlay shifts them into
    /// window-local space.
    /// </summary>
    private PointF[] _itemPoints;
    // —— 拖动放置状态（从弹窗拖出电池到画布）——
    private FavoriteEntry _dragEntry;           // 非 null 表示正在拖动放置
    private DragGhostForm _ghost;               // 光标下的幽灵窗口
    private GH_Canvas _dragCanvas;              // 当前订阅 MouseMove 的画布
    private ProgressRingForm _ring;             // 按住 ~ 时光标处的进度环窗口
    // —— 拖动画布电池收集入常用 状态 ——
    private bool _collectArmed;                 // 候选态：左键按下时光标下命中的 proxy
    private bool _collectActive;                // 激活态：按住 ~ 于拖动中触发，等待松左键
    private Guid _collectProxyGuid;             // 候选/激活共用：proxy，拖入分区即复制添加
    private string _collectName;                // 候选/激活共用：电池名，状态行用
    private Bitmap _collectIcon;                // 收集候选图标快照 = 幽灵预览
    // —— 画布电池复位 状态（拖动是"先动后记录"）——
    private Guid _snapInstanceGuid;             // 拖动开始时记录的电池实例 Guid
    private PointF _snapPivot;                  // 电池 Pivot 快照（松左键复位所用）
    private bool _snapValid;                    // 快照是否有效（复位的守卫）
    // —— 拖动画布电池 → 收纳进抽屉 状态（仅整理模式，GH 原生拖动不受干扰）——
    private bool _stowArmed;                    // 候选态：整理模式左键按下时命中的 proxy
    private Guid _stowProxyGuid;                // 收纳候选：proxy GUID
    private string _stowName;                   // 收纳候选：电池名（状态行用）
    private IGH_DocumentObject _stowObject;  // 被收纳的画布电池（结算移除用）
    private Bitmap _stowIcon;                   // 收纳候选图标快照 = 幽灵预览
    private int _hoverIndex = -1;           // 当前光标下的菜单项索引，-1 表示无
    private int _dropSector = -1;           // 当前拖动光标下的分区（电池拖动时高亮用）
    /// <summary>
    /// Slot within _dropSector where a drop would be inserted, -1 when there is no target; reset
    /// with _dropSector by every state change so stale highlights do not survive.
    /// </summary>
    private int _dropPos = -1;
    // —— 抽屉整理模式（按住 ~ 1.5 秒长按进入）——
    private bool _editMode;
    private bool _editDragActive;           // 正在重排拖动（左键拖弹窗里的 entry）
    /// <summary>
    /// Favourite id of the entry being reordered; FinishEditDrag treats Guid.Empty as nothing to
    /// do.
    /// </summary>
    private Guid _editDragGuid;
    private string _editDragName;
    private bool _editOverDelete;           // 拖动途中光标是否在删除区 ×（放手 = 删除）
    // 按 ~ 的时间/消费状态（边沿检测 + 长按计时）
    private DateTime _tildeDownAt;          // 本次按下沿的时间
    private bool _tildeOpenedMenu;           // 本次按下沿是否激活了菜单（松手时不关闭刚激活的菜单）
    private bool _tildeConsumed;             // 本次按下沿是否被收集/拖动语义消费（松手不触发）
    private bool _tildeWasInEdit;            // 按下时是否处于整理模式（短按松手退出）

    /// <summary>
    /// Private so the static field holds the only instance.
    /// </summary>
    private RadialMenuController()
    {
    }

    // 前台校验：Rhino 须为前台进程，且光标下的顶层窗口属于本进程；校验异常时放行
    private bool GuardForegroundWindow()
    {
      // Any failure in the Win32 checks lets activation go ahead rather than blocking it.
      try
      {
        uint self = (uint)Process.GetCurrentProcess().Id;
        IntPtr fg = GetForegroundWindow();
        uint fgPid;
        // GetAsyncKeyState reads the key globally, so the foreground window's owning process must
        // be Rhino's or a ~ typed in another application would open the popup.
        GetWindowThreadProcessId(fg, out fgPid);
        if (fgPid != self) { Log("激活失败：Rhino 不是前台进程（焦点在其他软件）"); return false; }
        IntPtr under = WindowFromPoint(new POINT { X = Cursor.Position.X, Y = Cursor.Position.Y });
        // GA_ROOT climbs from the child control under the cursor to its top-level window, whose
        // process is then compared.
        IntPtr root = under != IntPtr.Zero ? GetAncestor(under, GA_ROOT) : IntPtr.Zero;
        uint underPid = 0;
        if (root != IntPtr.Zero) GetWindowThreadProcessId(root, out underPid);
        if (underPid != self) { Log("激活失败：光标下窗口不属于本进程（被其他窗口遮挡）"); return false; }
        return true;
      }
      catch (Exception ex) { Log("前台窗口校验异常（放行）：" + ex.Message); return true; }
    }

    /// <summary>
    /// Appends one timestamped line under the roaming application-data folder, creating the folder
    /// on first use; any I/O error is swallowed so logging never interrupts a gesture.
    /// </summary>
    internal static void Log(string message)
    {
      try
      {
        string dir = Path.GetDirectoryName(LogFile);
        if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
        File.AppendAllText(LogFile, DateTime.Now.ToString("HH:mm:ss.fff") + " " + message + Environment.NewLine);
      }
      catch { }
    }

    /// <summary>
    /// Idempotent through _started; a second call does nothing.
    /// </summary>
    public void Start()
    {
      if (_started) return;
      _started = true;
      Log("=== 插件启动：GH 库加载入口触发（RadialDrawerInfo 构造），注册消息过滤器与画布轮询 ===");
      // Style settings are loaded before the first activation needs MenuStyles.Create or
      // GesturesEnabled.
      MenuStyles.Load();
      Application.AddMessageFilter(_filter);
      // 键盘轮询跑在 UI 线程：RhinoApp.Idle 每次主线程空闲触发一次。
      RhinoApp.Idle += PollKeysTick;
      // 以 ActiveCanvas 为目标自动订阅/退订事件。遇错跳过本轮。
      RhinoApp.Idle += PollCanvas;
    }

    /// <summary>
    /// Inputs are unhooked first so no tick or message arrives while the state below is torn down.
    /// </summary>
    public void Stop()
    {
      if (!_started) return;
      _started = false;
      Application.RemoveMessageFilter(_filter);
      RhinoApp.Idle -= PollCanvas;
      RhinoApp.Idle -= PollKeysTick;
      DetachCanvas();
      // Cancel and CancelDrag hide the popup and ghost; the progress ring is disposed separately
      // because neither of them touches it.
      Cancel(false);
      CancelDrag();
      if (_ring != null && !_ring.IsDisposed) { _ring.Hide(); _ring.Dispose(); _ring = null; }
    }

    // 以 ActiveCanvas 轮询方式自动订阅/退订画布事件，遇错跳过恒不崩
    private void PollCanvas(object sender, EventArgs e)
    {
      GH_Canvas canvas = null;
      try { canvas = Instances.ActiveCanvas; } catch { canvas = null; }
      // Reference comparison means the body runs only when the active canvas actually changed,
      // including to null.
      if (ReferenceEquals(canvas, _attachedCanvas)) return;
      DetachCanvas();
      // An open popup belongs to the old canvas, so it is closed before switching.
      Cancel(false);
      if (canvas != null && !canvas.IsDisposed)
      {
        // Only Disposed is subscribed here; mouse events are attached just for the duration of a
        // drag-out.
        canvas.Disposed += OnCanvasDisposed;
        _attachedCanvas = canvas;
        Log("画布事件已订阅：" + canvas.Handle);
      }
    }

    // 只解除订阅，不释放画布
    private void DetachCanvas()
    {
      if (_attachedCanvas == null) return;
      _attachedCanvas.Disposed -= OnCanvasDisposed;
      _attachedCanvas = null;
      Log("画布事件已退订");
    }

    private void OnCanvasDisposed(object sender, EventArgs e)
    {
      // Closes the popup as soon as the attached canvas goes away, so the poll never converts
      // coordinates against a disposed control.
      DetachCanvas();
      Cancel(false);
    }

    // ~ 按下瞬间激活整条链路（光标画布坐标 → 常用列表解析 → 弹窗定位显示）。
    // 弹窗从光标位置（画布客户区本地坐标）展开。
    private bool TryActivate()
    {
      // Each rejection below returns false and leaves state untouched, so callers read the result
      // as whether the popup opened.
      GH_Canvas canvas = Instances.ActiveCanvas;
      if (canvas == null || canvas.IsDisposed) { Log("激活失败：ActiveCanvas 为空"); return false; }
      if (canvas.Document == null) { Log("激活失败：画布无文档"); return false; }
      // Keeps ~ typed into an in-canvas text box from opening the popup.
      if (canvas.HasControlWithFocus) { Log("激活失败：画布内有控件持有焦点（如面板编辑框）"); return false; }
      // 兜底守全局触发器：光标所在顶层窗口不是 Rhino 时放弃激活
      if (!GuardForegroundWindow()) return false;
      Point mouse = canvas.PointToClient(Cursor.Position);
      // PointToClient gives canvas-local pixels; a cursor over a docked panel or outside the
      // canvas fails Contains.
      if (!canvas.ClientRectangle.Contains(mouse)) { Log("激活失败：光标不在画布内"); return false; }

      int[] secs;
      // Resolve returns the items in order and fills secs with the item count per sector; the
      // style indexes items by these counts, so the two are always replaced together.
      var items = FavoritesConfig.Resolve(out secs);
      if (items.Count == 0) { Log("激活失败：常用清单解析结果为空"); return false; }

      Log("菜单激活成功：光标画布坐标 " + mouse + "，菜单项 " + items.Count + " 个");
      _items = items;
      _sectorSizes = secs;
      // A fresh style per activation, so a style change takes effect the next time the popup
      // opens.
      _style = MenuStyles.Create();

      // 样式核心：窗口尺寸 + 动态锚点 → 点位 → 窗口原点
      _winSize = _style.GetWindowSize(_items, _sectorSizes);
      var off = _style.GetAnchorOffset(_winSize);
      _anchor = ClampWindowAnchor(mouse, canvas.ClientRectangle.Size, _winSize, off);   // 夹紧防出屏
      _itemPoints = _style.ComputePoints(_items, _sectorSizes, _anchor, _winSize);
      _winOrigin = new PointF(_anchor.X + off.X, _anchor.Y + off.Y);

      Log("弹窗样式：" + _style.Name + "，窗口 " + (int)_winSize.Width + "x" + (int)_winSize.Height
        + "，锚点 " + _anchor);

      if (_overlay == null || _overlay.IsDisposed) _overlay = new OverlayForm();
      // The overlay is its own window, so the canvas-local origin is converted to screen
      // coordinates and the size rounded up to whole pixels.
      _overlay.AnchorTo(
        canvas.PointToScreen(Point.Round(_winOrigin)),
        (int)Math.Ceiling(_winSize.Width), (int)Math.Ceiling(_winSize.Height));
      // Hover is reset so a stale index from the previous activation is not drawn.
      _hoverIndex = -1;
      _active = true;
      _overlay.Show();
      _overlay.RefreshVisual();

      return true;
    }

    // 保证菜单宽高内容不超出画布客户区（上下左右四向都防）。
    // canvasSize = 画布客户区尺寸；winSize = 窗口尺寸；off = 锚点到窗口原点的偏移。
    // 先原始锚点算窗口原点 → 出界则夹回 → 反算锚点；窗口本身大于画布时保持原始姿态。
    private PointF ClampWindowAnchor(Point p, Size canvasSize, SizeF winSize, PointF off)
    {
      // Example: canvas 800x600, window 300x200, offset (-150,-100), cursor (780,50). The origin
      // starts at (630,-50); the top check lifts Y to 8; the right check moves X to 800-8-300 =
      // 492; the bottom check passes since 208 is within 592. The anchor returned is (642,108). On
      // a canvas only 310 wide, the size check would restore the unclamped origin.
      const float m = 8f;                                 // 画布边缘安全边距
      float winX = p.X + off.X, winY = p.Y + off.Y;       // 窗口左上角原点
      if (winX < m) winX = m;                              // 超出左边缘→贴左
      if (winY < m) winY = m;                              // 超出上边缘→贴上
      if (winX + winSize.Width > canvasSize.Width - m) winX = canvasSize.Width - m - winSize.Width;   // 超出右缘→贴右
      if (winY + winSize.Height > canvasSize.Height - m) winY = canvasSize.Height - m - winSize.Height; // 超出下缘→贴下
      // Checked after the edge clamps so that, when the window cannot fit with margins on both
      // sides, the clamps are thrown away rather than pinning it to one edge.
      if (canvasSize.Width < winSize.Width + m * 2f || canvasSize.Height < winSize.Height + m * 2f)    // 窗口比画布大
      {
        winX = p.X + off.X; winY = p.Y + off.Y;      // 无法完全展示 → 保持原始姿态
      }
      return new PointF(winX - off.X, winY - off.Y);        // 反算锚点
    }

    // 点击菜单项：光标下有电池 = 开始从弹窗拖动；否则关闭弹窗。
    private void HandleMenuAction()
    {
      // A valid hovered item starts a drag-out; any other click in the popup closes it.
      if (_hoverIndex >= 0 && _items != null && _hoverIndex < _items.Count)
      {
        StartDrag(_items[_hoverIndex]);
        return;
      }
      Cancel(true);
    }

    private void StartDrag(FavoriteEntry item)
    {
      Log("开始拖动电池：" + item.Name);
      // Cancel(false) hides the popup and clears its state but leaves _dragEntry alone, so the
      // drag set up next survives; the canvas is not repainted here.
      Cancel(false);
      _dragEntry = item;
      // The press that picked the item (seen by the filter or the poll, in either order) is not a
      // drop: the poll and the filter both read it as already handled.
      _prevLDown = true;
      if (_ghost == null || _ghost.IsDisposed) _ghost = new DragGhostForm();
      // The ghost window shows the item's icon and tracks the cursor in screen coordinates.
      _ghost.SetIcon(item.Icon);
      _ghost.Follow(Cursor.Position);
      _ghost.Show();
      _ghost.RefreshVisual();
      AttachDragMouseMove();
    }

    // 订阅画布 MouseMove 让幽灵跟随光标（按键轮询只能捕到离散时刻）
    private void AttachDragMouseMove()
    {
      GH_Canvas canvas = Instances.ActiveCanvas;
      if (canvas == null || canvas.IsDisposed) return;
      // Detaching first keeps the handlers from being attached twice when a new drag starts while
      // one is still subscribed.
      DetachDragMouseMove();
      canvas.MouseMove += OnDragMouseMove;
      canvas.MouseDown += OnDragMouseDown;   // 画布上单击左键即放置
      _dragCanvas = canvas;
    }

    private void DetachDragMouseMove()
    {
      if (_dragCanvas == null) return;
      _dragCanvas.MouseMove -= OnDragMouseMove;
      _dragCanvas.MouseDown -= OnDragMouseDown;
      _dragCanvas = null;
    }

    private void OnDragMouseMove(object sender, MouseEventArgs e)
    {
      // Idle ticks are discrete, so this moves the ghost on every mouse move over the canvas
      // between ticks.
      if (_dragEntry == null || _ghost == null || _ghost.IsDisposed) return;
      GH_Canvas canvas = sender as GH_Canvas;
      if (canvas == null) return;
      _ghost.Follow(canvas.PointToScreen(e.Location));
    }

    private void OnDragMouseDown(object sender, MouseEventArgs e)
    {
      // Only left clicks place; other buttons are left to the poll and the message filter.
      if (_dragEntry == null) return;
      if (e.Button != MouseButtons.Left) return;
      Log("放置通道：画布 MouseDown（消息级）触发放置");
      DropAtCursor();
    }

    // 放置：光标在画布内 → 按鼠标所在画布坐标放置电池；光标在画布外 / 停靠面板 → 取消
    private void DropAtCursor()
    {
      // The entry is captured before CancelDrag clears _dragEntry and hides the ghost; every path
      // below leaves the drag state cleared.
      FavoriteEntry item = _dragEntry;
      CancelDrag();
      if (item == null) return;
      GH_Canvas canvas = Instances.ActiveCanvas;
      if (canvas == null || canvas.Document == null)
      {
        RhinoApp.WriteLine("GH_RadialDrawer【放置取消】：画布不可用 - " + item.Name);
        Log("放置取消：画布不可用 " + item.Name);
        return;
      }
      // The drop point is the live cursor position rather than an event location, so the key, poll
      // and mouse paths all share this method.
      Point mouse = canvas.PointToClient(Cursor.Position);
      if (!canvas.ClientRectangle.Contains(mouse))
      {
        RhinoApp.WriteLine("GH_RadialDrawer【放置取消】：点击位置不在画布内（画布边缘/停靠面板上）- " + item.Name);
        Log("放置取消：光标不在画布内 " + item.Name);
        return;
      }
      PlaceComponent(canvas, item, new PointF(mouse.X, mouse.Y));
    }

    private void CancelDrag()
    {
      _dragEntry = null;
      DetachDragMouseMove();
      if (_ghost != null && !_ghost.IsDisposed) _ghost.Hide();
    }

    // 把常用电池实例化并加入画布：canvasPos 是画布客户区坐标（像素），先转文档坐标
    private void PlaceComponent(GH_Canvas canvas, FavoriteEntry item, PointF canvasPos)
    {
      try
      {
        // EmitObject creates a new instance from the proxy id stored in the favourite; null means
        // no loaded proxy has that id.
        IGH_DocumentObject obj =
          Instances.ComponentServer.EmitObject(item.Guid);
        if (obj == null)
        {
          RhinoApp.WriteLine("GH_RadialDrawer：无法创建电池 " + item.Name);
          return;
        }
        // Attributes must exist before Pivot can be set.
        obj.CreateAttributes();
        // UnprojectPoint turns canvas client pixels into document coordinates, so the component
        // lands under the cursor at any zoom or pan.
        PointF docPt = canvas.Viewport.UnprojectPoint(Point.Round(canvasPos));
        obj.Attributes.Pivot = docPt;
        GH_Document doc = canvas.Document;
        doc.AddObject(obj, true, int.MaxValue);
        // A new solution computes the added component, and the repaint shows it.
        doc.NewSolution(false);
        canvas.Invalidate();
      }
      catch (Exception ex)
      {
        RhinoApp.WriteLine("GH_RadialDrawer：放置电池失败 - " + ex.Message);
      }
    }

    // 统一取消出口。invalidate=true 时重绘画布，避免残留内容。
    private void Cancel(bool invalidate)
    {
      // Collect and stow candidates and the pivot snapshot go first, then organise-mode and ~
      // bookkeeping, then the popup data; _dragEntry is not touched here, since CancelDrag owns
      // it.
      EndCollectState();
      CancelStow();
      // 退整理模式 + 清重排状态
      _editMode = false;
      _editDragActive = false;
      _editDragGuid = Guid.Empty;
      _editDragName = null;
      _editOverDelete = false;
      _tildeWasInEdit = false;
      // Clearing the ~ flags means a release arriving after the popup closed is not read as a menu
      // action.
      _tildeConsumed = false; _tildeOpenedMenu = false;
      _active = false;
      _hoverIndex = -1;
      _items = null;
      _sectorSizes = null;
      _itemPoints = null;
      // Windows are hidden, not disposed, and reused by the next activation or drag.
      if (_overlay != null && !_overlay.IsDisposed) _overlay.Hide();
      if (_ghost != null && !_ghost.IsDisposed) _ghost.Hide();
      // Callers pass false from the canvas-switch and dispose paths, where the attached canvas is
      // being detached.
      if (invalidate && _attachedCanvas != null && !_attachedCanvas.IsDisposed)
        _attachedCanvas.Invalidate();
    }

    // RhinoApp.Idle 回调：按键沿检测驱动全部状态机
    private void PollKeysTick(object sender, EventArgs e)
    {
      // The high bit of GetAsyncKeyState is set while the key or button is down; each flag is
      // compared with its _prev copy to find press and release edges.
      bool trig = (GetAsyncKeyState(TriggerKey) & 0x8000) != 0;
      bool esc = (GetAsyncKeyState(VK_ESCAPE) & 0x8000) != 0;
      bool lb = (GetAsyncKeyState(VK_LBUTTON) & 0x8000) != 0;
      bool rb = (GetAsyncKeyState(VK_RBUTTON) & 0x8000) != 0;

      // —— 进度环（编辑模式判定仍按 EditHoldMs 绝对时长）——
      UpdateHoldRing(trig, lb);

      // —— 从弹窗拖出电池放置中（最优先：Esc/右键取消，左键或 ~ 按下沿放置，幽灵跟随光标）——
      if (_dragEntry != null)
      {
        // MouseMove only fires over the canvas, so the ghost is also moved here to follow the
        // cursor over other windows.
        if (_ghost != null && !_ghost.IsDisposed) _ghost.Follow(Cursor.Position);
        if (esc && !_prevEscDown) CancelDrag();
        else if (rb && !_prevRDown) CancelDrag();
        else if ((lb && !_prevLDown) || (trig && !_prevTriggerDown)) DropAtCursor();
        // Every early-returning branch stores all four previous states, otherwise the next tick
        // would see a stale edge.
        _prevTriggerDown = trig; _prevEscDown = esc; _prevLDown = lb; _prevRDown = rb;
        return;
      }

      // —— 重排拖动中（取消=没放 / 确认=放手 / 光标跟随）——
      if (_editDragActive)
      {
        if (_ghost != null && !_ghost.IsDisposed) _ghost.Follow(Cursor.Position);
        // Recomputes drop sector, slot and delete-zone hover on every tick while reordering.
        UpdateEditHighlight();
        if (esc && !_prevEscDown)
        {
          CancelEditDrag();   // Esc 取消重排
        }
        else if (rb && !_prevRDown)
        {
          CancelEditDrag();   // 右键同 Esc
        }
        else if (!lb && _prevLDown)
        {
          // The release is found as a falling edge of the left button; the press that began the
          // reorder came through HandleEditMouseDown.
          FinishEditDrag();   // 左键松手 = 确认：重排落定 / 删除 / 取消
        }
        _prevTriggerDown = trig; _prevEscDown = esc; _prevLDown = lb; _prevRDown = rb;
        return;
      }
      // —— 收纳候选（整理模式中拖动画布电池）——
      // GH 原生拖动由画布自行处理，插件仅附加收纳能力。
      if (_stowArmed)
      {
        // A candidate whose organise mode or popup already ended is dropped, and the tick then
        // falls through to the normal branches below.
        if (!_editMode || !_active) { CancelStow(); }   // 整理已退出 / 弹窗已关 → 撤销候选
        else
        {
          UpdateStowHighlight();
          if (esc && !_prevEscDown)
            ExitEditMode();   // Esc 退出整理
          else if (rb && !_prevRDown)
            CancelStow();     // 右键取消收纳
          else if (!lb && _prevLDown)
            FinishStow();     // 松手结算：落在分区 → 移动/添加；否则取消
          // The return sits only inside the else, so a dropped candidate does not swallow this
          // tick's key edges.
          _prevTriggerDown = trig; _prevEscDown = esc; _prevLDown = lb; _prevRDown = rb;
          return;
        }
      }

      // While collecting, a left release settles using the current ~ state, and an early ~ release
      // or an Esc press cancels and closes the popup; the else-if order makes a left release win
      // when both happen in one tick.
      if (_collectActive) { UpdateCollectHighlight(); if (!lb && _prevLDown) FinishCollect(trig); else if (!trig && _prevTriggerDown) { Log("收集取消（~ 提前松开）"); Cancel(true); } else if (esc && !_prevEscDown) { Log("收集取消（Esc）"); Cancel(true); } _prevTriggerDown = trig; _prevEscDown = esc; _prevLDown = lb; _prevRDown = rb; return; }

      // 激活键沿检测；已登记收集候选且 ~ 与左键同时按住 → 直接开始收集
      if (trig && !_prevTriggerDown) { OnTriggerPressed(lb); }
      else if (_collectArmed && trig && lb && _collectProxyGuid != Guid.Empty) { _collectActive = true; _collectArmed = false; _tildeConsumed = true; _dropSector = -1; _dropPos = -1; Log("收集模式激活（~ 先按后拖）：" + _collectName); if (_overlay != null && !_overlay.IsDisposed) _overlay.RefreshVisual(); }
      // 长按 ~ 进整理模式
      else if (trig && !_tildeConsumed && !_editMode && !_collectActive && !_collectArmed && !lb && _active && MenuStyles.GesturesEnabled) { if ((DateTime.UtcNow - _tildeDownAt).TotalMilliseconds >= EditHoldMs) EnterEditMode(); }
      // The long-press branch above fires only on ticks without a ~ press edge and with the popup
      // open: a ~ held from time T enters organise mode on the first tick at or after T+1500 ms.
      // The release edge is handled after those checks, and _prevTriggerDown is stored here so
      // both paths below carry it into the next tick.
      if (!trig && _prevTriggerDown) { OnTildeReleased(); }
      _prevTriggerDown = trig;

      // —— 以下分支均依赖 _active（弹窗开启）；空闲态仅在左键按下沿登记复位快照 ——
      if (!_active)
      {
        // With the popup closed, a left press on a single canvas component still records its
        // pivot, so a ~ pressed later in the same drag can collect it and put it back.
        if (lb && !_prevLDown) RegisterCollectSnapshotAtCursor();
        // While idle only the left state is tracked; Esc and right are stored as up.
        _prevEscDown = false; _prevRDown = false; _prevLDown = lb;
        return;
      }

      // 弹窗窗口或画布若被关闭则退出
      if (_overlay == null || _overlay.IsDisposed || _attachedCanvas == null || _attachedCanvas.IsDisposed)
      {
        Cancel(false);
        return;
      }

      // 样式动画推进与悬停高亮
      Point mouse = _attachedCanvas.PointToClient(Cursor.Position);
      // Tick lets the style advance its animation from the cursor position; when it reports a
      // change, hover is recomputed and the overlay redrawn even if the hovered item stayed the
      // same.
      bool changed = _style != null && _style.Tick(new PointF(mouse.X, mouse.Y));
      if (changed)
      {
        _hoverIndex = HitTest(mouse);
        _overlay.RefreshVisual();
      }
      // A second hit test catches hover changes on ticks where the style reported none.
      int h = HitTest(mouse);
      if (h != _hoverIndex)
      {
        _hoverIndex = h;
        _overlay.RefreshVisual();
      }

      // Esc（激活态）= 退出整理模式 / 关闭弹窗
      if (esc && !_prevEscDown) { if (_editMode) { Log("退出整理模式（Esc）"); ExitEditMode(); } else { Cancel(true); } }
      // 右键 = 关闭弹窗
      else if (rb && !_prevRDown) { Cancel(true); }
      // 左键按下沿：弹窗内 = 菜单动作 / 重排；弹窗外 = 登记收集 / 收纳候选
      else if (lb && !_prevLDown) { if (_editMode) { if (CursorOverPopup()) HandleEditMouseDown(); else RegisterStowCandidate(); } else if (CursorOverPopup()) { HandleMenuAction(); } else { RegisterCollectCandidate(); } }

      // 收集候选放弃：松开左键时仍未按 ~
      if (!lb && _prevLDown && _collectArmed) { Log("收集候选放弃（松开左键未按 ~）"); _collectArmed = false; _collectProxyGuid = Guid.Empty; _collectName = null; Cancel(true); }

      // Left, Esc and right are saved last so every edge check above compared against the previous
      // tick.
      _prevEscDown = esc;
      _prevLDown = lb;
      _prevRDown = rb;
    }

    // 按住 ~ 的进度指示：推迟 HoldRingDelayMs 后才显示环（短按/收集连击不出环）
    private void UpdateHoldRing(bool trig, bool lb)
    {
      // The ring shows only for a plain hold that can still become organise mode: popup open,
      // gestures on, ~ not consumed by collect or stow, left button up and no drag of any kind.
      bool holding = trig && !_tildeConsumed && !_editMode && !_collectActive && !_collectArmed && !lb
        && _active && _dragEntry == null && !_editDragActive && MenuStyles.GesturesEnabled;
      if (!holding)
      {
        if (_ring != null && !_ring.IsDisposed && _ring.Visible) _ring.Hide();   // 松开/消费/退出 → 立刻消失
        return;
      }
      // On the press edge _tildeDownAt still holds the previous press, because OnTriggerPressed
      // runs later in this tick, so timing is skipped for this tick.
      if (trig && !_prevTriggerDown) { if (_ring != null && !_ring.IsDisposed && _ring.Visible) _ring.Hide(); return; }   // 按下沿：不显示
      float ms = (float)(DateTime.UtcNow - _tildeDownAt).TotalMilliseconds;
      if (ms < HoldRingDelayMs)
      {
        if (_ring != null && !_ring.IsDisposed && _ring.Visible) _ring.Hide();   // 未到延后时长 → 不出任何视觉
        return;
      }
      if (_ring == null || _ring.IsDisposed) _ring = new ProgressRingForm();
      _ring.Follow(Cursor.Position);
      if (!_ring.Visible) { _ring.ResetProgress(); _ring.Show(); }    // 视觉起点 = 显示瞬间
      // 剩余 EditHoldMs-HoldRingDelayMs 走完一圈
      _ring.SetProgress((ms - HoldRingDelayMs) / (EditHoldMs - HoldRingDelayMs));
    }

    // ~ 按下沿（按压期只发一次）：左键已按住 → 尝试收集模式；
    // 否则 → 开始长按计时，首次按下激活弹窗，弹窗已开时动作延迟到松开沿。
    private void OnTriggerPressed(bool lbHeld)
    {
      // 收纳候选中：忽略 ~
      if (_stowArmed) { _tildeConsumed = true; _tildeWasInEdit = false; Log("收纳观察中 ~ 边沿忽略"); return; }
      // Timing and flags reset on every real press edge; the stow check above returns first, so a
      // stow drag never restarts the hold timer.
      _tildeDownAt = DateTime.UtcNow;
      _tildeConsumed = false;
      _tildeOpenedMenu = false;

      if (lbHeld)
      {
        // —— 拖动中 + ~ = 收集模式 ——
        if (!MenuStyles.GesturesEnabled) { _tildeConsumed = true;
          _tildeWasInEdit = false;
          Log("手势已关闭：拖动中的 ~ 完全忽略");
          return; }
        // Marking the press consumed stops its release from acting on the menu and keeps the hold
        // ring and long-press off.
        _tildeConsumed = true;
        Guid proxyId; string name; IGH_DocumentObject hitObj;
        Point pt = CursorCanvasPoint();
        // 同步取图：图标即刻就绪
        if (TryGetProxyAtCanvasPoint(pt, out proxyId, out name, out hitObj))
        {
          // The icon is captured now so the ghost preview is ready on the first redraw.
          SetGhostIconFromObject(hitObj);
          _collectProxyGuid = proxyId; _collectName = name;
          // A ~ pressed during a canvas drag can open the popup straight into collect mode; if
          // activation fails, the state just stored is thrown away below.
          if (!_active) TryActivate();
          if (_active && _style != null && _overlay != null && !_overlay.IsDisposed)
          {
            _collectActive = true; _collectArmed = false; _dropSector = -1; _dropPos = -1;
            Log("收集模式激活：" + name + "（松开左键且按住 ~ 于分区内完成添加）");
            _overlay.RefreshVisual();
            return;
          }
          // Reached when the popup could not be opened, so the proxy and icon just stored are
          // cleared.
          EndCollectState();
          return;
        }
        Log("轮询到 ~ 键按下（左键按住中，光标处未命中电池 → 常规语义，光标 " + pt + "）");
        // With no component under the cursor the press behaves like a plain ~: the menu action if
        // the popup is open, otherwise an attempt to open it.
        if (_active) HandleMenuAction();
        else TryActivate();
        return;
      }
      // Presses in organise mode do nothing else, since the long-press and ring conditions both
      // require organise mode to be off.
      if (_editMode) { _tildeWasInEdit = true; Log("整理模式中 ~ 按下（短按松开将退出）"); return; }   // 整理模式：短按 ~ 用于退出
      _tildeWasInEdit = false;

      // TryActivate's result is remembered so the release of this same press does not act on the
      // popup it just opened.
      if (!_active) { _tildeOpenedMenu = TryActivate(); return; }
      Log("轮询到 ~ 键按下（弹窗已开，确认动作延迟到松开沿；按住 ≥" + EditHoldMs + "ms 进入整理模式）");
    }

    // ~ 松开沿：整理模式中短按 = 退出；否则弹窗已开时执行菜单动作
    private void OnTildeReleased()
    {
      // 整理模式：短按松手 = 退出整理
      if (_editMode) { if (_tildeWasInEdit) { Log("退出整理模式（~ 短按）"); ExitEditMode(); } return; }
      // A consumed press, or the press that opened the popup, ends here; only a short press on an
      // already open popup reaches the menu action, which drags the hovered item or closes the
      // popup.
      if (_tildeConsumed) return;
      if (_tildeOpenedMenu) return;
      if (_active) HandleMenuAction();
    }

    // 收集态轮询：更新 _dropSector / _dropPos 并刷新高亮
    private void UpdateCollectHighlight()
    {
      // Nothing happens unless popup, canvas, style and sector counts are all present; the target
      // is -1,-1 whenever the cursor is outside the popup rectangle.
      if (!_active || _overlay == null || _overlay.IsDisposed) return;
      if (_attachedCanvas == null || _attachedCanvas.IsDisposed || _style == null || _sectorSizes == null) return;
      Point p = _attachedCanvas.PointToClient(Cursor.Position);
      int sec = -1, pos = -1;
      if (CursorOverPopup())
      {
        // DropTargetAt gives the sector and the slot within it for the cursor point, using the
        // same anchor and window size the popup was laid out with.
        _style.DropTargetAt(new PointF(p.X, p.Y), _sectorSizes, _anchor, _winSize, out sec, out pos);
      }
      // Redraws only when the target changes.
      if (sec != _dropSector || pos != _dropPos) { _dropSector = sec; _dropPos = pos; _overlay.RefreshVisual(); }
    }

    // 收集结算（松开左键沿）：~ 仍按住且落在分区内 → 添加到常用，并把画布电池归位
    private void FinishCollect(bool trigHeld)
    {
      // Everything needed is copied to locals first, because EndCollectState also clears the drop
      // target and the snapshot.
      int sec = _dropSector, pos = _dropPos;
      Guid proxyId = _collectProxyGuid;   // EndCollectState 会清空 _collectProxyGuid
      string name = _collectName;
      bool snapValid = _snapValid;
      Guid snapGuid = _snapInstanceGuid;
      PointF snapPivot = _snapPivot;
      EndCollectState();                  // 全量清除收集状态
      // Three conditions cancel: ~ already up, cursor over no sector, or no proxy.
      if (!trigHeld || sec < 0 || proxyId == Guid.Empty)
      {
        Log("收集取消（松开左键：" + (trigHeld ? "光标不在分区内" : "~ 未按住") + "）");
        Cancel(true);                     // 关闭弹窗 + 画布重绘 → 清掉残留高亮
        return;
      }
      bool changed;
      string outcome = InsertFavorite(sec, pos, proxyId, name, out changed);
      // Only a real insertion moves the dragged canvas component back to its pre-drag pivot; a
      // duplicate or full sector leaves it where Grasshopper dropped it.
      if (changed)
      {
        // 收藏成功才归位电池 Pivot（收藏后电池留原位）
        string restore = RestoreCollectSnapshot(snapValid, snapGuid, snapPivot);
        if (restore.Length > 0) outcome += "，画布电池已归位";
      }
      RhinoApp.WriteLine("GH_RadialDrawer：" + outcome);
      Log("收集结算：分区 " + sec + " 序号 " + pos + " → " + outcome + "（快照 " + (snapValid ? "有效" : "无") + "）");
      // The popup closes after every collect, successful or not.
      Cancel(true);
    }

    // 把电池按 (sector, pos) 插入常用清单并保存，返回结果文案（含重复/满员提示）。
    private static string InsertFavorite(int sector, int pos, Guid id, string name, out bool added)
    {
      added = false;
      try
      {
        // Works on the stored entries rather than the resolved popup items, so the checks and the
        // insert see everything saved.
        List<SectorEntry> saved = FavoritesConfig.LoadSectorEntries();
        // Duplicates are refused across all sectors, not just the target one.
        foreach (SectorEntry entry in saved) if (entry.Id == id) return "「" + name + "」已在常用清单中，未重复添加";
        // Capacity comes from the radial layout only for the ring style; other styles allow 24
        // per sector.
        int cap = MenuStyles.CurrentKind == MenuStyleKind.Radial ? RadialMenuLayout.SectorTotalCapacity() : 24;
        int inSector = 0;
        foreach (SectorEntry entry in saved) if (entry.Sector == sector) inSector++;
        if (inSector >= cap) return "分区 " + sector + " 已满（" + cap + " 个），未能添加「" + name + "」";
        // OrderBy is stable, so entries keep their saved order within each sector after grouping.
        List<SectorEntry> ordered = saved.OrderBy(x => x.Sector).ToList();
        int insertIdx = ordered.Count; int ordinal = 0;    // pos = 分区内索引
        // Example: sorted A(s0), B(s1), C(s1), D(s2); inserting into sector 1 at pos 1 skips A,
        // counts B as ordinal 0, then stops at C because ordinal 1 >= pos, giving A, B, new, C, D.
        // A pos past the sector's end stops at D, the first higher sector; with no higher sector
        // it appends.
        for (int i = 0; i < ordered.Count; i++)
        {
          if (ordered[i].Sector >= sector)
          {
            if (ordered[i].Sector > sector) { insertIdx = i; break; }
            if (ordinal >= pos) { insertIdx = i; break; }
            ordinal++;
          }
        }
        ordered.Insert(insertIdx, new SectorEntry { Sector = sector, Id = id });
        FavoritesConfig.SaveFavorites(ordered);
        added = true;
        // The slot is reported one-based, and only when the sector already held entries.
        return "已添加常用电池：「" + name + "」→ 分区 " + sector + (inSector > 0 ? " 第 " + (pos + 1) + " 位" : "");
      }
      catch (Exception ex) { return "添加失败：" + ex.Message; }
    }

    // 收集成功后将画布电池 Pivot 归位（仅 Pivot，可撤销）。
    // 按实例 Guid 回查对象；查不到 → return ""（调用方据此不追加"已归位"输出）。
    private string RestoreCollectSnapshot(bool snapValid, Guid snapGuid, PointF snapPivot)
    {
      // An empty string means nothing was restored; FinishCollect tests its length.
      if (!snapValid) return "";
      try
      {
        GH_Canvas canvas = Instances.ActiveCanvas;
        if (canvas == null || canvas.IsDisposed || canvas.Document == null) return "";
        GH_Document doc = canvas.Document;
        IGH_DocumentObject target = null;
        // 按实例 Guid 回查
        for (int i = 0; i < doc.Objects.Count; i++)
        {
          GH_DocumentObject docObj = doc.Objects[i] as GH_DocumentObject;
          if (docObj != null && docObj.InstanceGuid == snapGuid) { target = docObj; break; }
        }
        if (target == null || target.Attributes == null) { Log("复位跳过：快照对象已不在文档中（" + snapGuid + "）"); return ""; }
        // Recording the pivot event before changing Pivot lets Ctrl+Z undo the restore.
        doc.UndoUtil.RecordPivotEvent("收集电池归位", target);
        target.Attributes.Pivot = snapPivot;
        // ExpireLayout makes the attributes lay out again around the new pivot before the repaint.
        target.Attributes.ExpireLayout();
        canvas.Invalidate();
        Log("复位完成：" + target.Name + " Pivot → " + snapPivot.ToString());
        return "（画布电池已归位）";
      }
      catch (Exception ex) { Log("复位失败：" + ex.Message); return ""; }
    }

    // ===== 收集模式辅助 =====

    // 光标是否在弹窗窗口内（窗口矩形碰撞判定）
    private bool CursorOverPopup()
    {
      // Rectangle test in canvas client coordinates; false whenever the popup is closed, so
      // callers need not check _active.
      if (!_active || _attachedCanvas == null || _attachedCanvas.IsDisposed) return false;
      Point p = _attachedCanvas.PointToClient(Cursor.Position);
      return p.X >= _winOrigin.X && p.Y >= _winOrigin.Y
        && p.X < _winOrigin.X + _winSize.Width && p.Y < _winOrigin.Y + _winSize.Height;
    }

    // 当前光标在画布客户区内的本地坐标；不可用返回哨兵值 (int.MinValue, int.MinValue)
    private Point CursorCanvasPoint()
    {
      GH_Canvas canvas = Instances.ActiveCanvas;
      // int.MinValue marks no usable point; callers test X or rely on ClientRectangle.Contains
      // rejecting it.
      if (canvas == null || canvas.IsDisposed) return new Point(int.MinValue, int.MinValue);
      Point p = canvas.PointToClient(Cursor.Position);
      if (!canvas.ClientRectangle.Contains(p)) return new Point(int.MinValue, int.MinValue);
      return p;
    }

    // 光标画布坐标命中测试：在组件 / 参数 / 打包电池的边界框中取最上层命中对象，
    // 再映射到 ComponentServer.ObjectProxies 中的代理，交还 GUID 与名称；找不到则返回 false。
    private bool TryGetProxyAtCanvasPoint(Point canvasPoint, out Guid proxyId, out string name, out IGH_DocumentObject hitObj)
    {
      proxyId = Guid.Empty; name = null; hitObj = null;
      try
      {
        GH_Canvas canvas = Instances.ActiveCanvas;
        if (canvas == null || canvas.IsDisposed || canvas.Document == null) return false;
        // The sentinel from CursorCanvasPoint fails this check, so callers can pass it straight
        // through.
        if (!canvas.ClientRectangle.Contains(canvasPoint)) return false;
        PointF docPt = canvas.Viewport.UnprojectPoint(canvasPoint);
        GH_Document doc = canvas.Document;
        IGH_DocumentObject found = null;
        // 只做边界框命中，后出现的对象在上层
        for (int i = 0; i < doc.Objects.Count; i++)
        {
          IGH_DocumentObject obj = doc.Objects[i];
          if (obj.Attributes == null) continue;
          bool isCandidate = obj is IGH_Component || obj is IGH_Param || obj is GH_Cluster;
          // found keeps being overwritten, so the last match in document order, the one drawn on
          // top, wins; objects that are not components, parameters or clusters are ignored.
          if (isCandidate && obj.Attributes.Bounds.Contains(docPt)) found = obj;
        }
        if (found == null) return false;
        // A hit counts only if it maps to a proxy, since favourites are stored as proxy ids.
        if (ResolveProxyFromObject(found, out proxyId, out name)) { hitObj = found; return true; }
        return false;
      }
      catch (Exception ex) { Log("收集命中检测失败：" + ex.Message); return false; }
    }

    // 把画布对象解析为可复用的代理：
    //   打包电池（GH_Cluster）：先按 proxy.Guid == Cluster.DocumentId，再按名称匹配（同类型优先）；
    //     都失败则每个 key 只警告一次并返回 false。
    //   其余对象：按类型精确匹配（非过时优先），否则取兼容类型，最后按名称兜底。
    private static bool ResolveProxyFromObject(IGH_DocumentObject obj, out Guid proxyId, out string name)
    {
      proxyId = Guid.Empty; name = null;
      GH_DocumentObject docObj = obj as GH_DocumentObject;
      if (docObj == null) return false; // 命中对象不是 GH_DocumentObject → 无法解析

      try
      {
        Type objType = docObj.GetType();

        // === 打包电池专用通道 ===
        GH_Cluster cluster = obj as GH_Cluster;
        if (cluster != null)
        {
          // 第一优先级：GH_ObjectProxy.Guid == Cluster.DocumentId
          Guid clDocGuid = Guid.Empty;
          // DocumentId is read inside a try; a throw leaves it empty and skips the id pass.
          try { clDocGuid = cluster.DocumentId; } catch { }
          if (clDocGuid != Guid.Empty)
          foreach (IGH_ObjectProxy clP in Instances.ComponentServer.ObjectProxies)
          {
            if (clP == null || clP.Guid != clDocGuid) continue;
            // A proxy with the matching id but no usable name ends the id search and falls through
            // to name matching.
            if (clP.Desc == null || string.IsNullOrEmpty(clP.Desc.Name)) break;
            proxyId = clP.Guid; name = clP.Desc.Name;
            return true;
          }
          // 第二优先级：打包电池名称兜底匹配
          string clName = null;
          try { clName = docObj.Name; } catch { }
          if (!string.IsNullOrEmpty(clName))
          {
            IGH_ObjectProxy bestLive = null;
            foreach (IGH_ObjectProxy clP in Instances.ComponentServer.ObjectProxies)
            {
              if (clP == null || clP.Desc == null) continue;
              if (!string.Equals(clP.Desc.Name, clName, StringComparison.Ordinal)) continue;
              // Obsolete proxies are skipped entirely for clusters; a same-name proxy of the
              // cluster's own type wins, otherwise the first live same-name proxy.
              if (clP.Obsolete) continue;
              bool clTypeMatch = false;
              try { clTypeMatch = clP.Type == objType; } catch { }
              if (clTypeMatch) { bestLive = clP; break; }
              if (bestLive == null) bestLive = clP; // 无同类型时取首个同名
            }
            if (bestLive != null && bestLive.Desc != null && !string.IsNullOrEmpty(bestLive.Desc.Name))
            {
              proxyId = bestLive.Guid; name = bestLive.Desc.Name;
              Log("打包电池名字匹配成功：" + clName + " → " + bestLive.Guid);
              return true;
            }
          }
          // DocumentId 与名字都未解析到 proxy → 记录诊断，
          // key 用 实例名 + "|" + DocumentId 保证每个 cluster 只提示一次
          {
            // This block only gathers same-type proxies for the log line; it never resolves
            // anything.
            string clTypeStr = "";
            foreach (IGH_ObjectProxy clP in Instances.ComponentServer.ObjectProxies)
            {
              if (clP == null || clP.Desc == null) continue;
              Type clT = null; try { clT = clP.Type; } catch { continue; }
              if (clT == objType) clTypeStr += clP.Desc.Name + "(" + clP.Guid + ") ";
            }
            Log("打包电池映射失败：实例名=" + clName + " DocumentId=" + clDocGuid + " cluster代理=[" + clTypeStr + "]");
            string clKey = clName + "|" + clDocGuid;
            // The static set limits the command-line notice to once per name and document id per
            // session, while the log line above is written every time.
            if (!_clusterWarned.Contains(clKey)) { _clusterWarned.Add(clKey);
              RhinoApp.WriteLine("GH_RadialDrawer：此电池包暂无法收藏（未找到匹配的定义，可能已重命名或未保存为文件）"); }
          }
          return false;
        }

        // === 非 cluster：按类型匹配 ===
        IGH_ObjectProxy exact = null, compat = null;
        foreach (IGH_ObjectProxy p in Instances.ComponentServer.ObjectProxies)
        {
          if (p == null) continue;
          Type pType = null; try { pType = p.Type; } catch { continue; }
          if (pType == null) continue;
          // An exact, non-obsolete type match stops the search; an obsolete exact match is kept as
          // a fallback; compat takes the first proxy whose type is a base of the object's type.
          if (pType == objType) { if (!p.Obsolete) { exact = p; break; } if (exact == null) exact = p; }
          else if (pType.IsAssignableFrom(objType) && compat == null) compat = p;
        }
        // Exact always beats compatible, even when the exact match is obsolete.
        IGH_ObjectProxy typeHit = (exact != null) ? exact : compat;
        if (typeHit != null && typeHit.Desc != null && !string.IsNullOrEmpty(typeHit.Desc.Name))
        {
          proxyId = typeHit.Guid; name = typeHit.Desc.Name;
          return true;
        }
        // === 名称兜底 ===
        IGH_ObjectProxy nameHit = null;
        foreach (IGH_ObjectProxy p in Instances.ComponentServer.ObjectProxies)
        {
          // Name matching keeps the same preference: the first live match stops, otherwise the
          // first obsolete one.
          if (p != null && p.Desc != null && string.Equals(p.Desc.Name, docObj.Name, StringComparison.Ordinal))
          { if (!p.Obsolete) { nameHit = p; break; } if (nameHit == null) nameHit = p; }
        }
        if (nameHit != null && nameHit.Desc != null && !string.IsNullOrEmpty(nameHit.Desc.Name))
        {
          proxyId = nameHit.Guid; name = nameHit.Desc.Name;
          Log("代理解析走名称兜底：" + name + "（实例 " + docObj.InstanceGuid + "）");
          return true;
        }
      }
      catch (Exception ex) { Log("代理解析失败：" + ex.Message); }
      return false;
    }

    // 收集状态全量清除（Cancel 和 FinishCollect 两处出口）
    private void EndCollectState()
    {
      // Also clears the shared icon slot, the pivot snapshot and the drop target, so FinishCollect
      // copies them before calling this.
      _collectActive = false;
      _collectArmed = false;
      _collectProxyGuid = Guid.Empty;
      _collectName = null;
      if (_collectIcon != null) _collectIcon.Dispose();
      _collectIcon = null;
      // 复位快照一并清除
      _snapInstanceGuid = Guid.Empty;
      _snapPivot = PointF.Empty;
      _snapValid = false;
      _dropSector = -1; _dropPos = -1;
    }

    // ===== 抽屉整理模式辅助 =====

    // 进入整理模式（~ 长按 1.5s）
    private void EnterEditMode()
    {
      // Hover and drop target are cleared so organise mode starts without highlights left from
      // normal mode.
      _editMode = true;
      _editDragActive = false;
      _editOverDelete = false;
      _dropSector = -1; _dropPos = -1;
      _hoverIndex = -1;
      Log("进入整理模式（~ 长按 " + EditHoldMs + "ms）");
      RhinoApp.WriteLine("GH_RadialDrawer：整理模式 —— 左键拖动重排，拖到 × 删除，Esc 退出");
      if (_overlay != null && !_overlay.IsDisposed) _overlay.RefreshVisual();
    }

    // 退出整理模式（Esc / ~ 短按）
    private void ExitEditMode()
    {
      _editMode = false;
      _editDragActive = false;
      _editDragGuid = Guid.Empty;
      _editDragName = null;
      _editOverDelete = false;
      // CancelStow also clears the drop target and redraws, removing any stow preview.
      CancelStow();          // 退出时收纳候选一起撤
      _dropSector = -1; _dropPos = -1;
      _hoverIndex = -1;
      if (_ghost != null && !_ghost.IsDisposed) _ghost.Hide();
      if (_overlay != null && !_overlay.IsDisposed) _overlay.RefreshVisual();
      if (_attachedCanvas != null && !_attachedCanvas.IsDisposed) _attachedCanvas.Invalidate();
    }

    // ===== 收纳（整理模式中拖动画布电池进抽屉）=====

    // 整理模式中左键按下画布电池：单组件拖动时登记收纳候选（GH 原生拖动照常进行）
    private void RegisterStowCandidate()
    {
      // Both the message filter and the poll can call this for the same press; the guard keeps the
      // first registration.
      if (_stowArmed) return;
      Guid proxyId; string name; IGH_DocumentObject hitObj;
      Point pt = CursorCanvasPoint();
      if (TryGetProxyAtCanvasPoint(pt, out proxyId, out name, out hitObj))
      {
        // Only single-component drags are stowed, because a stow removes exactly one object from
        // the canvas afterwards.
        if (IsSingleComponentDrag(hitObj))
        {
          _stowArmed = true; _stowProxyGuid = proxyId; _stowName = name; _stowObject = hitObj;   // _stowObject = 结算时移除的画布电池
          SetGhostIconFromObject(hitObj);                       // 图标快照 = 幽灵预览
          // SetGhostIconFromObject writes the shared _collectIcon slot; the reference is copied
          // here so the stow ghost has its own field.
          _stowIcon = _collectIcon;
          _dropSector = -1; _dropPos = -1;
          Log("收纳候选登记：" + name + "（编辑模式，拖入抽屉分区松手 = 移动收纳）");
          if (_overlay != null && !_overlay.IsDisposed) { _overlay.RefreshVisual(); }
        }
        else Log("收纳候选跳过：多选拖动（单组件限定）");
      }
      else Log("收纳候选未登记：光标处未命中电池（编辑模式）");
    }

    // 弹窗打开时左键按下画布电池：登记收集候选；未命中则关闭弹窗
    private void RegisterCollectCandidate()
    {
      // Same double-call guard as the stow candidate.
      if (_collectArmed) return;
      Guid proxyId; string name; IGH_DocumentObject hitObj;
      Point pt = CursorCanvasPoint();
      if (TryGetProxyAtCanvasPoint(pt, out proxyId, out name, out hitObj))
      {
        _collectArmed = true;
        _collectProxyGuid = proxyId;
        _collectName = name;
        SetGhostIconFromObject(hitObj);   // 收集候选图标（松手 = 复制添加）
        // —— 复位快照登记（仅单组件拖动）——
        if (IsSingleComponentDrag(hitObj)) RecordCollectSnapshot(hitObj);
        else _snapValid = false;
        Log("收集候选登记：" + name + "（拖动中长按 ~ 激活收集）");
      }
      else
      {
        // 未命中电池 → 关闭弹窗并重绘
        Cancel(true);
      }
    }

    // 空闲态左键按下：若命中单个画布电池则登记复位快照，否则快照失效
    private void RegisterCollectSnapshotAtCursor()
    {
      Point pt = CursorCanvasPoint();
      // A cursor off the canvas leaves the previous snapshot as it was.
      if (pt.X == int.MinValue) return;
      Guid proxyId; string name; IGH_DocumentObject hitObj;
      if (TryGetProxyAtCanvasPoint(pt, out proxyId, out name, out hitObj))
      { if (IsSingleComponentDrag(hitObj)) RecordCollectSnapshot(hitObj); else _snapValid = false; }
      else _snapValid = false;
    }

    // 单组件拖动判定：命中电池未选中 → 单独拖动；
    // 已选中时须全画布仅此一个选中对象，否则是多选整体拖动。
    private static bool IsSingleComponentDrag(IGH_DocumentObject hitObj)
    {
      try
      {
        if (hitObj == null || hitObj.Attributes == null) return false;
        // An unselected component under the cursor is dragged on its own.
        if (!hitObj.Attributes.Selected) return true;   // 未选中的电池被单独拖动
        GH_Canvas canvas = Instances.ActiveCanvas;
        if (canvas == null || canvas.IsDisposed || canvas.Document == null) return false;
        int total = 0;
        // A selected component is a single drag only when it is the sole selected object in the
        // document.
        foreach (IGH_DocumentObject x in canvas.Document.Objects)
        {
          IGH_Attributes ax = x.Attributes;
          if (ax != null && ax.Selected) total++;
        }
        return total == 1;
      }
      catch (Exception ex) { Log("单组件判定失败：" + ex.Message); return false; }
    }

    // 命中时立即抓取源电池图标快照，供幽灵预览使用
    private void SetGhostIconFromObject(IGH_DocumentObject obj)
    {
      if (_collectIcon != null) _collectIcon.Dispose();
      _collectIcon = null;
      if (obj == null) return;
      try
      {
        Bitmap bmp = obj.Icon_24x24;
        // The icon is cloned so the ghost keeps a bitmap of its own.
        _collectIcon = (bmp != null) ? (Bitmap)bmp.Clone() : null;
      }
      catch { _collectIcon = null; }
    }

    private void DrawGhostPreview(Graphics g, Bitmap icon)
    {
      // Needs a valid sector and slot; nothing is drawn while the cursor is over no target.
      if (_style == null || _sectorSizes == null) return;
      if (_dropSector < 0 || _dropSector >= _sectorSizes.Length) return;
      if (_dropPos < 0) return;
      try
      {
        // The slot position is asked for as if the sector already held one more item, so the
        // preview sits where the item would land after insertion.
        int newCap = _sectorSizes[_dropSector] + 1;
        PointF pos = _style.GetInsertionPoint(_dropSector, _dropPos, newCap, _anchor, _winSize);
        float sz = RadialMenuLayout.IconSize;
        RectangleF r = new RectangleF(pos.X - sz / 2f, pos.Y - sz / 2f, sz, sz);
        if (icon != null)
        {
          using (ImageAttributes ia = new ImageAttributes())
          {
            // The colour matrix keeps RGB and scales alpha to 0.55, drawing the icon
            // semi-transparent.
            ia.SetColorMatrix(new ColorMatrix(new float[][]
            {
              new float[]{1,0,0,0,0},
              new float[]{0,1,0,0,0},
              new float[]{0,0,1,0,0},
              new float[]{0,0,0,0.55f,0},
              new float[]{0,0,0,0,1}
            }));
            g.DrawImage(icon, Rectangle.Round(r), 0, 0, icon.Width, icon.Height, GraphicsUnit.Pixel, ia);
          }
        }
        else
        {
          // Without an icon a translucent grey disc is drawn in its place.
          using (SolidBrush br = new SolidBrush(Color.FromArgb(130, 122, 126, 132)))
            g.FillEllipse(br, r.X, r.Y, r.Width, r.Height);
        }
        using (Pen pn = new Pen(Color.FromArgb(180, 255, 255, 255), 1.5f))
        {
          pn.DashStyle = DashStyle.Dash;
          // A dashed outline 3 px outside the icon square marks the drop slot.
          g.DrawRectangle(pn, r.X - 3f, r.Y - 3f, r.Width + 6f, r.Height + 6f);
        }
      }
      catch (Exception ex) { Log("幽灵预览绘制失败：" + ex.Message); }
    }

    // ===== 收纳状态机（仅整理模式；Esc 退出 + 右键取消收纳）=====

    // 收纳拖动高亮：光标在弹窗上时由 DropTargetAt 求目标 (分区, 序号)，否则 -1
    private void UpdateStowHighlight()
    {
      // Same computation as UpdateCollectHighlight, driven from the stow branch of the poll.
      if (!_active || _overlay == null || _overlay.IsDisposed) return;
      if (_attachedCanvas == null || _attachedCanvas.IsDisposed || _style == null || _sectorSizes == null) return;
      Point p = _attachedCanvas.PointToClient(Cursor.Position);
      int sec = -1, pos = -1;
      if (CursorOverPopup())
      {
        _style.DropTargetAt(new PointF(p.X, p.Y), _sectorSizes, _anchor, _winSize, out sec, out pos);
      }
      if (sec != _dropSector || pos != _dropPos) { _dropSector = sec; _dropPos = pos; _overlay.RefreshVisual(); }
    }

    private void FinishStow()
    {
      // Fields are copied before CancelStow clears them.
      Guid proxyId = _stowProxyGuid;
      string name = _stowName;
      IGH_DocumentObject obj = _stowObject;
      int sector = _dropSector, pos = _dropPos;   // 目标分区 + 分区内序号
      CancelStow();                       // 结算前清理候选状态
      if (obj == null || proxyId == Guid.Empty) return;
      // Releasing outside the popup keeps Grasshopper's own drop, since the plug-in never
      // swallowed this drag.
      if (sector < 0)
      { Log("收纳取消（松手在弹窗外，GH 原生落点保持）"); return; }
      // 已收藏 → 移动位置；未收藏 → 添加；成功后从画布移除该电池
      bool ok; string outcome;
      // An already-favourited proxy is moved to the target slot instead of being added twice; if
      // the list update fails, the method returns before touching the canvas component.
      if (FavoritesContains(proxyId)) { outcome = MoveFavorite(proxyId, sector, pos, name, out ok); if (!ok) { RhinoApp.WriteLine("GH_RadialDrawer：" + outcome + "，画布电池保留"); Log("收纳结算（重排失败，画布电池保留）：" + outcome); return; } }
      else { outcome = InsertFavorite(sector, pos, proxyId, name, out ok); if (!ok) { RhinoApp.WriteLine("GH_RadialDrawer：" + outcome + "，画布电池保留"); Log("收纳结算（添加失败，画布电池保留）：" + outcome); return; } }
      string removeMsg;
      // The component is removed only after the list was saved; if removal fails, the list change
      // stays.
      if (TryRemoveCanvasObject(obj, out removeMsg))
      {
        RhinoApp.WriteLine("GH_RadialDrawer：" + outcome + "，画布电池已移除（Ctrl+Z 可撤销）");
        Log("收纳结算成功：" + outcome + " | " + removeMsg);
        // The popup is rebuilt in place so the new entry shows at once.
        RebuildMenu();                      // 重建弹窗反映新布局
        if (_attachedCanvas != null && !_attachedCanvas.IsDisposed) _attachedCanvas.Invalidate();
      } else { RhinoApp.WriteLine("GH_RadialDrawer：" + outcome + "；但" + removeMsg); Log("收纳结算（清单已加、删除画布电池失败）：" + removeMsg); }
    }

    // 从 GH 画布移除电池（先记录撤销事件，Ctrl+Z 可恢复）
    private static bool TryRemoveCanvasObject(IGH_DocumentObject obj, out string message)
    {
      message = null;
      try
      {
        GH_Canvas canvas = Instances.ActiveCanvas;
        if (canvas == null || canvas.IsDisposed || canvas.Document == null) { message = "画布不可用，未能移除画布电池"; return false; }
        GH_Document doc = canvas.Document;
        bool found = false;
        // Reference identity confirms the object is still in this canvas's document before
        // removal.
        for (int i = 0; i < doc.Objects.Count; i++) { if (object.ReferenceEquals(doc.Objects[i], obj)) { found = true; break; } }
        if (!found) { message = "该电池已不在画布文档中"; return false; }
        // The undo record is written before removal so Ctrl+Z can bring the component back.
        doc.UndoUtil.RecordRemoveObjectEvent("收纳电池进抽屉", obj);   // 记录撤销 → Ctrl+Z 恢复
        if (!doc.RemoveObject(obj, true)) { message = "画布移除未成功"; return false; }
        message = "已从画布移除";
        return true;
      }
      catch (Exception ex) { message = "移除失败 - " + ex.Message; return false; }
    }

    private void CancelStow()
    {
      // Resets the stow candidate and drop target, then redraws the popup when it exists.
      _stowArmed = false;
      _stowProxyGuid = Guid.Empty;
      _stowName = null;
      _stowObject = null;
      _stowIcon = null;
      _dropSector = -1; _dropPos = -1;
      if (_overlay != null && !_overlay.IsDisposed) _overlay.RefreshVisual();
    }

    // 常用清单是否已收藏此 Guid（读取失败按"未收藏"处理）
    private static bool FavoritesContains(Guid id)
    {
      // A read failure counts as not favourited, so FinishStow then attempts an insert.
      try { List<SectorEntry> saved = FavoritesConfig.LoadSectorEntries(); for (int i = 0; i < saved.Count; i++) if (saved[i].Id == id) return true; } catch { }
      return false;
    }

    // 记录复位快照：实例 Guid + 当前 Pivot，收集成功后据此归位
    private void RecordCollectSnapshot(IGH_DocumentObject obj)
    {
      // Cleared first, so any early return leaves the snapshot invalid rather than stale.
      _snapValid = false; _snapInstanceGuid = Guid.Empty; _snapPivot = PointF.Empty;
      if (obj == null || obj.Attributes == null) return;
      // Only a GH_DocumentObject supplies the InstanceGuid used for the later lookup; other kinds
      // leave the snapshot invalid.
      GH_DocumentObject docObj = obj as GH_DocumentObject;
      if (docObj == null) return;
      try { _snapInstanceGuid = docObj.InstanceGuid; _snapPivot = obj.Attributes.Pivot; _snapValid = true; Log("复位快照登记：" + docObj.Name + " Pivot=" + _snapPivot.ToString()); }
      catch (Exception ex) { Log("复位快照失败：" + ex.Message); }
    }

    // WM_LBUTTONDOWN 消息级处理：返回 true 吃掉本次点击，false 交给 GH 原生处理
    private bool HandleLeftButton()
    {
      // Returning true makes the filter swallow the button-down so the canvas never sees it; the
      // checks follow the poll's priority order.
      if (_dragEntry != null) { if (!_prevLDown) DropAtCursor(); return true; }
      if (_collectActive) return true;
      if (_stowArmed) return true;   // 收纳候选拖动中吃掉
      if (_editDragActive) return true;          // 重排拖动中吃掉
      if (_active)
      {
        if (_editMode)
        {
          // Popup clicks in organise mode are swallowed here; the reorder itself starts from the
          // poll's left-press edge.
          if (CursorOverPopup()) return true;   // 整理模式点弹窗：吃掉
          RegisterStowCandidate();              // 整理模式中点画布电池则登记收纳候选
          // Returning false lets Grasshopper start its own drag of the component, which the stow
          // branch then watches.
          return false;
        }
        if (CursorOverPopup()) { HandleMenuAction(); return true; }
        RegisterCollectCandidate();
        // With a candidate registered the click passes through so Grasshopper drags the component;
        // with none, RegisterCollectCandidate has already closed the popup and the click is
        // swallowed.
        return !_collectArmed;   // 已登记收集候选时放行给 GH 原生拖动，否则吃掉本次点击
      }
      // 空闲态左键：只登记复位快照，不拦截
      RegisterCollectSnapshotAtCursor();
      return false;
    }

    private bool HandleRightButton()
    {
      // Right clicks are swallowed only when they cancel something.
      if (_dragEntry != null) { CancelDrag(); return true; }    // 拖动取消
      if (_active) { Cancel(true); return true; }                // 弹窗取消
      return false;
    }
    // 弹窗绘制入口：按当前样式绘制菜单（未激活时不绘制）
    internal void RenderOverlay(Graphics g)
    {
      // Draws nothing until all layout data is in place.
      if (!_active || _style == null || _items == null || _itemPoints == null) return;
      // Layout stays in canvas client coordinates, so the graphics origin is shifted by the window
      // origin instead of converting every point.
      g.TranslateTransform(-_winOrigin.X, -_winOrigin.Y);   // 画布坐标 → 窗口本地坐标
      if (_editMode)
      {
        // In organise mode the style also gets the delete-zone hover and, while a stow is armed, a
        // hint text.
        _style.RenderEdit(g, _items, _sectorSizes, _itemPoints, _hoverIndex, _dropSector, _editOverDelete, _anchor, _winSize,
          _stowArmed ? "移动电池到抽屉：拖到分区后松手" : null);
      }
      else { _style.Render(g, _items, _sectorSizes, _itemPoints, _hoverIndex, _dropSector, _anchor, _winSize); }
      // The preview uses the collect icon while collecting and the stow icon while a stow is
      // armed.
      Bitmap ghostIcon = _collectActive ? _collectIcon : (_stowArmed ? _stowIcon : null);
      if (ghostIcon != null && _dropSector >= 0 && CursorOverPopup()) { DrawGhostPreview(g, ghostIcon); }
      if (_collectActive) MenuPaint.DrawHintChip(g, "复制电池进抽屉：拖到分区后松开左键", new PointF(_winOrigin.X + 6f, _winOrigin.Y + _winSize.Height - 24f));
      // Reset so later drawing on the same Graphics is not offset.
      g.ResetTransform();
    }

    // 菜单项命中检测（交给 style.HitTest）
    private int HitTest(Point p)
    {
      if (_style == null || _itemPoints == null || _sectorSizes == null) return -1;
      // -1 when layout is missing; otherwise the style's index into _items.
      return _style.HitTest(new PointF(p.X, p.Y), _sectorSizes, _itemPoints, _anchor, _winSize);
    }

    // === 整理模式重排拖动 ===

    private void HandleEditMouseDown()
    {
      // A reorder starts only when the press hit an item; FinishEditDrag settles it on left
      // release.
      if (!_editMode || _hoverIndex < 0 || _items == null || _hoverIndex >= _items.Count) return;
      FavoriteEntry it = _items[_hoverIndex];
      _editDragGuid = it.Guid;
      _editDragName = it.Name;
      _editDragActive = true;
      _editOverDelete = false;
      _dropSector = -1; _dropPos = -1;
      if (_ghost == null || _ghost.IsDisposed) _ghost = new DragGhostForm();
      _ghost.SetIcon(it.Icon);
      _ghost.Follow(Cursor.Position);
      _ghost.Show();
      _ghost.RefreshVisual();
      Log("整理模式：开始重排拖动 " + it.Name);
    }

    private void CancelEditDrag()
    {
      // FinishEditDrag calls this after copying the drag fields, so the state is cleared on every
      // outcome.
      _editDragActive = false;
      _editDragGuid = Guid.Empty;
      _editDragName = null;
      _editOverDelete = false;
      _dropSector = -1; _dropPos = -1;
      if (_ghost != null && !_ghost.IsDisposed) _ghost.Hide();
      if (_overlay != null && !_overlay.IsDisposed) _overlay.RefreshVisual();
      Log("整理模式：重排取消");
    }

    // 重排拖动高亮轮询：删除区优先；否则光标在弹窗上时由 DropTargetAt 求目标 (分区, 序号)
    private void UpdateEditHighlight()
    {
      if (!_active || _overlay == null || _overlay.IsDisposed) return;
      if (_attachedCanvas == null || _attachedCanvas.IsDisposed || _style == null || _sectorSizes == null) return;
      Point p = _attachedCanvas.PointToClient(Cursor.Position);
      PointF pf = new PointF(p.X, p.Y);
      // The delete zone is checked first and, when hit, suppresses the sector target, so a release
      // there always deletes.
      bool overDel = CursorOverDeleteZone(pf);
      int sec = -1, pos = -1;
      if (!overDel && CursorOverPopup())
      {
        _style.DropTargetAt(pf, _sectorSizes, _anchor, _winSize, out sec, out pos);
      }
      if (sec != _dropSector || pos != _dropPos || overDel != _editOverDelete)
      { _dropSector = sec; _dropPos = pos; _editOverDelete = overDel; _overlay.RefreshVisual(); }
    }

    private bool CursorOverDeleteZone(PointF canvasPt)
    {
      if (!_active || _style == null || !_editMode) return false;
      // The style places the delete zone relative to the current anchor; outside organise mode it
      // never matches.
      return _style.DeleteZoneRect(_anchor, _winSize).Contains(canvasPt.X, canvasPt.Y);
    }

    // 重排拖放结算：删除区 = 移除；分区内 = 移动；弹窗外 = 取消。有改动时重建弹窗。
    private void FinishEditDrag()
    {
      // Copied before CancelEditDrag resets them.
      Guid guid = _editDragGuid;
      string name = _editDragName;
      bool overDel = _editOverDelete;
      int sec = _dropSector;
      int pos = _dropPos;   // 目标 (分区, 序号)
      CancelEditDrag();
      if (guid == Guid.Empty) return;
      bool changed = false;
      string outcome;
      if (overDel) outcome = RemoveFavorite(guid, name, out changed);
      else if (sec >= 0) outcome = MoveFavorite(guid, sec, pos, name, out changed);
      else { Log("整理模式：松手在弹窗外，重排取消"); return; }
      RhinoApp.WriteLine("GH_RadialDrawer：" + outcome);
      Log("整理模式结算：" + outcome);
      // Only a real change rebuilds the popup.
      if (changed) RebuildMenu();   // 重建弹窗反映新布局（_sectorSizes 由 Resolve 重算）
    }

    // 重新构建弹窗内容
    private void RebuildMenu()
    {
      // With no open popup or style there is nothing to rebuild, so it closes instead.
      if (!_active || _attachedCanvas == null || _attachedCanvas.IsDisposed || _style == null) { Cancel(true); return; }
      int[] secs;
      List<FavoriteEntry> items = FavoritesConfig.Resolve(out secs);
      if (items.Count == 0) { Log("重建弹窗失败：清单为空"); Cancel(true); return; }
      _items = items;
      _sectorSizes = secs;
      _winSize = _style.GetWindowSize(_items, _sectorSizes);
      var off = _style.GetAnchorOffset(_winSize);
      // The old anchor is reused and clamped again for the new window size, so the popup stays in
      // place while it grows or shrinks.
      _anchor = ClampWindowAnchor(Point.Round(_anchor), _attachedCanvas.ClientRectangle.Size, _winSize, off);   // 锚点沿用原位置 + 防出屏
      _itemPoints = _style.ComputePoints(_items, _sectorSizes, _anchor, _winSize);
      _winOrigin = new PointF(_anchor.X + off.X, _anchor.Y + off.Y);
      _hoverIndex = -1;
      _overlay.AnchorTo(_attachedCanvas.PointToScreen(Point.Round(_winOrigin)),
        (int)Math.Ceiling(_winSize.Width), (int)Math.Ceiling(_winSize.Height));
      _overlay.RefreshVisual();
      Log("弹窗内容已重建：" + _items.Count + " 项，窗口 " + (int)_winSize.Width + "x" + (int)_winSize.Height);
    }

    // 从常用清单移除（至少保留一个）
    private static string RemoveFavorite(Guid id, string name, out bool changed)
    {
      changed = false;
      try
      {
        List<SectorEntry> saved = FavoritesConfig.LoadSectorEntries();
        // Refuses when one entry or fewer remain, so this method never empties the saved list.
        if (saved.Count <= 1) return "至少保留一个电池，无法移除「" + name + "」";
        List<SectorEntry> kept = new List<SectorEntry>();
        bool removed = false;
        // Only the first entry with the id is dropped.
        foreach (SectorEntry entry in saved) { if (!removed && entry.Id == id) { removed = true; } else { kept.Add(entry); } }
        if (!removed) return "「" + name + "」不在常用清单中";
        FavoritesConfig.SaveFavorites(kept);
        changed = true;
        return "已从常用清单移除：「" + name + "」";
      }
      catch (Exception ex) { return "移除失败：" + ex.Message; }
    }

    // 重排：把已收藏电池移到 (sector, pos)；跨分区时先检查目标分区容量。
    private static string MoveFavorite(Guid id, int sector, int pos, string name, out bool changed)
    {
      changed = false;
      try
      {
        List<SectorEntry> saved = FavoritesConfig.LoadSectorEntries();
        int srcIdx = -1, srcSec = -1;
        for (int i = 0; i < saved.Count; i++) { if (saved[i].Id == id) { srcIdx = i; srcSec = saved[i].Sector; break; } }
        if (srcIdx < 0) return "「" + name + "」不在常用清单中";
        // Capacity is checked only across sectors; a move within one sector never changes its
        // count.
        if (srcSec != sector)
        {
          int cap = MenuStyles.CurrentKind == MenuStyleKind.Radial ? RadialMenuLayout.SectorTotalCapacity() : 24;
          int inSector = 0;
          foreach (SectorEntry entry in saved) if (entry.Sector == sector) inSector++;
          if (inSector >= cap) return "分区 " + sector + " 已满（" + cap + " 个），未能移动「" + name + "」";
        }
        // Removing before finding the insert index means pos counts the sector's other entries;
        // moving B in sector 1 [B,C,D] to pos 2 gives [C,D,B].
        saved.RemoveAt(srcIdx);   // 先移除再按目标序号重插
        List<SectorEntry> ordered = saved.OrderBy(x => x.Sector).ToList();
        int insertIdx = ordered.Count; int ordinal = 0;   // 未找到位置 → 插到末尾
        for (int i = 0; i < ordered.Count; i++)
        {
          if (ordered[i].Sector >= sector)
          {
            if (ordered[i].Sector > sector) { insertIdx = i; break; }
            if (ordinal >= pos) { insertIdx = i; break; }
            ordinal++;
          }
        }
        ordered.Insert(insertIdx, new SectorEntry { Sector = sector, Id = id });
        FavoritesConfig.SaveFavorites(ordered);
        changed = true;
        return "已移动：「" + name + "」→ 分区 " + sector + " 第 " + (pos + 1) + " 位";
      }
      catch (Exception ex) { return "移动失败：" + ex.Message; }
    }

    /// <summary>
    /// Runs for messages on this thread before they reach their window; returning true discards the
    /// message.
    /// </summary>
    private class TriggerMessageFilter : IMessageFilter
    {
      private const int WM_LBUTTONDOWN = 0x201;
      private const int WM_RBUTTONDOWN = 0x204;
      public bool PreFilterMessage(ref Message m)
      {
        // Only button-down messages are inspected; releases reach Grasshopper untouched and are
        // picked up by the poll.
        if (m.Msg == WM_LBUTTONDOWN) { return RadialMenuController.Instance.HandleLeftButton(); }
        if (m.Msg == WM_RBUTTONDOWN) { return RadialMenuController.Instance.HandleRightButton(); }
        return false;
      }
    }
  }
}
