/*
 * Runs the plug-in as the host example does, in-process on one UI thread under the X display:
 * registers the built-in components, constructs RadialDrawerInfo and shows the editor. Tests drive
 * it with xdotool as a user would and pump the message loop between steps. Per-user files go to a
 * temporary XDG_CONFIG_HOME.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using GHRadialDrawer;
using Grasshopper;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GHRadialDrawer.Tests
{
    internal static class Harness
    {
        private static readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
        public static Form Editor;

        static Harness()
        {
            string home = Path.Combine(Path.GetTempPath(), "ghrd-tests-" + Process.GetCurrentProcess().Id);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
            var thread = new Thread(() => { foreach (Action a in _queue.GetConsumingEnumerable()) a(); }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        private static void Boot()
        {
            Pump(100);   // gives this thread its message queue, which the Idle timer needs
            GHHost.Program.RegisterBuiltIns();
            new RadialDrawerInfo();
            Editor = GHHost.Program.OpenEditor();
            Editor.Show();
            Pump(500);
        }

        public static GH_Canvas Canvas { get { return Instances.ActiveCanvas; } }
        public static GH_Document Doc { get { return Canvas.Document; } }
        public static string Favorites { get { return FavoritesConfig.FavoritesFile; } }

        /// <summary>Runs a test body on the UI thread, starting from no files, no objects and no popup.</summary>
        public static void Run(Action body)
        {
            Exception error = null;
            var done = new ManualResetEventSlim();
            _queue.Add(() =>
            {
                try { if (Editor == null) Boot(); body(); } catch (Exception ex) { error = ex; }
                done.Set();
            });
            done.Wait();
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        public static void Fresh(params string[] favoriteLines)
        {
            Key("Escape");
            Key("Escape");
            Directory.CreateDirectory(FavoritesConfig.ConfigDir);
            File.Delete(FavoritesConfig.SettingsFile);
            File.Delete(Favorites);
            if (favoriteLines.Length > 0) File.WriteAllLines(Favorites, favoriteLines);
            MenuStyles.Load();
            Doc.Objects.Clear();
            Canvas.Invalidate();
            Pump(100);
        }

        public static void Pump(int ms)
        {
            var watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(5); }
        }

        /// <summary>One xdotool command, then the events it caused are handled.</summary>
        public static void Xdo(string args)
        {
            using (Process p = Process.Start(new ProcessStartInfo("xdotool", args) { UseShellExecute = false }))
                p.WaitForExit();
            Pump(150);
        }

        /// <summary>A key pressed long enough for the poll to see it, as a user's press is.</summary>
        public static void Key(string key)
        {
            Xdo("keydown " + key);
            Xdo("keyup " + key);
        }

        public static Point Screen(PointF canvasPoint)
        {
            return Canvas.PointToScreen(Point.Round(canvasPoint));
        }

        public static void MoveTo(PointF canvasPoint)
        {
            Point s = Screen(canvasPoint);
            Xdo("mousemove " + s.X + " " + s.Y);
        }

        /// <summary>Opens the drawer with ~ at a canvas point.</summary>
        public static void OpenAt(PointF canvasPoint)
        {
            MoveTo(canvasPoint);
            Key("grave");
        }

        /// <summary>A left-button drag in steps, so the canvas and the poll see the moves.</summary>
        public static void DragTo(PointF canvasPoint)
        {
            Xdo("mousedown 1");
            Point from = Cursor.Position, to = Screen(canvasPoint);
            for (int i = 1; i <= 4; i++)
                Xdo("mousemove " + (from.X + (to.X - from.X) * i / 4) + " " + (from.Y + (to.Y - from.Y) * i / 4));
        }

        public static T Field<T>(string name)
        {
            FieldInfo f = typeof(RadialMenuController).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);
            return (T)f.GetValue(RadialMenuController.Instance);
        }

        /// <summary>Canvas point of the drawer's item with that name.</summary>
        public static PointF Item(string name)
        {
            var items = Field<System.Collections.Generic.List<FavoriteEntry>>("_items");
            return Field<PointF[]>("_itemPoints")[items.FindIndex(e => e.Name == name)];
        }

        public static PointF Anchor { get { return Field<PointF>("_anchor"); } }

        public static bool PopupShown { get { return Application.OpenForms.OfType<OverlayForm>().Any(f => f.Visible); } }

        public static string[] SavedLines()
        {
            return File.ReadAllLines(Favorites).Where(l => !l.StartsWith("#")).ToArray();
        }

        public static IGH_DocumentObject AddToCanvas(Guid proxyId, PointF pivot)
        {
            IGH_DocumentObject obj = Instances.ComponentServer.EmitObject(proxyId);
            obj.CreateAttributes();
            obj.Attributes.Pivot = pivot;
            Doc.AddObject(obj, true, int.MaxValue);
            Canvas.Invalidate();
            Pump(100);
            return obj;
        }

        public static Guid Id(string name)
        {
            return Instances.ComponentServer.ObjectProxies.First(p => p.Desc.Name == name && !p.Obsolete).Guid;
        }
    }
}
