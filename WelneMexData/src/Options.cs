/*
 * Three-way choice of when an AppData feature applies. Values persist in data.bin by number, so
 * member order matters.
 */
namespace WelneMex.Data
{
	public enum Options
	{
		Always,
		OnlyWithoutFoundEmail,
		Never
	}
}
