// The strongly typed access to DorleRaPLib's resources (Resources.resx), in the form the resource generator writes.
namespace DorleRaPLib.Properties {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {
        private static global::System.Resources.ResourceManager resourceMan;
        private static global::System.Globalization.CultureInfo resourceCulture;

        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new global::System.Resources.ResourceManager("DorleRaPLib.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        internal static global::System.Globalization.CultureInfo Culture {
            get { return resourceCulture; }
            set { resourceCulture = value; }
        }

        internal static System.Drawing.Icon Image22 {
            get { return ((System.Drawing.Icon)(ResourceManager.GetObject("Image22", resourceCulture))); }
        }

        internal static System.Drawing.Bitmap dataTypeDownButton_Image {
            get { return ((System.Drawing.Bitmap)(ResourceManager.GetObject("dataTypeDownButton_Image", resourceCulture))); }
        }

        internal static System.Drawing.Bitmap firstButton {
            get { return ((System.Drawing.Bitmap)(ResourceManager.GetObject("firstButton", resourceCulture))); }
        }

        internal static System.Drawing.Bitmap fullRangesButton {
            get { return ((System.Drawing.Bitmap)(ResourceManager.GetObject("fullRangesButton", resourceCulture))); }
        }

        internal static System.Drawing.Bitmap goButton {
            get { return ((System.Drawing.Bitmap)(ResourceManager.GetObject("goButton", resourceCulture))); }
        }

        internal static System.Drawing.Bitmap lastButton {
            get { return ((System.Drawing.Bitmap)(ResourceManager.GetObject("lastButton", resourceCulture))); }
        }

        internal static System.Drawing.Bitmap logButton {
            get { return ((System.Drawing.Bitmap)(ResourceManager.GetObject("logButton", resourceCulture))); }
        }

        internal static System.Drawing.Bitmap moveLeftButton {
            get { return ((System.Drawing.Bitmap)(ResourceManager.GetObject("moveLeftButton", resourceCulture))); }
        }

        internal static System.Drawing.Bitmap moveRightButton {
            get { return ((System.Drawing.Bitmap)(ResourceManager.GetObject("moveRightButton", resourceCulture))); }
        }

        internal static System.Drawing.Bitmap nextButton {
            get { return ((System.Drawing.Bitmap)(ResourceManager.GetObject("nextButton", resourceCulture))); }
        }

        internal static System.Drawing.Bitmap pdf_icon {
            get { return ((System.Drawing.Bitmap)(ResourceManager.GetObject("pdf_icon", resourceCulture))); }
        }

        internal static System.Drawing.Bitmap previousButton {
            get { return ((System.Drawing.Bitmap)(ResourceManager.GetObject("previousButton", resourceCulture))); }
        }

        internal static System.Drawing.Bitmap propertiesButton {
            get { return ((System.Drawing.Bitmap)(ResourceManager.GetObject("propertiesButton", resourceCulture))); }
        }

        internal static System.Drawing.Bitmap zoomInButton {
            get { return ((System.Drawing.Bitmap)(ResourceManager.GetObject("zoomInButton", resourceCulture))); }
        }

        internal static System.Drawing.Bitmap zoomOutButton {
            get { return ((System.Drawing.Bitmap)(ResourceManager.GetObject("zoomOutButton", resourceCulture))); }
        }
    }
}
