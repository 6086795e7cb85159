#pragma warning disable 1591

namespace QualaRen {
	
	
	/// <summary>
	///  Resource class
	/// </summary>
	public partial class Resource : global::_Microsoft.Android.Resource.Designer.ResourceConstant {
		
		public Resource() {
		}

	}

}
#pragma warning restore 1591
