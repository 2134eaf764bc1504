/*
 * Draws a square grid of intensity values as a textured 3D surface inside a viewport that the user
 * can rotate with a trackball. LoadSettingsData must run before RefreshMe, because Refresh reads
 * the stored data and settings to fetch a PixelCount-by-PixelCount grid for the current zoom
 * window. CreateGeometryModel turns each grid cell into a quad whose corner heights follow the
 * values. It then paints a 2D heat-map image of the same grid and uses that image as the surface
 * texture. Init builds the camera, viewport and decorator once, and each refresh replaces only the
 * model content.
 */
using DorleRaLibS.Examine;
using DorleRaLibS.Graph;
using DorleRaLibS.Domains.Peptides.Basic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;
using System.ComponentModel;
using BaseLibS.Num.Vector;
using BaseLibS.Graph;
using BaseLibS.Graph.Colors;
using System.Collections.Generic;
using UtilsWpf;
using Point = System.Windows.Point;
using Size = System.Windows.Size;
using System.Windows.Media;
using System.Windows.Interop;
using System.Drawing;
using System;
using DorleRaLibS.Data;
using DorleRaLib.Data;
using DorleRaLib.Forms;
using Bitmap = System.Drawing.Bitmap;
using System.Windows.Media.Imaging;
using System.Runtime.InteropServices;
using BaseLib.Graphic;
using DorleRaLibS.Data.DiaFrames;
using DorleRaLibS.Graph.HeatMapData;

namespace DorleRaRenderWpf
{
	public partial class ThreeDControl : UserControl
	{
		private IThreeDViewerSettings _settings;
		/// <summary>
		/// Sets the grid resolution on both axes. The mesh has (PixelCount-1)² cells, each adding 8
		/// vertices and 12 indices; at 300 that is 89401 cells.
		/// </summary>
		internal int PixelCount { get; set; } =300;
		/// <summary>
		/// Sets the total width of the surface in model units, so each cell is scale/PixelCount
		/// wide, which is 2 units at 300 pixels.
		/// </summary>
		private const double scale = 600;
		/// <summary>
		/// Sets the height span of the surface: the largest value maps to maximalH above the
		/// lowest. Heights are centred on half the maximum, so the surface reaches from about -350
		/// to +350.
		/// </summary>
		private const double maximalH = 700;
		private double[,] values;
		private ModelVisual3D modelVisual3D;
		private Camera camera;
		private TrackballDecorator trackballDecorator;
		private IThreeDViewerData _data;

		public ThreeDControl()
		{
			Init();
		}

		public void LoadSettingsData(IThreeDViewerData data, IThreeDViewerSettings settings)
		{
			_data = data;
			_settings = settings;
		}
		public IHeatMapData HeatMapData { get; set; }
		private double ZoomXMin { get { return _settings.WindowXMin; } }
		private double ZoomXMax { get { return _settings.WindowXMax; } }
		private double ZoomYMin { get { return _settings.WindowYMin; } }
		private double ZoomYMax { get { return _settings.WindowYMax; } }

		internal void RefreshMe()
		{
			Refresh();
		}

		internal void SaveImage()
		{
			System.Windows.Controls.PrintDialog pdlg = new System.Windows.Controls.PrintDialog();
			if (pdlg.ShowDialog().GetValueOrDefault())
			{
				pdlg.PrintVisual(this, "3D peaks");
			}
		}

		/// <summary>
		/// Flips the second index, so j = 0 reads the last column; with PixelCount 300,
		/// GetValueAt(i, 0) reads values[i, 299].
		/// </summary>
		private double GetValueAt(int i, int j)
		{
			return values[i, PixelCount - 1 - j];
		}

