/*
 * Serializable email template, stored by name in AppData.MessageTemplates.
 */
using System;

namespace WelneMex.Data
{
	[Serializable]
	public class EMailMessageTemplate
	{
		public string Name;
		public string Subject;
		public string Body;
		public bool IsDefault;
	}
}
