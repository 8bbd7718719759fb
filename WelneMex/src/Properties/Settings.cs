using System.Diagnostics;
using System.CodeDom.Compiler;
using System.Configuration;

namespace WelneMex.Properties
{
	[GeneratedCode("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "17.7.0.0")]
	internal sealed class Settings : ApplicationSettingsBase
	{
		private static Settings defaultInstance = (Settings)SettingsBase.Synchronized(new Settings());

		public static Settings Default => defaultInstance;

		[UserScopedSetting]
		[DebuggerNonUserCode]
		[DefaultSettingValue("True")]
		public bool UseLocalSettings
		{
			get
			{
				return (bool)this["UseLocalSettings"];
			}
			set
			{
				this["UseLocalSettings"] = value;
			}
		}

		[UserScopedSetting]
		[DebuggerNonUserCode]
		[DefaultSettingValue("")]
		public string LastBrowsedDir
		{
			get
			{
				return (string)this["LastBrowsedDir"];
			}
			set
			{
				this["LastBrowsedDir"] = value;
			}
		}

		[UserScopedSetting]
		[DebuggerNonUserCode]
		[DefaultSettingValue("0")]
		public int LastSelectedPrinter
		{
			get
			{
				return (int)this["LastSelectedPrinter"];
			}
			set
			{
				this["LastSelectedPrinter"] = value;
			}
		}

		[UserScopedSetting]
		[DebuggerNonUserCode]
		[DefaultSettingValue("0")]
		public int LastSelectedTemplate
		{
			get
			{
				return (int)this["LastSelectedTemplate"];
			}
			set
			{
				this["LastSelectedTemplate"] = value;
			}
		}

		[UserScopedSetting]
		[DebuggerNonUserCode]
		[DefaultSettingValue("")]
		public string LastRedirectedPrinter
		{
			get
			{
				return (string)this["LastRedirectedPrinter"];
			}
			set
			{
				this["LastRedirectedPrinter"] = value;
			}
		}
	}
}
