using System;
using System.CodeDom.Compiler;
using System.Configuration;
using System.Diagnostics;

namespace Resto.Front.Api.FoodCardPlugin.Properties
{
	[GeneratedCode("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "17.14.0.0")]
	internal sealed class Settings : ApplicationSettingsBase
	{
		private static Settings defaultInstance = (Settings)Synchronized(new Settings());

		public static Settings Default
		{
			get
			{
				return defaultInstance;
			}
		}

		[ApplicationScopedSetting]
		[DebuggerNonUserCode]
		[DefaultSettingValue("456")]
		public string cashBoxId
		{
			get
			{
				return (string)this["cashBoxId"];
			}
		}

		[ApplicationScopedSetting]
		[DebuggerNonUserCode]
		[DefaultSettingValue("YOUR_PIN")]
		public string pin
		{
			get
			{
				return (string)this["pin"];
			}
		}

		[ApplicationScopedSetting]
		[DebuggerNonUserCode]
		[DefaultSettingValue("YOUR_AUTH_TOKEN")]
		public string authToken
		{
			get
			{
				return (string)this["authToken"];
			}
		}

		[ApplicationScopedSetting]
		[DebuggerNonUserCode]
		[DefaultSettingValue("https://api-test.foodcards.ru")]
		public string server
		{
			get
			{
				return (string)this["server"];
			}
		}

		[ApplicationScopedSetting]
		[DebuggerNonUserCode]
		[DefaultSettingValue("00:01:00")]
		public TimeSpan interval
		{
			get
			{
				return (TimeSpan)this["interval"];
			}
		}

		[ApplicationScopedSetting]
		[DebuggerNonUserCode]
		[DefaultSettingValue("debug-partner")]
		public string partner_name
		{
			get
			{
				return (string)this["partner_name"];
			}
		}

		[ApplicationScopedSetting]
		[DebuggerNonUserCode]
		[DefaultSettingValue("8")]
		public int partner_id
		{
			get
			{
				return (int)this["partner_id"];
			}
		}
	}
}