		private GeometryModel3D CreateGeometryModel()
		{
			List<Point3D> positions = new List<Point3D>();
			List<int> triangleIndices = new List<int>();
			List<Point> textureCoordinates = new List<Point>();
			// Half the grid size is subtracted from each index to centre the mesh on the origin;
			// at 300, ii runs from -150 to 148.
			int PixelCount2 = PixelCount / 2;
			double max = double.MinValue;
			for (int i = 0; i < PixelCount; i++)
			{
				for (int j = 0; j < PixelCount; j++)
				{
					double val = GetValueAt(i, j);
					if (val > max)
					{
						max = val;
					}
				}
			}
			// Subtracting half the maximum centres the heights around z = 0, which is where the
			// camera looks.
			double avInt = max / 2;
			double pixelSize = scale / PixelCount;
			double scaleH = maximalH / max;
			// The loop stops one short of PixelCount because each cell also reads its i+1 and j+1
			// neighbours.
			for (int i = 0; i < PixelCount - 1; i++)
			{
				for (int j = 0; j < PixelCount - 1; j++)
				{
					double h11 = GetValueAt(i, j) - avInt;
					double h22 = GetValueAt(i + 1, j + 1) - avInt;
					double h12 = GetValueAt(i, j + 1) - avInt;
					double h21 = GetValueAt(i + 1, j) - avInt;
					int ii = i - PixelCount2;
					int jj = j - PixelCount2;

					// The corners go in the order (i,j), (i+1,j), (i+1,j+1), (i,j+1). Each texture
					// coordinate uses the same centred ii/jj indices as its position.
					AddRectangle(positions, triangleIndices, textureCoordinates,
						new Point3D(ii* pixelSize, jj * pixelSize, h11*scaleH),
						new Point3D((ii + 1) * pixelSize, jj * pixelSize, h21*scaleH),
						new Point3D((ii + 1) * pixelSize, (jj + 1) * pixelSize, h22 * scaleH),
						new Point3D(ii * pixelSize, (jj + 1) * pixelSize, h12 * scaleH),
						new Point(ii, jj), new Point(ii + 1, jj), new Point(ii + 1, jj + 1), new Point(ii, jj + 1));
				}
			}

			// The colour scale is fitted to the current grid before the heat map is painted, so
			// the colours span this refresh's values.
			_settings.ColorScale.Adjust(values);
			Bitmap2 bm = ViewerFormUtils.PaintOnBackBuffer(PixelCount, PixelCount, values, _settings.XTics, _settings.YTics,
				_settings.HorizontalGrid, _settings.VerticalGrid, _settings.HorizontalGridColor, _settings.VerticalGridColor,
				_settings.HorizontalGridWidth, _settings.VerticalGridWidth,
				_settings.HorizontalZeroVisible, _settings.VerticalZeroVisible, _settings.HorizontalZeroColor, _settings.VerticalZeroColor,
				_settings.HorizontalZeroWidth, _settings.VerticalZeroWidth,
				ZoomXMin, ZoomXMax, ZoomYMin, ZoomYMax, _settings.RecalTimes, _settings.RecalMasses,
				ModelToViewX, ModelToViewY, _settings.SelectedFileIndex, _data.GetPeakLineWidth(ThreeDVisibleData()),
				_settings.Positive, _settings.Iresolution, ThreeDVisibleData(), _settings.ZIndMin, _settings.ZIndMax, _settings.Resolution,
				ViewerFormUtils.pointColor, ViewerFormUtils.pointSymbol, _settings.Masses, _settings.Times, _settings.ColorScale.GetColor,
				_settings.HeatMapData,
				false, ThreeDdiaInd(), null);
			// The transpose and both mirrors turn the painted image to match how the mesh lays out
			// i and the flipped j.
			bm = bm.Transpose();
			bm.MirrorX();
			bm.MirrorY();
			// The System.Drawing bitmap only needs to live until CreateGeometry has converted it
			// into a WPF BitmapSource through an HBITMAP, so it is disposed right after.
			using (Bitmap pic = bm.ToBitmap())
			{
				return CreateGeometry(positions, triangleIndices, textureCoordinates, pic);
			}
		}

		private VisibleData ThreeDVisibleData() { return _settings.VisibleData; }

		private int ThreeDdiaInd() { return _settings.DiaInd; }

		/// <summary>
		/// Maps a model x linearly from the zoom window to a pixel column. For example, with a
		/// window of 100–200, width 300 and m = 150, the result is 150.
		/// </summary>
		private int ModelToViewX(double m, int width)
		{
			return (int)Math.Round((m - ZoomXMin) / (ZoomXMax - ZoomXMin) * width);
		}
		/// <summary>
		/// Flips the row so that larger t values land nearer the top. With height 300, t at
		/// ZoomYMin gives ret 0 and returns row 299.
		/// </summary>
		private int ModelToViewY(double t, int height)
		{
			int ret = (int)Math.Round((t - ZoomYMin) / (ZoomYMax - ZoomYMin) * height);
			return height - ret - 1;
		}

		private void Init()
		{
			// The camera sits at x = -1000, looks along +x and has z as up. The value heights
			// therefore stand vertically, and the xy surface is seen edge-on until it is rotated.
			camera = new PerspectiveCamera
			{
				Position = new Point3D(-1000, 0, 0),
				LookDirection = new Vector3D(1, 0, 0),
				UpDirection = new Vector3D(0, 0, 1)
			};
			Viewport3D viewport = new Viewport3D
			{
				Camera = camera,
				ClipToBounds = true
			};
			modelVisual3D = new ModelVisual3D();
			viewport.Children.Add(modelVisual3D);
			trackballDecorator = new TrackballDecorator
			{
				Content = viewport
			};
			AddChild(trackballDecorator);
		}

		private void CreateContent()
		{
			// initialize content
			Model3DGroup group = new Model3DGroup();
			// The scene has only a white ambient light, so the surface shows the texture colours
			// without any directional shading.
			group.Children.Add(new AmbientLight { Color = System.Windows.Media.Colors.White });
			group.Children.Add(CreateGeometryModel());
			modelVisual3D.Content = group;
		}

