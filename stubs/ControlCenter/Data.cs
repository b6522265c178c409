// Stand-in for the ControlCenter program's database interface (X3000_ControlCenterData); not part of this product.
// An installation's database is here the key=value file X3000.db in its folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace X3000_ControlCenterData
{
	public class clsDBIF_ControlCenter : IDisposable
	{
		private readonly string dbFile;

		public clsDBIF_ControlCenter(string kassenverzeichnis)
		{
			dbFile = Path.Combine(kassenverzeichnis, "X3000.db");
			if (!File.Exists(dbFile))
				throw new FileNotFoundException("Datenbank nicht gefunden", dbFile);
		}

		public bool ReadTageswechselIsActiveFlag()
		{
			return Read().TryGetValue("TageswechselIsActive", out string value) && value == "1";
		}

		public void UpdateLizenznummer(string lizenznummer)
		{
			Dictionary<string, string> values = Read();
			values["Lizenznummer"] = lizenznummer.Trim();
			File.WriteAllLines(dbFile, values.Select(v => v.Key + "=" + v.Value));
		}

		private Dictionary<string, string> Read()
		{
			return File.ReadAllLines(dbFile).Where(l => l.Contains("=")).Select(l => l.Split(new[] { '=' }, 2)).ToDictionary(p => p[0], p => p[1]);
		}

		public void Dispose()
		{
		}
	}
}
