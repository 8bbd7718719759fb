/*
 * Serializable table of email service options keyed by string; SetupDefault starts it empty, as
 * LoadData does.
 */
using System;
using System.Collections.Generic;

namespace WelneMex.Data
{
	[Serializable]
	public class EmailServerSetup
	{
		public Dictionary<string, EmailServiceOption> EmailServiceOptions;

		internal void SetupDefault()
		{
			this.EmailServiceOptions = new Dictionary<string, EmailServiceOption>();
		}
	}
}
