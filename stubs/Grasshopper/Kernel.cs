/*
 * STAND-IN, not Grasshopper: the document, object, proxy and component-server types that
 * GHRadialDrawer calls, written from its calls so that the plug-in runs here without Rhino. Proxies
 * make objects of their own type, the document keeps its objects and undo records, and attributes
 * keep a pivot with a box around it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;

namespace Grasshopper
{
    /// <summary>Process-wide Grasshopper state; the host sets the editor and the active canvas.</summary>
    public static class Instances
    {
        private static readonly GH_ComponentServer _server = new GH_ComponentServer();
        public static GH_ComponentServer ComponentServer { get { return _server; } }
        public static GH_Canvas ActiveCanvas { get; set; }
        public static Form DocumentEditor { get; set; }
    }
}

namespace Grasshopper.Kernel
{
    public enum GH_ObjectType { CompiledObject, UserObject }

    public class GH_InstanceDescription
    {
        public string Name { get; set; }
    }

    public interface IGH_ObjectProxy
    {
        Guid Guid { get; }
        GH_InstanceDescription Desc { get; }
        Bitmap Icon { get; }
        GH_ObjectType Kind { get; }
        bool Obsolete { get; }
        Type Type { get; }
    }

    /// <summary>Proxy of one object type: its description and icon come from a sample instance.</summary>
    public class GH_ObjectProxy : IGH_ObjectProxy
    {
        public GH_ObjectProxy(Type type, Guid id, bool obsolete, GH_ObjectType kind)
        {
            var sample = (IGH_DocumentObject)Activator.CreateInstance(type);
            Type = type;
            Guid = id;
            Obsolete = obsolete;
            Kind = kind;
            Desc = new GH_InstanceDescription { Name = sample.Name };
            Icon = sample.Icon_24x24;
        }

        public Guid Guid { get; private set; }
        public GH_InstanceDescription Desc { get; private set; }
        public Bitmap Icon { get; private set; }
        public GH_ObjectType Kind { get; private set; }
        public bool Obsolete { get; private set; }
        public Type Type { get; private set; }
    }

    public class GH_ComponentServer
    {
        private readonly List<IGH_ObjectProxy> _proxies = new List<IGH_ObjectProxy>();
        public IList<IGH_ObjectProxy> ObjectProxies { get { return _proxies; } }

        /// <summary>A new object of the proxy's type, or null when no proxy has that id.</summary>
        public IGH_DocumentObject EmitObject(Guid id)
        {
            IGH_ObjectProxy proxy = _proxies.Find(p => p.Guid == id);
            return proxy == null ? null : (IGH_DocumentObject)Activator.CreateInstance(proxy.Type);
        }
    }

    public interface IGH_Attributes
    {
        PointF Pivot { get; set; }
        RectangleF Bounds { get; }
        bool Selected { get; set; }
        void ExpireLayout();
    }

    /// <summary>Box of fixed height round the pivot, as wide as the icon and name need.</summary>
    public class GH_Attributes : IGH_Attributes
    {
        private readonly IGH_DocumentObject _owner;
        private RectangleF _bounds;
        private bool _expired = true;

        public GH_Attributes(IGH_DocumentObject owner) { _owner = owner; }

        public PointF Pivot { get; set; }
        public bool Selected { get; set; }

        public RectangleF Bounds
        {
            get
            {
                if (_expired)
                {
                    float width = 40f + TextRenderer.MeasureText(_owner.Name, Control.DefaultFont).Width;
                    _bounds = new RectangleF(Pivot.X - width / 2f, Pivot.Y - 16f, width, 32f);
                    _expired = false;
                }
                return _bounds;
            }
        }

        public void ExpireLayout() { _expired = true; }
    }

    public interface IGH_DocumentObject
    {
        Guid InstanceGuid { get; }
        string Name { get; }
        IGH_Attributes Attributes { get; }
        void CreateAttributes();
        Bitmap Icon_24x24 { get; }
    }

    public interface IGH_Component : IGH_DocumentObject { }

    public interface IGH_Param : IGH_DocumentObject { }

    public abstract class GH_DocumentObject : IGH_DocumentObject
    {
        private readonly Guid _instanceGuid = Guid.NewGuid();

        protected GH_DocumentObject(string name) { Name = name; }

        public Guid InstanceGuid { get { return _instanceGuid; } }
        public string Name { get; private set; }
        public IGH_Attributes Attributes { get; private set; }
        public void CreateAttributes() { Attributes = new GH_Attributes(this); }
        public Bitmap Icon_24x24 { get { return Rhino.UI.IconPainter.Letters(Name); } }
    }

    /// <summary>Undo records kept in the order they were made.</summary>
    public class GH_UndoUtil
    {
        public readonly List<string> Records = new List<string>();

        public void RecordPivotEvent(string name, IGH_DocumentObject obj)
        {
            Records.Add(name + ": " + obj.InstanceGuid + " pivot " + obj.Attributes.Pivot);
        }

        public void RecordRemoveObjectEvent(string name, IGH_DocumentObject obj)
        {
            Records.Add(name + ": " + obj.InstanceGuid + " removed");
        }
    }

    public class GH_Document
    {
        public readonly List<IGH_DocumentObject> Objects = new List<IGH_DocumentObject>();
        public readonly GH_UndoUtil UndoUtil = new GH_UndoUtil();

        /// <summary>Raised when a solution ends; the canvas repaints then.</summary>
        public event EventHandler SolutionEnd;

        public bool AddObject(IGH_DocumentObject obj, bool update, int index)
        {
            if (obj.Attributes == null) obj.CreateAttributes();
            Objects.Insert(Math.Max(0, Math.Min(index, Objects.Count)), obj);
            return true;
        }

        public bool RemoveObject(IGH_DocumentObject obj, bool update)
        {
            return Objects.Remove(obj);
        }

        /// <summary>The objects here have nothing to compute, so a solution only ends.</summary>
        public void NewSolution(bool expireAllObjects)
        {
            if (SolutionEnd != null) SolutionEnd(this, EventArgs.Empty);
        }
    }

    /// <summary>Loaded plug-ins describe themselves through a subclass of this.</summary>
    public abstract class GH_AssemblyInfo
    {
        public virtual string Name { get { return null; } }
        public virtual string Description { get { return null; } }
        public virtual Guid Id { get { return Guid.Empty; } }
        public virtual string AuthorName { get { return null; } }
        public virtual Bitmap Icon { get { return null; } }
    }
}

namespace Grasshopper.Kernel.Special
{
    /// <summary>An object made from a cluster definition, which DocumentId names.</summary>
    public class GH_Cluster : GH_DocumentObject
    {
        public GH_Cluster(string name, Guid documentId) : base(name) { DocumentId = documentId; }
        public Guid DocumentId { get; private set; }
    }
}
