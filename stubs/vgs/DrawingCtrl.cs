// Stand-in for the vgs DXF drawing canvas: holds an empty drawing, draws nothing and finds no shapes.
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace vgs
{
    public class DrawingCtrl : Control
    {
        public VgsDocument Document { get; private set; } = new VgsDocument();

        public VgsPage CurrentPage { get; private set; } = new VgsPage();

        /// <summary>
        /// Throws when the file does not exist. An existing file opens as one empty page;
        /// the stand-in does not read DXF content.
        /// </summary>
        public void Open(string path)
        {
            if (!File.Exists(path))
                throw new FileNotFoundException("DXF file not found.", path);
            CurrentPage = new VgsPage { PageSize = new Size(1080, 1080) };
            Document = new VgsDocument();
            Document.Pages.Add(CurrentPage);
        }

        public void Close()
        {
            Document = new VgsDocument();
        }

        public void Zoom(double zoom) { }

        /// <summary>Centres the view on the shape with this handle; nothing to centre on here.</summary>
        public void getCneter(string handle, Point viewSize) { }

        public Point GetCanvasPosition(MouseEventArgs e) => e.GetPosition(this);

        public VgsHitTestResult HitTest(Point point) => new VgsHitTestResult();

        public ShapObject getShape(string handle) => null;

        public List<ShapObject> getShapes(List<string> handles) => new List<ShapObject>();
    }

    public class VgsDocument
    {
        public List<VgsPage> Pages { get; } = new List<VgsPage>();
    }

    public class VgsPage
    {
        public Size PageSize { get; set; }

        public List<ShapObject> Shaps { get; } = new List<ShapObject>();
    }

    public class VgsHitTestResult
    {
        /// <summary>The shape under the point, or null.</summary>
        public ShapObject Shap { get; set; }
    }

    public class ShapObject
    {
        /// <summary>The DXF handle as hex text.</summary>
        public string Handle { get; set; } = "";

        public ShapStyle Style { get; } = new ShapStyle();

        public List<ShapObject> SubShaps { get; } = new List<ShapObject>();

        public void Update() { }
    }

    public class ShapStyle
    {
        public Pen Stroke { get; } = new Pen(Brushes.White, 0.3);
    }

    public static class Filles
    {
        public static Brush White => Brushes.White;

        public static Brush Yellow => Brushes.Yellow;
    }
}
