// Stand-in for the ControlCenter program's settings classes (X3000_ControlCenterCommon); not part of this product.
// Each file is XML whose elements are named as the properties.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace X3000_ControlCenterCommon
{
	public abstract class ControlCenterXmlFile
	{
		private readonly string path;

		protected ControlCenterXmlFile(string path)
		{
			this.path = path;
		}

		public int ErrorNumber { get; private set; }
		public string ErrorMessage { get; private set; }

		public void Read()
		{
			try
			{
				Load(XDocument.Load(path).Root);
				ErrorNumber = 0;
				ErrorMessage = string.Empty;
			}
			catch (Exception ex)
			{
				ErrorNumber = 1;
				ErrorMessage = ex.Message;
			}
		}

		protected abstract void Load(XElement root);
	}

	public class ControlCenterConfiguration : ControlCenterXmlFile
	{
		public ControlCenterConfiguration(string path) : base(path) { }

		public string HaendlerEmail { get; set; }
		public string UpdateEmails { get; set; }

		protected override void Load(XElement root)
		{
			HaendlerEmail = (string)root.Element("HaendlerEmail");
			UpdateEmails = (string)root.Element("UpdateEmails");
		}
	}

	public class ControlCenterSettings : ControlCenterXmlFile
	{
		public ControlCenterSettings(string path) : base(path) { }

		public bool SyncWithPELRIVEXPortal { get; set; }
		public bool IsMainDirectory { get; set; }
		public bool WKCSetup { get; set; }
		public int KundenNr { get; set; }
		public int ZeilenNr { get; set; }
		public string Lizenzname { get; set; }
		public string X3000ServiceName { get; set; }
		public string Kassenverzeichnis { get; set; }
		public List<ModulModel> ModulItems { get; set; }
		public List<ComboBoxItem_CheckBox_Text> MachineItems { get; set; }

		protected override void Load(XElement root)
		{
			SyncWithPELRIVEXPortal = (bool)root.Element("SyncWithPELRIVEXPortal");
			IsMainDirectory = (bool)root.Element("IsMainDirectory");
			WKCSetup = (bool)root.Element("WKCSetup");
			KundenNr = (int)root.Element("KundenNr");
			ZeilenNr = (int)root.Element("ZeilenNr");
			Lizenzname = (string)root.Element("Lizenzname");
			X3000ServiceName = (string)root.Element("X3000ServiceName");
			Kassenverzeichnis = (string)root.Element("Kassenverzeichnis") ?? throw new FormatException("Kassenverzeichnis fehlt");
			ModulItems = root.Elements("ModulItems").Elements().Select(m => new ModulModel
			{
				ModulTyp = (ModulModel.Type)Enum.Parse(typeof(ModulModel.Type), (string)m.Element("ModulTyp"))
			}).ToList();
			MachineItems = root.Elements("MachineItems").Elements().Select(m => new ComboBoxItem_CheckBox_Text
			{
				Name = (string)m.Element("Name"),
				IsChecked = (bool)m.Element("IsChecked")
			}).ToList();
		}
	}

	public class ModulModel
	{
		public enum Type { OMMax, OMSolEmulation, MobileKasse }

		public Type ModulTyp { get; set; }
	}

	public class ComboBoxItem_CheckBox_Text
	{
		public string Name { get; set; }
		public bool IsChecked { get; set; }
	}
}
