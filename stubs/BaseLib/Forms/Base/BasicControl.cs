// Stand-in for the outside library's Windows Forms host of a BasicView: it paints the view through CGraphics
// and hands the mouse on to it in the view's pixel coordinates.
using System;
using System.Windows.Forms;
using BaseLib.Graphic;
using BaseLibS.Graph.Base;

namespace BaseLib.Forms.Base {
    public class BasicControl : Control {
        private BasicView view;
        private bool mouseDown;

        public BasicControl() {
            DoubleBuffered = true;
            ResizeRedraw = true;
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Margin = new Padding(0);
            Dock = DockStyle.Fill;
        }

        public BasicView View {
            get => view;
            set {
                view = value;
                if (view == null) {
                    return;
                }
                view.invalidate = () => {
                    if (IsHandleCreated && InvokeRequired) {
                        BeginInvoke(new Action(Invalidate));
                    } else {
                        Invalidate();
                    }
                };
                view.VisibleChanged = v => Visible = v;
                Visible = view.Visible;
                BackColor = view.BackColor.ToColor();
            }
        }

        public static BasicControl CreateControl(BasicView view) {
            return new BasicControl { View = view };
        }

        protected override void OnPaintBackground(PaintEventArgs e) {
            if (view == null) {
                base.OnPaintBackground(e);
                return;
            }
            view.OnPaintBackground(new CGraphics(e.Graphics), Width, Height);
        }

        protected override void OnPaint(PaintEventArgs e) {
            view?.OnPaint(new CGraphics(e.Graphics), Width, Height);
        }

        private BasicMouseEventArgs Args(MouseEventArgs e) =>
            new BasicMouseEventArgs(e.X, e.Y, Width, Height, e.Button == MouseButtons.Left, (ModifierKeys & Keys.Control) != 0);

        protected override void OnMouseDown(MouseEventArgs e) {
            base.OnMouseDown(e);
            mouseDown = true;
            view?.OnMouseIsDown(Args(e));
        }

        protected override void OnMouseUp(MouseEventArgs e) {
            base.OnMouseUp(e);
            mouseDown = false;
            view?.OnMouseIsUp(Args(e));
        }

        protected override void OnMouseMove(MouseEventArgs e) {
            base.OnMouseMove(e);
            if (mouseDown) {
                view?.OnMouseDragged(Args(e));
            } else {
                view?.OnMouseMoved(Args(e));
            }
        }

        protected override void OnMouseClick(MouseEventArgs e) {
            base.OnMouseClick(e);
            view?.OnMouseClick(Args(e));
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e) {
            base.OnMouseDoubleClick(e);
            view?.OnMouseDoubleClick(Args(e));
        }

        protected override void OnMouseLeave(EventArgs e) {
            base.OnMouseLeave(e);
            view?.OnMouseLeave(e);
        }

        protected override void Dispose(bool disposing) {
            view?.Dispose(disposing);
            base.Dispose(disposing);
        }
    }

    /// <summary>A user control whose content can also be painted onto any IGraphics, e.g. for an export.</summary>
    public class BasicUserControl : UserControl {
        public BasicUserControl() {
            DoubleBuffered = true;
        }

        /// <summary>Paints the foreground; the children paint themselves, so the base draws nothing over them.</summary>
        public virtual void DoPaint(BaseLibS.Graph.IGraphics g) { }

        public virtual void DoPaintBackground(BaseLibS.Graph.IGraphics g) {
            g.FillRectangle(new BaseLibS.Graph.Brush2(BackColor.ToColor2()), 0, 0, Width, Height);
        }
    }

    /// <summary>A control that draws itself through IGraphics, so that the same drawing serves screen and export.</summary>
    public class BaseDrawControl : Control {
        public BaseDrawControl() {
            DoubleBuffered = true;
            ResizeRedraw = true;
        }

        public virtual void DoPaint(BaseLibS.Graph.IGraphics g) { }

        public virtual void DoPaintBackground(BaseLibS.Graph.IGraphics g) {
            g.FillRectangle(new BaseLibS.Graph.Brush2(BackColor.ToColor2()), 0, 0, Width, Height);
        }

        protected override void OnPaint(PaintEventArgs e) {
            DoPaint(new CGraphics(e.Graphics));
        }

        protected override void OnPaintBackground(PaintEventArgs e) {
            DoPaintBackground(new CGraphics(e.Graphics));
        }
    }
}
