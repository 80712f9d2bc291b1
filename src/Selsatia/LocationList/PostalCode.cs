/*
 * Pairs a postal code name with a base id, both read from XML attributes. ToString returns the
 * name, so a list of these displays names.
 */
using System.Xml.Serialization;

namespace Selsatia.LocationList
{
	public class PostalCode
	{
		string name;
		string baseId;
		
		public PostalCode()
		{
		}

		[XmlAttribute("name")]
		public string Name
		{
			get { return name; }
			set { name = value; }
		}

		[XmlAttribute("baseId")]
		public string BaseId
		{
			get { return baseId; }
			set { baseId = value; }
		}

		public override string ToString()
		{
			return name;
		}
	}
}
