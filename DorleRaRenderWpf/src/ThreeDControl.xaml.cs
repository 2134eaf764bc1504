namespace DorleRaRenderWpf
{
	using System.Windows.Controls;

	public partial class ThreeDControl : UserControl
	{
	}
}
