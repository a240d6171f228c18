using System;
using System.IO;
using System.Xml;

namespace TrayApplication.API
{
	/// <summary>
	/// The settings that the plug-in and the tray helper share, kept in one XML file in
	/// PreferenceDirectory. The password is written only while RememberMe is set.
	/// </summary>
	public class AolIMSettings
	{
		private const string FileName = "AolIMSettings.xml";

		public string PreferenceDirectory { get; set; } = "";

		public int ImageNumber { get; set; }

		public bool RememberMe { get; set; }

		public string UserName { get; set; } = "";

		public string Password { get; set; } = "";

		/// <summary>
		/// A missing file, or a value missing from it, leaves the current value as it is.
		/// </summary>
		public void ReadXmlSettings()
		{
			string file = Path.Combine(PreferenceDirectory, FileName);
			if (!File.Exists(file))
				return;
			XmlDocument document = new XmlDocument();
			document.Load(file);
			XmlElement root = document.DocumentElement;
			if (root["ImageNumber"] != null)
				ImageNumber = int.Parse(root["ImageNumber"].InnerText);
			if (root["RememberMe"] != null)
				RememberMe = bool.Parse(root["RememberMe"].InnerText);
			if (root["UserName"] != null)
				UserName = root["UserName"].InnerText;
			if (root["Password"] != null)
				Password = root["Password"].InnerText;
		}

		public void WriteXmlSettings()
		{
			XmlDocument document = new XmlDocument();
			XmlElement root = document.CreateElement("AolIMSettings");
			document.AppendChild(root);
			root.AppendChild(document.CreateElement("ImageNumber")).InnerText = ImageNumber.ToString();
			root.AppendChild(document.CreateElement("RememberMe")).InnerText = RememberMe.ToString();
			root.AppendChild(document.CreateElement("UserName")).InnerText = UserName;
			if (RememberMe)
				root.AppendChild(document.CreateElement("Password")).InnerText = Password;
			document.Save(Path.Combine(PreferenceDirectory, FileName));
		}
	}
}
