/*
 * Keeps one FactoryData record of registration and update-check state in factory.bin under the
 * global app data folder, read and written with BinaryFormatter. The Me accessor creates the
 * instance and loads it on first use, so Data is set before a caller gets the instance. Loading
 * accepts only the FactoryData type. An unreadable file is deleted and, like a missing one,
 * replaced by a fresh record that is saved at once.
 */
#region using directives

using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using WelneMex.Core;
using WelneMex.Helper;
using WelneMex.Log;

#endregion

namespace WelneMex.Data
{
	public class AppFactoryInfoManager
	{
		#region Data Class
		[Serializable]
		public class FactoryData
		{
			public string SerialKey = String.Empty;
			public bool IsRegistered;
			public DateTime LastCheckTime;
			public int LastFailedCheckCount;
			public DateTime LastUpdateTime;
			public string LastInstallerFile = String.Empty;
			public bool UpdatedLastTime;
		}
		#endregion

		private sealed class FactoryDataBinder : SerializationBinder
		{
			/// <summary>
			/// Compares only the full type name and ignores the assembly name, so FactoryData
			/// resolves even when the assembly identity recorded in the file differs.
			/// </summary>
			public override Type BindToType(string assemblyName, string typeName)
			{
				if (typeName == typeof(FactoryData).FullName)
					return typeof(FactoryData);
				throw new SerializationException("Unexpected type in factory.bin: " + typeName);
			}
		}

		public const string URL_BASE = "http://updates.example";
		public const string URL_REGISTER = URL_BASE + "/index.php?a=register";
		public const string URL_UPDATE = URL_BASE + "/index.php?a=update";

		public const string APP_SECRET_KEY = "<APP_SECRET_KEY>";
		public const double APP_UPDATE_INTERVAL_HOURS = 24;
		/// <summary>
		/// The same 24-hour span as the value above, written as 24 × 3600 = 86400.
		/// </summary>
		public const double APP_UPDATE_INTERVAL = 24 * 3600;

		public const string SG_SMTP_SERVER = "smtp.sendgrid.net";

		#region Singleton Implementation
		private static AppFactoryInfoManager _me;
		public static AppFactoryInfoManager Me
		{
			get
			{
				if(_me == null)
				{
					_me = new AppFactoryInfoManager();
					_me.Load();
				}
				return _me;
			}
		}
		private AppFactoryInfoManager()
		{
		}
		#endregion

		public event MethodCaller SettingsLoaded;
		public event MethodCaller SettingsSaved;
		public FactoryData Data { get; private set; }

		private string FactoryFileName { get { return Utils.GlobalAppDataDir + "factory.bin"; } }
		/// <summary>
		/// SettingsLoaded is raised here without a try/catch, so a throwing handler propagates to
		/// the caller.
		/// </summary>
		public void Load()
		{
			this.Data = null;

			Stream s = null;
			try
			{
				if (File.Exists(FactoryFileName))
				{
					s = File.OpenRead(FactoryFileName);
					BinaryFormatter formatter = new BinaryFormatter();
					formatter.Binder = new FactoryDataBinder();
					this.Data = (FactoryData)formatter.Deserialize(s);
				}
			}
			catch (Exception)
			{
				Logger.Me.Critical("factory.bin corrupted. Going to refresh the data set.");
				try
				{ File.Delete(FactoryFileName); }
				catch { }
			}
			finally
			{
				if(s != null)
				{
					try
					{
						s.Close();
					}
					catch(Exception){}
				}
			}

			if (this.Data == null)
			{
				Data = new FactoryData();
				Save();
			}

			if(SettingsLoaded != null) SettingsLoaded();
		}

		/// <summary>
		/// Returns false when Data is null or the write fails, which is logged. SettingsSaved runs
		/// only after a successful write.
		/// </summary>
		public bool Save()
		{
			try
			{
				if (this.Data != null)
				{
					Stream s = File.Create(FactoryFileName);
					BinaryFormatter formatter = new BinaryFormatter();
					formatter.Serialize(s, this.Data);
					s.Close();
					if(SettingsSaved != null) SettingsSaved();
					return true;
				}
			}
			catch (Exception e)
			{ Logger.Me.Critical("Data Saving error - " + e.Message); }

			return false;
		}

	}
}
