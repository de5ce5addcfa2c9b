/*
 * Stand-in for Revit's API (Autodesk.Revit.DB and ApplicationServices), not Revit. It holds only
 * the members that the add-in calls, doing plain in-memory work on a model that the stand-in host
 * builds; members marked "host side" are not Revit's and are used by the host alone.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Autodesk.Revit
{
    // Host side: every change that a user would see in Revit is printed on the host's console.
    internal static class Screen
    {
        internal static void Show(string what)
        {
            Console.WriteLine("[Revit] " + what);
        }
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public class Application
    {
        internal Application(IList<Autodesk.Revit.DB.Document> documents) { Documents = documents; }

        public IList<Autodesk.Revit.DB.Document> Documents { get; private set; }
    }
}

namespace Autodesk.Revit.DB
{
    public class ElementId
    {
        public ElementId(long id) { Value = id; }

        public long Value { get; private set; }

        public static bool operator ==(ElementId a, ElementId b) { return Equals(a, b); }
        public static bool operator !=(ElementId a, ElementId b) { return !Equals(a, b); }
        public override bool Equals(object obj)
        {
            ElementId other = obj as ElementId;
            return !ReferenceEquals(other, null) && other.Value == Value;
        }
        public override int GetHashCode() { return Value.GetHashCode(); }
        public override string ToString() { return Value.ToString(CultureInfo.InvariantCulture); }
    }

    public class Element
    {
        private readonly BoundingBoxXYZ _box;

        internal Element(long id, string name, BoundingBoxXYZ box)
        {
            Id = new ElementId(id);
            Name = name;
            _box = box;
        }

        public ElementId Id { get; private set; }
        public virtual string Name { get; set; }
        internal Document Document { get; set; }

        // Revit's indexed property BoundingBox[view]: the model box for null, none in a view that
        // does not show the element.
        public BoundingBoxXYZ get_BoundingBox(View view)
        {
            if (view != null && !view.Shows(Id)) return null;
            return _box;
        }
    }

    public class ElementType : Element
    {
        internal ElementType(int id, string name) : base(id, name, null) { }
    }

    public enum ViewFamily { FloorPlan, ThreeDimensional }

    public class ViewFamilyType : ElementType
    {
        internal ViewFamilyType(int id, string name, ViewFamily family) : base(id, name) { ViewFamily = family; }

        public ViewFamily ViewFamily { get; private set; }
    }

    public class RevitLinkInstance : Element
    {
        private readonly Document _linked;

        internal RevitLinkInstance(int id, Document linked) : base(id, linked.Title, null) { _linked = linked; }

        public Document GetLinkDocument() { return _linked; }
    }

    public class Document
    {
        private readonly SortedDictionary<long, Element> _elements = new SortedDictionary<long, Element>();

        internal Document(string title, bool isFamilyDocument)
        {
            Title = title;
            IsFamilyDocument = isFamilyDocument;
        }

        public string Title { get; private set; }
        public bool IsFamilyDocument { get; private set; }
        public View ActiveView { get; internal set; }
        public ProjectLocation ActiveProjectLocation { get; internal set; }

        public Element GetElement(ElementId id)
        {
            Element e;
            return !ReferenceEquals(id, null) && _elements.TryGetValue(id.Value, out e) ? e : null;
        }

        internal IEnumerable<Element> Elements { get { return _elements.Values; } }

        internal T Add<T>(T element) where T : Element
        {
            _elements.Add(element.Id.Value, element);
            element.Document = this;
            return element;
        }

        internal long NextId() { return _elements.Count == 0 ? 1 : _elements.Keys.Max() + 1; }
    }

    public class FilteredElementCollector : IEnumerable<Element>
    {
        private IEnumerable<Element> _items;

        public FilteredElementCollector(Document document) { _items = document.Elements; }

        // The elements shown in the view.
        public FilteredElementCollector(Document document, ElementId viewId)
        {
            View view = (View)document.GetElement(viewId);
            _items = document.Elements.Where(e => view.Shows(e.Id));
        }

        public FilteredElementCollector OfClass(Type type)
        {
            _items = _items.Where(type.IsInstanceOfType);
            return this;
        }

        public FilteredElementCollector WhereElementIsNotElementType()
        {
            _items = _items.Where(e => !(e is ElementType));
            return this;
        }

        public ICollection<ElementId> ToElementIds() { return _items.Select(e => e.Id).ToList(); }

        public IEnumerator<Element> GetEnumerator() { return _items.ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public enum ViewType { FloorPlan, ThreeD }
    public enum ViewDetailLevel { Coarse, Medium, Fine }
    public enum DisplayStyle { Wireframe, HLR, Shading }

    public class View : Element
    {
        private readonly HashSet<long> _shown = new HashSet<long>();

        internal View(long id, string name, ViewType viewType) : base(id, name, null)
        {
            ViewType = viewType;
            DetailLevel = ViewDetailLevel.Coarse;
            DisplayStyle = DisplayStyle.HLR;
        }

        // A view's name is unique in its document.
        public override string Name
        {
            get { return base.Name; }
            set
            {
                if (Document != null && Document.Elements.OfType<View>().Any(v => v != this && v.Name == value))
                    throw new ArgumentException("Name \"" + value + "\" is already in use by another view.");
                base.Name = value;
            }
        }

        public ViewType ViewType { get; private set; }
        public ViewDetailLevel DetailLevel { get; set; }
        public DisplayStyle DisplayStyle { get; set; }

        /// <summary>
        /// Answers true for every category in this stub, whereas Revit answers whether that
        /// category can be hidden in that view.
        /// </summary>
        public bool CanCategoryBeHidden(ElementId categoryId) { return true; }

        /// <summary>
        /// Only prints a line here: no element is hidden from Shows or from the collectors, and no
        /// transaction is needed. Revit changes the view's visibility and throws when the document
        /// is modified outside a transaction.
        /// </summary>
        public void SetCategoryHidden(ElementId categoryId, bool hide)
        {
            Screen.Show("'" + Name + "': category " + categoryId + (hide ? " hidden" : " shown"));
        }

        // Host side: which elements the view shows.
        internal void Show(IEnumerable<long> ids) { _shown.UnionWith(ids); }
        internal bool Shows(ElementId id) { return _shown.Contains(id.Value); }
    }

    public class View3D : View
    {
        private BoundingBoxXYZ _sectionBox;
        private ViewOrientation3D _orientation = new ViewOrientation3D(new XYZ(-50, -50, 50),
            new XYZ(1, 1, 2).Normalize(), new XYZ(1, 1, -1).Normalize());

        internal View3D(long id, string name) : base(id, name, ViewType.ThreeD) { }

        // A new view shows every model element of the document.
        public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId)
        {
            ViewFamilyType type = document.GetElement(viewFamilyTypeId) as ViewFamilyType;
            if (type == null || type.ViewFamily != ViewFamily.ThreeDimensional)
                throw new ArgumentException("Not a 3D view family type.");
            int n = 1;
            while (document.Elements.OfType<View>().Any(v => v.Name == "3D View " + n)) n++;
            View3D view = new View3D(document.NextId(), "3D View " + n);
            view.Show(document.Elements.Where(e => !(e is View) && !(e is ElementType)).Select(e => e.Id.Value));
            return document.Add(view);
        }

        public bool IsSectionBoxActive { get; set; }
        /// <summary>
        /// Nothing in this stub sets IsLocked or IsPerspective, so both stay false; in Revit they
        /// report whether the view is locked and whether it is a perspective view.
        /// </summary>
        public bool IsLocked { get; private set; }
        public bool IsPerspective { get; private set; }

        public void SetSectionBox(BoundingBoxXYZ box)
        {
            _sectionBox = new BoundingBoxXYZ { Min = box.Min, Max = box.Max };
            Screen.Show("'" + Name + "': section box " + box.Min + " - " + box.Max);
        }

        public BoundingBoxXYZ GetSectionBox() { return _sectionBox; }

        public ViewOrientation3D GetOrientation() { return _orientation; }

        // Up must be perpendicular to forward.
        public void SetOrientation(ViewOrientation3D orientation)
        {
            if (Math.Abs(orientation.UpDirection.DotProduct(orientation.ForwardDirection)) > 1e-6)
                throw new ArgumentException("Up direction is not perpendicular to the forward direction.");
            _orientation = orientation;
            Screen.Show("'" + Name + "': orientation forward " + orientation.ForwardDirection
                + " up " + orientation.UpDirection + " eye " + orientation.EyePosition);
        }
    }

    public enum BuiltInCategory { OST_VolumeOfInterest = -1 }

    public class Category
    {
        private Category(ElementId id) { Id = id; }

        public ElementId Id { get; private set; }

        public static Category GetCategory(Document document, BuiltInCategory category)
        {
            return new Category(new ElementId((int)category));
        }
    }

    public enum TransactionStatus { Uninitialized, Started, Committed }

    public class Transaction : IDisposable
    {
        private TransactionStatus _status = TransactionStatus.Uninitialized;

        /// <summary>
        /// The document and name are ignored here, and no stub member checks for a started
        /// transaction, whereas Revit rejects model changes made outside one.
        /// </summary>
        public Transaction(Document document, string name) { }

        public TransactionStatus Start()
        {
            _status = TransactionStatus.Started;
            return _status;
        }

        public TransactionStatus Commit()
        {
            if (_status != TransactionStatus.Started) throw new InvalidOperationException("The transaction has not been started.");
            _status = TransactionStatus.Committed;
            return _status;
        }

        /// <summary>
        /// Does nothing in this stub, so a started transaction disposed without Commit keeps its
        /// changes; Revit rolls such a transaction back on dispose.
        /// </summary>
        public void Dispose() { }
    }

    public class XYZ
    {
        public XYZ(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; private set; }
        public double Y { get; private set; }
        public double Z { get; private set; }

        public static XYZ Zero { get { return new XYZ(0, 0, 0); } }

        public XYZ Add(XYZ v) { return new XYZ(X + v.X, Y + v.Y, Z + v.Z); }
        public XYZ Subtract(XYZ v) { return new XYZ(X - v.X, Y - v.Y, Z - v.Z); }
        public XYZ Multiply(double f) { return new XYZ(X * f, Y * f, Z * f); }
        public double DotProduct(XYZ v) { return X * v.X + Y * v.Y + Z * v.Z; }
        public double GetLength() { return Math.Sqrt(DotProduct(this)); }
        public bool IsZeroLength() { return GetLength() < 1e-9; }
        public XYZ Normalize() { return Multiply(1.0 / GetLength()); }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "({0:0.###}, {1:0.###}, {2:0.###})", X, Y, Z);
        }
    }

    public class BoundingBoxXYZ
    {
        public XYZ Min { get; set; }
        public XYZ Max { get; set; }
    }

    public class ViewOrientation3D
    {
        public ViewOrientation3D(XYZ eyePosition, XYZ upDirection, XYZ forwardDirection)
        {
            EyePosition = eyePosition;
            UpDirection = upDirection;
            ForwardDirection = forwardDirection;
        }

        public XYZ EyePosition { get; private set; }
        public XYZ UpDirection { get; private set; }
        public XYZ ForwardDirection { get; private set; }
    }

    public class ProjectLocation
    {
        private readonly double _angle;

        internal ProjectLocation(double angle) { _angle = angle; }

        /// <summary>
        /// Ignores the point and fills in only Angle; Revit's ProjectPosition also gives the
        /// point's east-west, north-south and elevation values.
        /// </summary>
        public ProjectPosition GetProjectPosition(XYZ point) { return new ProjectPosition(_angle); }
    }

    public class ProjectPosition
    {
        internal ProjectPosition(double angle) { Angle = angle; }

        // The angle from project north to true north, in radians.
        public double Angle { get; private set; }
    }
}
