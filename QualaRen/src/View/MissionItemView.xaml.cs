/*
 * Code-behind for a reusable mission view; it only loads its XAML.
 */
namespace QualaRen.View;

public partial class MissionItemView : ContentView
{
	public MissionItemView()
	{
		InitializeComponent();
	}
}
