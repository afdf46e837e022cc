/*
 * STAND-IN host example, not Grasshopper: does Grasshopper's part for GHRadialDrawer and no more.
 * It registers a few built-in components (the default favourites' names, an obsolete twin of
 * Move and one cluster), loads each .gha named on the command line by constructing its
 * GH_AssemblyInfo classes, and opens the editor window with a canvas on a new document.
 * RhinoApp.Idle is raised while the editor's message loop runs.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Rhino;

namespace GHHost
{
    public static class Program
    {
        public static readonly Guid ClusterId = new Guid("4799a907-576d-4fd9-98a6-edda2a86bf6c");

        [STAThread]
        public static void Main(string[] args)
        {
            RegisterBuiltIns();
            foreach (string path in args) LoadPlugin(path);
            Application.Run(OpenEditor());
        }

        public static void RegisterBuiltIns()
        {
            Add(typeof(PanelParam), "e1a3c25a-df14-443d-860c-fe4fd16b6a04");
            Add(typeof(NumberSlider), "2304ee4f-568f-44ab-83df-bbd47177feea");
            Add(typeof(BooleanToggle), "bee7cbfb-eb30-4f77-9d3c-562236efc758");
            Add(typeof(ConstructPoint), "47c140d2-64b3-4418-b10c-726b93966f21");
            Add(typeof(VectorParam), "d679459b-2992-4c55-aef6-d7df5fa2ca0f");
            Add(typeof(Move), "c647fed3-4f01-4e50-ab90-9adc221f671f");
            Add(typeof(Rotate), "aa984a04-61bd-4227-a670-4fe5e1f5c142");
            Add(typeof(Scale), "0d34ad58-71e5-4220-b739-9a79b0b26fab");
            Add(typeof(Mirror), "cf49b0cb-abb6-49f8-869d-abef53e84d96");
            Add(typeof(Series), "685b6b40-f3b5-4fb4-a5ed-03b2a22d3f75");
            Add(typeof(Range), "63c4300d-d42d-4af7-85b5-f8bb91bba60c");
            Add(typeof(ListItem), "c5bdaff9-e744-4a5d-bf23-3f1c74c4f36f");
            Add(typeof(ListLength), "ad36e343-7521-413f-a981-23f7e792ae0f");
            Add(typeof(Weave), "89810122-cc2a-48a1-94be-ba7262412a22");
            Instances.ComponentServer.ObjectProxies.Add(
                new GH_ObjectProxy(typeof(MoveOld), new Guid("934f9701-8d5c-4cc8-86c5-bf1e25b8c820"), true, GH_ObjectType.CompiledObject));
            Instances.ComponentServer.ObjectProxies.Add(
                new GH_ObjectProxy(typeof(PipeCluster), ClusterId, false, GH_ObjectType.UserObject));
        }

        private static void Add(Type type, string id)
        {
            Instances.ComponentServer.ObjectProxies.Add(new GH_ObjectProxy(type, new Guid(id), false, GH_ObjectType.CompiledObject));
        }

        /// <summary>Loads a plug-in as Grasshopper does: constructs each of its GH_AssemblyInfo classes.</summary>
        public static void LoadPlugin(string path)
        {
            Assembly assembly = Assembly.LoadFrom(path);
            foreach (Type type in assembly.GetTypes())
            {
                // Only the GH_AssemblyInfo classes are constructed, and none of the plug-in's
                // component types become proxies. Grasshopper, by contrast, registers a loaded
                // .gha's public document-object classes with the component server.
                if (type.IsAbstract || !typeof(GH_AssemblyInfo).IsAssignableFrom(type)) continue;
                var info = (GH_AssemblyInfo)Activator.CreateInstance(type);
                RhinoApp.WriteLine("Loaded " + info.Name + " {" + info.Id + "} by " + info.AuthorName + ": " + info.Description);
            }
        }

        /// <summary>The editor window: a main menu and a canvas on a new document.</summary>
        public static Form OpenEditor()
        {
            var editor = new Form
            {
                Text = "Grasshopper - unnamed",
                StartPosition = FormStartPosition.Manual,
                Location = new Point(0, 0),
                Size = new Size(1000, 700),
            };
            var canvas = new GH_Canvas { Dock = DockStyle.Fill, Document = new GH_Document() };
            editor.MainMenuStrip = new MenuStrip();
            editor.Controls.Add(canvas);
            editor.Controls.Add(editor.MainMenuStrip);
            Instances.DocumentEditor = editor;
            Instances.ActiveCanvas = canvas;
            return editor;
        }
    }

    public abstract class Component : GH_DocumentObject, IGH_Component
    {
        protected Component(string name) : base(name) { }
    }

    public abstract class Param : GH_DocumentObject, IGH_Param
    {
        protected Param(string name) : base(name) { }
    }

    public sealed class PanelParam : Param { public PanelParam() : base("Panel") { } }
    public sealed class NumberSlider : Param { public NumberSlider() : base("Number Slider") { } }
    public sealed class BooleanToggle : Param { public BooleanToggle() : base("Boolean Toggle") { } }
    public sealed class VectorParam : Param { public VectorParam() : base("Vector") { } }
    public sealed class ConstructPoint : Component { public ConstructPoint() : base("Construct Point") { } }
    public sealed class Move : Component { public Move() : base("Move") { } }
    public sealed class MoveOld : Component { public MoveOld() : base("Move") { } }
    public sealed class Rotate : Component { public Rotate() : base("Rotate") { } }
    public sealed class Scale : Component { public Scale() : base("Scale") { } }
    public sealed class Mirror : Component { public Mirror() : base("Mirror") { } }
    public sealed class Series : Component { public Series() : base("Series") { } }
    public sealed class Range : Component { public Range() : base("Range") { } }
    public sealed class ListItem : Component { public ListItem() : base("List Item") { } }
    public sealed class ListLength : Component { public ListLength() : base("List Length") { } }
    public sealed class Weave : Component { public Weave() : base("Weave") { } }
    public sealed class PipeCluster : GH_Cluster { public PipeCluster() : base("Pipe Cluster", Program.ClusterId) { } }
}
