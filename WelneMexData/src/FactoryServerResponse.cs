/*
 * Turns a JSON object from the server into a response with registration status, error text and
 * download link. Anything unparsable falls back to unregistered with empty strings.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace WelneMex.Data
{
	public class FactoryServerResponse
	{
		public bool IsRegistered { get; private set; }
		public string ErrMsg { get; private set; }
		public string DownloadUrl { get; private set; }

		/// <summary>
		/// Missing keys leave the defaults. A failure midway keeps fields already set:
		/// {"licensed":true,"error":null} gives IsRegistered true, but ErrMsg stays empty because
		/// ToString on the null value throws into the empty catch.
		/// </summary>
		public static FactoryServerResponse FromJSON(string json)
		{
			FactoryServerResponse res = new FactoryServerResponse { IsRegistered = false, ErrMsg = "", DownloadUrl = "" };
			try
			{
				Dictionary<string, object> jsonParsed = JsonConvert.DeserializeObject<Dictionary<string, object>>(json);
				if ((jsonParsed != null))
				{
					res.IsRegistered = jsonParsed.ContainsKey("licensed") ? Convert.ToBoolean(jsonParsed["licensed"]) : false;
					res.ErrMsg = jsonParsed.ContainsKey("error") ? jsonParsed["error"].ToString() : string.Empty;
					res.DownloadUrl = jsonParsed.ContainsKey("download") ? jsonParsed["download"].ToString() : string.Empty;
				}
			}
			catch {}
			return res;
		}
	}
}
