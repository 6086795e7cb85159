namespace QualaRen.View;

public partial class MainPage : ContentPage
{
	private sealed partial class LookupState
	{
		internal sealed partial class EntryFactory
		{
			/// <summary>
			/// Wraps the value in a tuple whose flag is always true.
			/// </summary>
			private static (string, bool) CreateEntry(string value)
			{
				return (value, true);
			}
		}
	}
}
