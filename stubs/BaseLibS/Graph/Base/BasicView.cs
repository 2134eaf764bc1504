// Stand-in for the outside library's drawing-surface-free view: it paints on an IGraphics of the size it is
// given and takes mouse events in its own pixel coordinates. A host control (BaseLib's BasicControl) hands
// both on and sets invalidate to its own repaint.
using System;

namespace BaseLibS.Graph.Base {
    public class BasicView {
        public Color2 BackColor { get; set; } = Color2.White;
        public Color2 ForeColor { get; set; } = Color2.Black;
        public Font2 Font { get; set; } = new Font2("Arial", 8.25f);

        /// <summary>A hidden view is not painted; its host hides with it.</summary>
        public bool Visible {
            get => visible;
            set {
                visible = value;
                VisibleChanged?.Invoke(value);
            }
        }

        private bool visible = true;

        /// <summary>Set by the host so that the host shows a change of Visible.</summary>
        public Action<bool> VisibleChanged;

        /// <summary>Repaints the host; set by the host, a no-op while there is none.</summary>
        public Action invalidate = () => { };

        public void Invalidate() => invalidate();

        public virtual void OnPaint(IGraphics g, int width, int height) { }

        /// <summary>Fills the view with BackColor; views that draw their own background override it.</summary>
        public virtual void OnPaintBackground(IGraphics g, int width, int height) {
            g.FillRectangle(new Brush2(BackColor), 0, 0, width, height);
        }

        public virtual void OnMouseIsDown(BasicMouseEventArgs e) { }
        public virtual void OnMouseIsUp(BasicMouseEventArgs e) { }
        public virtual void OnMouseMoved(BasicMouseEventArgs e) { }
        public virtual void OnMouseDragged(BasicMouseEventArgs e) { }
        public virtual void OnMouseClick(BasicMouseEventArgs e) { }
        public virtual void OnMouseDoubleClick(BasicMouseEventArgs e) { }
        public virtual void OnMouseLeave(EventArgs e) { }

        public virtual void Dispose(bool disposing) { }
    }

    /// <summary>A mouse event in view pixels, with the size of the view it happened in.</summary>
    public class BasicMouseEventArgs : EventArgs {
        public int X { get; }
        public int Y { get; }
        public int Width { get; }
        public int Height { get; }
        /// <summary>The left (main) button is the one pressed.</summary>
        public bool IsMainButton { get; }
        public bool ControlPressed { get; }

        public BasicMouseEventArgs(int x, int y, int width, int height, bool isMainButton, bool controlPressed) {
            X = x;
            Y = y;
            Width = width;
            Height = height;
            IsMainButton = isMainButton;
            ControlPressed = controlPressed;
        }
    }
}
