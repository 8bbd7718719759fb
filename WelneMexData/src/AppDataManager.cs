/*
 * Keeps the application's single AppData settings object, loading it from and saving it to a
 * data.bin file in either a per-user or a machine-wide folder. The choice follows the
 * UseLocalSettings flag, which is itself stored in a host-supplied ApplicationSettingsBase.
 * Reading goes through a binder that lets through only primitives, a few System value types,
 * generic collections and types from the WelneMex namespaces. A missing, unreadable or
 * wrong-version file yields a default AppData. The constructor seeds missing files,
 * SetUserSettings then supplies the settings store, and Load and Save raise before/after events
 * (the saved event only on success).
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using WelneMex.Core;
using WelneMex.Helper;
using WelneMex.Log;
using WelneMex.Win32API;

#endregion

// ReSharper disable once CheckNamespace
namespace WelneMex.Data
{
	public class AppDataManager
	{
		/// <summary>
		/// LoadData discards a file whose stored AppDataVersion differs from this value and
		/// rebuilds it from defaults, so an incompatible change to the AppData shape needs a new
		/// number.
		/// </summary>
		private const int APP_DATA_VERSION = 6;

		private sealed class AppDataBinder : SerializationBinder
		{
			/// <summary>
			/// Resolves the name the formatter read from the stream and refuses anything that
			/// cannot be resolved or fails IsAllowed. The refusal makes Deserialize throw, so
			/// LoadData treats the file as corrupt.
			/// </summary>
			public override Type BindToType(string assemblyName, string typeName)
			{
				Type type = Type.GetType(typeName + ", " + assemblyName, false);
				if (type == null || !IsAllowed(type))
					throw new SerializationException("Unexpected type in data.bin: " + typeName);
				return type;
			}

			/// <summary>
			/// Recurses through array elements and generic arguments. For example,
			/// Dictionary&lt;string, EMailMessageTemplate&gt; passes: its definition is in
			/// System.Collections.Generic, string is allowed and the template type lives in
			/// WelneMex.Data. A generic whose own definition comes from elsewhere fails even when
			/// its arguments are allowed.
			/// </summary>
			private static bool IsAllowed(Type type)
			{
				if (type.IsArray)
					return IsAllowed(type.GetElementType());
				if (type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(DateTime)
					|| type == typeof(TimeSpan) || type == typeof(decimal) || type == typeof(Guid))
					return true;
				if (type.IsGenericType)
				{
					Type def = type.GetGenericTypeDefinition();
					if (def != typeof(Nullable<>) && def.Namespace != "System.Collections.Generic" && !IsOwnType(def))
						return false;
					foreach (Type arg in type.GetGenericArguments())
					{
						if (!IsAllowed(arg))
							return false;
					}
					return true;
				}
				return IsOwnType(type);
			}

			private static bool IsOwnType(Type type)
			{
				// Matches the root namespace exactly or followed by a dot, so a namespace such as
				// WelneMexTools does not count.
				return type.Namespace != null && (type.Namespace == "WelneMex" || type.Namespace.StartsWith("WelneMex.", StringComparison.Ordinal));
			}
		}

		public event MethodCaller AboutToLoadSettings;
		public event MethodCaller SettingsLoaded;
		public event MethodCaller AboutToSaveSettings;
		public event MethodCaller SettingsSaved;
		public event MethodCaller SettingsSourceChanged;

		/// <summary>
		/// Taken from the login user's admin status. It decides whether the global file is seeded
		/// at startup and whether LoadData may delete an out-of-date global file.
		/// </summary>
		public bool IsGlobalSettingsEditable { get; private set; }
		private bool _useLocalSettings;
		public static bool ShouldExitApp;

		private ApplicationSettingsBase _appSettings;
		public ApplicationSettingsBase AppSettings => _appSettings;
		public AppData Data { get; private set; }

		#region Singleton Implementation
		private static AppDataManager _me;
		public static AppDataManager Me
		{
			get
			{
				if(_me == null)
				{ _me = new AppDataManager(); }
				return _me;
			}
		}

		/// <summary>
		/// Writes the backing field rather than the UseLocalSettings property. The setter reaches
		/// Me.AppSettings, and while _me is still null that would re-enter this constructor through
		/// Me. Failures are swallowed, so Me still gets an instance.
		/// </summary>
		private AppDataManager()
		{
			try
			{
				IsGlobalSettingsEditable = WindowsAPI.IsTheLoginUserAdmin;

				// Only an admin seeds the machine-wide file; the local file is seeded for
				// everyone. When both files exist nothing is read here, and Data stays null until
				// SetUserSettings or Load runs.
				if(IsGlobalSettingsEditable && !File.Exists(GlobalAppSettingsFile))
				{
					_useLocalSettings = false;
					Load(true);
				}
				if(!File.Exists(LocalAppSettingsFile))
				{
					_useLocalSettings = true;
					Load(true);
				}
					
			}
			catch
			{ }
		}
		#endregion

		/// <summary>
		/// Must run before UseLocalSettings is set or LastBrowsedDir is read, since both use
		/// AppSettings. A null stored flag converts to false (global). If the lookup throws, the
		/// exception is swallowed and no Load happens.
		/// </summary>
		public void SetUserSettings(ApplicationSettingsBase asb)
		{
			try
			{
				_appSettings = asb;
				_useLocalSettings = Convert.ToBoolean(AppSettings["UseLocalSettings"]);
				Load();
			}
			catch{}
		}

		public bool UseLocalSettings
		{
			get { return _useLocalSettings; }
			// Only a real change persists the flag, reloads Data from the newly selected file
			// without creating it, and raises SettingsSourceChanged. If that file is absent,
			// defaults are kept in memory only.
			set
			{
				if(_useLocalSettings != value)
				{
					_useLocalSettings = value;
					Me.AppSettings["UseLocalSettings"] = value;
					Load(false);
					if(SettingsSourceChanged != null) SettingsSourceChanged();
				}
			}
		}

		/// <summary>
		/// The directory string is joined without a separator, so it must already end in one for
		/// data.bin to land inside that folder.
		/// </summary>
		public string LocalAppSettingsFile => Utils.LocalAppDataDir + "data.bin";
		public string GlobalAppSettingsFile => Utils.GlobalAppDataDir + "data.bin";

		/// <summary>
		/// Built lazily from Data on first read. MakeACloneOfAppData replaces the cached copy with
		/// a fresh DeepClone on every call, so ClonedData no longer returns an earlier clone or its
		/// edits.
		/// </summary>
		public AppData ClonedData { get { if(_cloneData == null) { _cloneData = MakeACloneOfAppData(); } return _cloneData; } private set { _cloneData = value; } }
		private AppData _cloneData;
		public AppData MakeACloneOfAppData()
		{
			ClonedData = this.Data.DeepClone();
			return ClonedData;
		}

		/// <summary>
		/// A corrupt or unreadable file is deleted and replaced by defaults, which are written back
		/// only when createIfNotExist is set. isLocal only governs whether an out-of-date file may
		/// be deleted.
		/// </summary>
		public AppData LoadData(string filename, bool isLocal, bool createIfNotExist = false)
		{
			AppData data = null;

			Stream s = null;
			try
			{
				if(File.Exists(filename))
				{
					s = File.OpenRead(filename);
					BinaryFormatter formatter = new BinaryFormatter();
					// Any type the binder rejects raises an exception here and lands in the catch
					// below like any other read failure.
					formatter.Binder = new AppDataBinder();
					data = (AppData)formatter.Deserialize(s);
				}
			}
			catch(Exception)
			{
				Logger.Me.Critical("data.bin corrupted. Going to refresh the data set.");
				try
				{ File.Delete(filename); }
				catch { }
			}
			finally
			{
				if(s != null)
				{
					try
					{
						s.Close();
					}catch{}
				}
			}

			// data version check, delete data file if old
			if((data != null) && (data.AppDataVersion != APP_DATA_VERSION))
			{
				// A non-admin may not delete the global file, so an old-version global AppData is
				// returned as read rather than reset.
				if((isLocal) || (IsGlobalSettingsEditable))
				{
					try
					{
						File.Delete(filename);
						data = null;
					}
					catch{}
				}
			}

			if(data == null)
			{
				Logger.Me.Info("Initializing " + (isLocal ? "Local" : "Global") + " data");
				data = new AppData();
				data.AppDataVersion = APP_DATA_VERSION;
				data.PrinterRedirectionOption = Options.OnlyWithoutFoundEmail;
				data.DeliveryEmailAddressOption = Options.OnlyWithoutFoundEmail;
				data.PromptTemplateOption = Options.Always;
				data.SmtpHost = "";
				data.SmtpPort = 0;
				data.Username = "";
				data.Password = "";
				data.ReplyToEmailAddress = "";
				data.MessageTemplates = new Dictionary<string, EMailMessageTemplate>();
				// Every fresh data set starts with this single template, marked as the default.
				data.MessageTemplates["default"] = new EMailMessageTemplate { Name = "default", Subject = "Requested Report", Body = "This email contains your requested report as a PDF attachment.", IsDefault = true };
				data.NumberOfRetryInCaseMailSendingFailed = 3;
				data.EmailsToFilter = new List<string>();
				data.PromptTimeout = 15; //sec
				data.ShouldSavePagesWithNoEmail = true;
				data.PathSavePagesWithNoEmail = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
				data.DisableUseOfLocalSettings = false;
				data.RedirectNonEmailPages = false;
				data.UseAuthentication = true;
				data.UseSSL = true;
				data.UseSendGridApi = true;
				data.LogClearedTime = DateTime.Now;
				data.AutoLogClearDurationDays = 24;

				if(createIfNotExist)
					SaveTo(filename, data);
			}

			// A deserialized AppData may lack EmailServerData. It then gets an empty options
			// table, and its SMTP settings are rebuilt from SmtpHost.
			if(data.EmailServerData == null)
			{
				data.EmailServerData = new EmailServerSetup();
				data.EmailServerData.SetupDefault();
				data.ManageSMTPSettings(data.SmtpHost, 500);
			}

			// An unset LogClearedTime still holds DateTime's default value. It is detected by
			// comparing string forms and reset to now.
			if (data.LogClearedTime.ToString() == default(DateTime).ToString())
				data.LogClearedTime = DateTime.Now; //Log Timer

			// Clamps the auto-clear period to 1–24 days: 0 and 30 both become 24, while 7 is kept.
			if (data.AutoLogClearDurationDays <= 0 || data.AutoLogClearDurationDays > 24)
				data.AutoLogClearDurationDays = 24;

			return data;
		}

		/// <summary>
		/// Reads whichever file UseLocalSettings selects and passes the same flag as isLocal.
		/// Exceptions from either event's handlers are swallowed, so a faulty subscriber cannot
		/// block loading.
		/// </summary>
		public void Load(bool createIfNotExist = false)
		{
			try
			{
				if(AboutToLoadSettings != null) AboutToLoadSettings();
			}
			catch{ }
			string filename = UseLocalSettings ? LocalAppSettingsFile : GlobalAppSettingsFile;
			Data = LoadData(filename, UseLocalSettings, createIfNotExist);

			try
			{
				if(SettingsLoaded != null) SettingsLoaded();
			}
			catch{ }
		}
		/// <summary>
		/// Swaps in an in-memory AppData without touching disk, still raising both load events so
		/// subscribers refresh.
		/// </summary>
		public void Load(AppData data)
		{
			try
			{
				if(AboutToLoadSettings != null) AboutToLoadSettings();
			}
			catch { }
			Data = data;
			try
			{
				if(SettingsLoaded != null) SettingsLoaded();
			}
			catch { }
		}

		/// <summary>
		/// Overwrites any existing file. A null data returns false without touching disk, and
		/// failures are logged rather than thrown. No events are raised here, so the seeding call
		/// in LoadData stays silent.
		/// </summary>
		private bool SaveTo(string filename, AppData data)
		{
			Stream s = null;
			bool r = false;
			try
			{
				if(data != null)
				{
					s = File.Create(filename);
					BinaryFormatter formatter = new BinaryFormatter();
					formatter.Serialize(s, data);
					r=true;
					s.Close();
					s = null;
				}
			}
			catch(Exception e)
			{
				Logger.Me.Critical("Data Saving error - " + e.Message);
			}
			finally
			{
				try
				{ if(s != null) s.Close(); }
				catch { }
			}
			return r;
		}

		/// <summary>
		/// Writes to the currently selected source. SettingsSaved is raised only when the write
		/// succeeded, and the returned flag reports that outcome.
		/// </summary>
		public bool Save()
		{
			try
			{
				if(AboutToSaveSettings != null) AboutToSaveSettings();
			}
			catch { }
			bool ret = SaveTo(UseLocalSettings ? LocalAppSettingsFile : GlobalAppSettingsFile, Data);
			if(ret)
				try
				{
					if(SettingsSaved != null) SettingsSaved();
				}
				catch { }

			return ret;
		}

		/// <summary>
		/// An empty stored value falls back to the desktop folder and is written back, so later
		/// reads return it directly.
		/// </summary>
		public string LastBrowsedDir
		{
			get
			{
				var ret = AppSettings["LastBrowsedDir"].ToString();
				if(String.IsNullOrEmpty(ret))
				{
					ret = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
					LastBrowsedDir = ret;
				}
				return ret;
			}
			set { AppSettings["LastBrowsedDir"] = value; }
		}
	}
}
