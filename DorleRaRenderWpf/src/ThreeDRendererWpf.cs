/*
 * Windows Forms control that implements IThreeDRenderer by hosting a WPF ThreeDControl in an
 * ElementHost and passing each call on to it.
 */
using DorleRaLibS.Graph;
using System.Windows.Media.Media3D;
using DorleRaLibS.Domains.Peptides.Basic;
using DorleRaLib.Forms;

namespace DorleRaRenderWpf
{
	public partial class ThreeDRendererWpf : System.Windows.Forms.UserControl, IThreeDRenderer
	{
		private readonly ThreeDControl threeDControl;

		public ThreeDRendererWpf()
		{
			InitializeComponent();
			// The WPF control is attached only after InitializeComponent, because elementHost1
			// exists only from then on.
			threeDControl = new ThreeDControl();
			elementHost1.Child = threeDControl;
		}

		public int PixelCount { set { threeDControl.PixelCount = value; } }

		/// <summary>
		/// AxisAngleRotation3D takes the angle in degrees.
		/// </summary>
		public void SetRotateTransform(double axisX, double axisY, double axisZ, double angle)
		{
			threeDControl.SetRotateTransform(new AxisAngleRotation3D(new Vector3D(axisX, axisY, axisZ), angle));
		}

		public void RefreshMe() { threeDControl.RefreshMe(); }

		public void SaveImage()
		{
			threeDControl.SaveImage();
		}

		/// <summary>
		/// Casts the untyped arguments, so passing objects of the wrong types throws
		/// InvalidCastException.
		/// </summary>
		public void LoadSettingsData(object data, object settings)
		{
			threeDControl.LoadSettingsData((IThreeDViewerData)data, (IThreeDViewerSettings)settings);
		}

		void IThreeDRenderer.Invalidate(bool b)
		{
			Invalidate(b);
		}
	}
}
