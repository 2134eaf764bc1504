// Stand-in for the outside library's graphics export: the control as the screen shows it, written as a
// raster image (PNG unless the file name asks for JPEG, BMP, GIF or TIFF).
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
using BaseLibS.Graph;

namespace BaseLib.Graphic {
    public static class ExportGraphics {
        /// <summary>
        /// With showDialog the user picks the file, name being the suggestion; without, name is the file written.
        /// </summary>
        public static void ExportGraphic(Control control, string name = null, bool showDialog = true) {
            string path = name;
            if (showDialog) {
                using (var dialog = new SaveFileDialog {
                    FileName = name ?? "",
                    Filter = "PNG image (*.png)|*.png|JPEG image (*.jpg)|*.jpg|Bitmap (*.bmp)|*.bmp"
                }) {
                    if (dialog.ShowDialog() != DialogResult.OK) {
                        return;
                    }
                    path = dialog.FileName;
                }
            }
            if (string.IsNullOrEmpty(path)) {
                return;
            }
            if (Path.GetExtension(path) == "") {
                path += ".png";
            }
            using (Bitmap bitmap = Render(control)) {
                bitmap.Save(path, GetFormat(path));
            }
        }

        /// <summary>Paints the control with its children onto g at the origin.</summary>
        public static void DoPaint(IGraphics g, Control control) {
            using (Bitmap bitmap = Render(control)) {
                if (g is CGraphics cg) {
                    cg.Graphics.DrawImageUnscaled(bitmap, 0, 0);
                    return;
                }
                var image = new Bitmap2(bitmap.Width, bitmap.Height);
                for (int y = 0; y < bitmap.Height; y++) {
                    for (int x = 0; x < bitmap.Width; x++) {
                        image.SetPixel(x, y, bitmap.GetPixel(x, y).ToArgb());
                    }
                }
                g.DrawImageUnscaled(image, 0, 0);
            }
        }

        private static Bitmap Render(Control control) {
            var bitmap = new Bitmap(System.Math.Max(1, control.Width), System.Math.Max(1, control.Height));
            Draw(control, bitmap, 0, 0);
            return bitmap;
        }

        // Under mono DrawToBitmap paints the control alone, so its visible children follow at their offsets,
        // the back-most first.
        private static void Draw(Control control, Bitmap bitmap, int x, int y) {
            control.DrawToBitmap(bitmap, new Rectangle(x, y, control.Width, control.Height));
            for (int i = control.Controls.Count - 1; i >= 0; i--) {
                Control child = control.Controls[i];
                if (child.Visible) {
                    Draw(child, bitmap, x + child.Left, y + child.Top);
                }
            }
        }

        private static ImageFormat GetFormat(string path) {
            switch (Path.GetExtension(path).ToLowerInvariant()) {
                case ".jpg":
                case ".jpeg":
                    return ImageFormat.Jpeg;
                case ".bmp":
                    return ImageFormat.Bmp;
                case ".gif":
                    return ImageFormat.Gif;
                case ".tif":
                case ".tiff":
                    return ImageFormat.Tiff;
                default:
                    return ImageFormat.Png;
            }
        }
    }
}