		private static GeometryModel3D CreateGeometry(IEnumerable<Point3D> allPositions,
																	  IEnumerable<int> allTriangleIndices,
																	  IEnumerable<Point> allTextureCoordinates,
																	  Bitmap bm)
		{
			return new GeometryModel3D
			{
				Geometry = new MeshGeometry3D
				{
					Positions = new Point3DCollection(allPositions),
					TriangleIndices = new Int32Collection(allTriangleIndices),
					TextureCoordinates = new PointCollection(allTextureCoordinates)
				},
				Material = new DiffuseMaterial
				{
					Brush = new ImageBrush(ToBitmapSource(bm))
				}
			};
		}

		[DllImport("gdi32.dll")]
		private static extern bool DeleteObject(IntPtr hObject);

		/// <summary>
		/// The HBITMAP from GetHbitmap is freed with DeleteObject in finally, whether or not the
		/// conversion succeeds. A Win32Exception during conversion gives a null image source.
		/// </summary>
		private static BitmapSource ToBitmapSource(Bitmap source)
		{
			BitmapSource res;
			IntPtr ip = source.GetHbitmap();
			try
			{
				res = Imaging.CreateBitmapSourceFromHBitmap(ip, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
			}
			catch (Win32Exception)
			{
				res = null;
			}
			finally
			{
				DeleteObject(ip);
			}
			return res;
		}

		private static void AddRectangle(ICollection<Point3D> allPositions,
																	 ICollection<int> allTriangleIndices,
																	 ICollection<Point> allTextureCoordinates,
																	 Point3D p1,
																	 Point3D p2,
																	 Point3D p3,
																	 Point3D p4,
																	 Point q1,
																	 Point q2,
																	 Point q3,
																	 Point q4)
		{
			// Records the index of the first vertex in this batch, so the triangle indices refer
			// to the four vertices appended next.
			int count = allPositions.Count;

			allPositions.Add(p1);
			allPositions.Add(p2);
			allPositions.Add(p3);
			allPositions.Add(p4);

			allTextureCoordinates.Add(q1);
			allTextureCoordinates.Add(q2);
			allTextureCoordinates.Add(q3);
			allTextureCoordinates.Add(q4);

			// Splits the quad into the triangles p1-p2-p4 and p2-p3-p4, sharing the p2–p4
			// diagonal.
			allTriangleIndices.Add(count);
			allTriangleIndices.Add(count + 1);
			allTriangleIndices.Add(count + 3);
			allTriangleIndices.Add(count + 1);
			allTriangleIndices.Add(count + 2);
			allTriangleIndices.Add(count + 3);

			// The same four vertices are added again with reversed winding. CreateGeometry sets
			// only Material and no BackMaterial, so this copy is what makes the underside of each
			// cell visible.
			count = allPositions.Count;
			allPositions.Add(p1);
			allPositions.Add(p2);
			allPositions.Add(p3);
			allPositions.Add(p4);

			allTextureCoordinates.Add(q1);
			allTextureCoordinates.Add(q2);
			allTextureCoordinates.Add(q3);
			allTextureCoordinates.Add(q4);

			allTriangleIndices.Add(count);
			allTriangleIndices.Add(count + 3);
			allTriangleIndices.Add(count + 1);
			allTriangleIndices.Add(count + 1);
			allTriangleIndices.Add(count + 3);
			allTriangleIndices.Add(count + 2);
		}


		private void Refresh()
		{
			// A NaN WindowXMin means no zoom window has been set yet. Refresh then returns early
			// and leaves the previous content on screen.
			if(double.IsNaN(_settings.WindowXMin))
			{
				return;
			}
			if (!_data.IsInitialized())
			{
				return;
			}
			// Fetches a fresh PixelCount-square grid for the current zoom window. CreateContent
			// depends on it through GetValueAt.
			values = _data.GetValues(PixelCount, PixelCount, ZoomXMin, ZoomXMax, ZoomYMin, ZoomYMax, _settings.Blur, _settings.RecalMasses, _settings.RecalTimes,
				_settings.ReadCentroids(ThreeDVisibleData()), 1, _settings.SelectedFileIndex,
				_settings.Positive, _settings.Iresolution, ThreeDVisibleData(), _settings.ZIndMin, _settings.ZIndMax, _settings.Resolution, _settings.Wmodel.BasicParams.UseDotNetCore, 0);
			CreateContent();
			InvalidateVisual();
		}

		/// <summary>
		/// The rotation is applied by the trackball decorator, not the camera, so the rotation the
		/// user drags and this set rotation act on the same transform.
		/// </summary>
		internal void SetRotateTransform(AxisAngleRotation3D  aard)
		{
			trackballDecorator.SetRotateTransform(aard);
		}
	}
}
