/*
 * Defines the shapes that NSShares.config is read into. The nshare elements under NSConfig
 * deserialize into an NShareCollection of NShare entries, whose ID, Name, Path and PLink come from
 * XML attributes. NetworkShare is a separate plain property holder that the share reading does not
 * use.
 */
using MeldaRix.Libraries.StorageCenter;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Web;
using System.Xml.Serialization;

namespace DocumentumConnector
{
	public class NetworkShare
	{
		private string _ID;
		public string ID
		{
			get { return _ID; }
			set { _ID = value; }
		}

		private string _Name;
		public string Name
		{
			get { return _Name; }
			set { _Name = value; }
		}

		private string _Path;
		public string Path
		{
			get { return _Path; }
			set { _Path = value; }
		}

		private string _pLink;
		public string pLink
		{
			get { return _pLink; }
			set { _pLink = value; }
		}

		private string _Version;
		public string Version
		{
			get { return _Version; }
			set { _Version = value; }
		}

		public NetworkShare()
		{
		}
	}

	public class NSConfig
	{
		[XmlElement(ElementName = "nshare")]
		public NShareCollection NShares { get; set; }
	}


	public class NShare
	{
		[XmlAttribute("ID")]
		public string ID { get; set; }
		[XmlAttribute("Name")]
		public string Name { get; set; }
		[XmlAttribute("Path")]
		public string Path { get; set; }
		[XmlAttribute("PLink")]
		public string PLink { get; set; }
	}

	public class NShareCollection : KeyedCollection<string, NShare>
	{
		/// <summary>
		/// The collection is keyed by Name, so adding a second share with an existing Name throws.
		/// </summary>
		protected override string GetKeyForItem(NShare item)
		{
			return item.Name;
		}
	}
}
