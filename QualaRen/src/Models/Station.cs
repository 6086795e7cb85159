using System.ComponentModel;
using ActDataModels.Models;

namespace QualaRen.Models;

/// <summary>
/// A group with its enrollment numbers attached. The numbers are recounted in place, so a change
/// is announced for the station's bound views.
/// </summary>
public class Station : Group, INotifyPropertyChanged
{
	private EnrollmentNumberDto enrollmentNumbers;

	public EnrollmentNumberDto EnrollmentNumbers
	{
		get => enrollmentNumbers;
		set
		{
			enrollmentNumbers = value;
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(EnrollmentNumbers)));
		}
	}

	public event PropertyChangedEventHandler PropertyChanged;
}
