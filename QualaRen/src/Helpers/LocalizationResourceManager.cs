using System.ComponentModel;
using System.Globalization;
using QualaRen.Resources.Languages;

namespace QualaRen.Helpers;

/// <summary>
/// Serves the Strings texts of the current culture to bindings ("[Key]") and tells them when the
/// culture changes. The chosen culture is kept in the "Culture" preference.
/// </summary>
public class LocalizationResourceManager : INotifyPropertyChanged
{
	public static LocalizationResourceManager Instance { get; } = new();

	private LocalizationResourceManager()
	{
		Strings.Culture = CultureInfo.CurrentUICulture;
	}

	public object this[string resourceKey] => Strings.ResourceManager.GetString(resourceKey, Strings.Culture) ?? resourceKey;

	public event PropertyChangedEventHandler PropertyChanged;

	public void SetCulture(CultureInfo culture)
	{
		Strings.Culture = culture;
		CultureInfo.CurrentUICulture = culture;
		CultureInfo.DefaultThreadCurrentUICulture = culture;
		Preferences.Set("Culture", culture.TwoLetterISOLanguageName);
		// A null name refreshes every binding on this source, so all texts follow.
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
	}
}
