/*
 * The plug-in's entry: Grasshopper constructs RadialDrawerInfo when it loads the .gha, and the
 * constructor starts the drawer's controller, adds the favourites dialog to the editor's main menu
 * once the editor exists, and stops the controller when the host closes. The icon is drawn in code
 * (GHRadialDrawer.Icons).
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.Kernel;
using Rhino;
using GHRadialDrawer.Icons;

namespace GHRadialDrawer
{
    public class RadialDrawerInfo : GH_AssemblyInfo
    {
        public RadialDrawerInfo()
        {
            RadialMenuController.Instance.Start();
            RhinoApp.Idle += AddMenuEntry;
            RhinoApp.Closing += delegate { RadialMenuController.Instance.Stop(); };
        }

        public override string Name { get { return "GH_RadialDrawer"; } }
        public override string Description { get { return "常用电池抽屉：画布上按 ~ 弹出常用电池（圆环形 / 列表形），放置、收集与整理电池"; } }
        public override Guid Id { get { return new Guid("f33ca55c-bf47-46fa-9843-6bc172dcde1e"); } }
        public override string AuthorName { get { return "张三"; } }
        public override Bitmap Icon { get { return PluginIcon.Create(); } }

        // 编辑器窗口出现后，在主菜单加一项打开常用清单配置
        private static void AddMenuEntry(object sender, EventArgs e)
        {
            Form editor = Instances.DocumentEditor;
            if (editor == null || editor.MainMenuStrip == null) return;
            RhinoApp.Idle -= AddMenuEntry;
            ToolStripMenuItem item = new ToolStripMenuItem("常用电池抽屉…", PluginIcon.Create());
            item.Click += delegate { FavoritesConfigForm.ShowConfigDialog(); };
            editor.MainMenuStrip.Items.Add(item);
            RadialMenuController.Log("编辑器主菜单已添加配置入口");
        }
    }
}

namespace GHRadialDrawer.Icons
{
    // 插件图标：八个扇区围着中心圆（24×24）
    internal static class PluginIcon
    {
        public static Bitmap Create()
        {
            Bitmap bmp = new Bitmap(24, 24);
            using (Graphics g = Graphics.FromImage(bmp))
            using (SolidBrush wedge = new SolidBrush(Color.FromArgb(70, 120, 190)))
            using (Pen gap = new Pen(Color.White, 1.5f))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.FillEllipse(wedge, 1, 1, 22, 22);
                for (int s = 0; s < RadialMenuLayout.SectorCount; s++)
                {
                    double a = RadialMenuLayout.SectorEdgeAngle(s) * Math.PI / 180.0;
                    g.DrawLine(gap, 12f, 12f, 12f + 11f * (float)Math.Cos(a), 12f + 11f * (float)Math.Sin(a));
                }
                g.FillEllipse(Brushes.White, 7, 7, 10, 10);
            }
            return bmp;
        }
    }
}
