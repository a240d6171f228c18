using AccCoreLib;

namespace TrayApplication.API
{
	/// <summary>
	/// One contact of the buddy list, tagged with its group.
	/// </summary>
	public class Buddy
	{
		public Buddy(string name, string group, AccUserState status)
		{
			Name = name;
			Group = group;
			Status = status;
		}

		public string Name { get; private set; }

		public string Group { get; private set; }

		public AccUserState Status { get; private set; }
	}
}
