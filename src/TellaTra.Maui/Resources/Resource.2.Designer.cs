#pragma warning disable 1591

namespace TellaTra.Maui
{
	/// <summary>
	/// Aplikaciji pieejamie resursi. Šī klase tiek veidota automātiski. Neveiciet šajā failā nekādas izmaiņas!
	/// </summary>
	public partial class Resource
	{

		public partial class Xml
		{

			// aapt resource value: 0x7f0f0000
			public const int image_share_filepaths = 2131951616;

			// aapt resource value: 0x7f0f0001
			public const int microsoft_maui_essentials_fileprovider_file_paths = 2131951617;

			// aapt resource value: 0x7f0f0002
			public const int network_security_config = 2131951618;
			
			static Xml()
			{
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Xml()
			{
			}
		}
		
		public partial class Styleable
		{
			
			private Styleable()
			{
			}
		}
	}
}
#pragma warning restore 1591
