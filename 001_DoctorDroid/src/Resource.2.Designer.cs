#pragma warning disable 1591

namespace Doctor.Droid {
	
	
	/// <summary>
	///  A class containing the Resource references.
	/// </summary>
	public partial class Resource {
		public partial class Style {
			
			static Style() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Style() {
			}
		}
	}
}
#pragma warning restore 1591
